/*
 * Runs --upgrade against several layouts: a legacy launcher and client under Setup.ServersFolder,
 * folders holding other files, a launcher still running, and a replace step that fails twice. Most
 * runs go through Sandbox.Run and read the log; the rollback test calls Setup.Install in-process
 * so that its per-line callback can interfere with the stage and launcher folders when the replace
 * step is logged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class UpgradeTests : Sandbox
{
    [Fact]
    public void UpgradeMovesALegacyLayoutToTheCurrentNames()
    {
        string servers = Path.Combine(Root, Setup.ServersFolder);
        string legacy = Path.Combine(servers, Setup.LegacyFolderName);
        Setup.Install(legacy, false, false, null);
        Directory.CreateDirectory(Path.Combine(servers, Setup.LegacyL2Folder));
        File.WriteAllText(Path.Combine(servers, Setup.LegacyL2Folder, "l2.ini"), "client");

        string log;
        Assert.Equal(0, Run(out log, "--upgrade", "--quiet", "--target", legacy));
        string games = Path.Combine(Root, Setup.GamesFolder);
        string launcher = Path.Combine(games, Setup.LauncherFolder);
        Assert.True(Setup.IsLauncherFolder(launcher));
        Assert.Equal("client", File.ReadAllText(Path.Combine(games, Setup.L2Folder, "l2.ini")));
        Assert.False(Directory.Exists(servers));
        Assert.Contains("OK upgrade\n" + launcher + "\nmigrated-from " + legacy + "\n", log);
    }

    [Fact]
    public void UpgradeRefusesFoldersThatAreNotOnlyALauncher()
    {
        string data = Path.Combine(Root, "Data");
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "save.dat"), "mine");
        string mixed = Path.Combine(Root, Setup.LegacyFolderName);
        Setup.Install(mixed, false, false, null);
        // A subfolder that Install did not create makes this launcher folder mixed.
        Directory.CreateDirectory(Path.Combine(mixed, "system"));

        string log;
        Assert.Equal(1, Run(out log, "--upgrade", "--quiet", "--target", data));
        Assert.Contains("ERROR upgrade\nLa carpeta no contiene una instalación del launcher", log);
        Assert.Equal("mine", File.ReadAllText(Path.Combine(data, "save.dat")));

        Assert.Equal(1, Run(out log, "--upgrade", "--quiet", "--target", mixed));
        Assert.Contains("ERROR upgrade\nLa carpeta del launcher contiene archivos que no son del launcher", log);
        Assert.True(Setup.IsLauncherFolder(mixed));
        Assert.True(Directory.Exists(Path.Combine(mixed, "system")));
        // Both refusals leave everything as it was: the data file, the extra folder, and no new
        // Setup.FolderName folder.
        Assert.False(Directory.Exists(Path.Combine(Root, Setup.FolderName)));
    }

    [Fact]
    public void UpgradeWaitsForTheLauncherToExit()
    {
        string launcher = Path.Combine(Root, Setup.FolderName);
        Setup.Install(launcher, false, false, null);
        // sleep 2 plays the running launcher; passing its id as --wait-pid must make the upgrade
        // block until it ends, so HasExited is already true afterwards.
        using (Process running = Process.Start("sleep", "2"))
        {
            string log;
            Assert.Equal(0, Run(out log, "--upgrade", "--quiet", "--target", launcher, "--wait-pid", running.Id.ToString()));
            Assert.Contains("OK upgrade\n" + launcher + "\n", log);
            Assert.True(running.HasExited);
        }
    }

    [Fact]
    public async Task AFailedRollbackKeepsThePreviousVersion()
    {
        string launcher = Path.Combine(Root, Setup.FolderName);
        Setup.Install(launcher, false, false, null);
        File.WriteAllText(Path.Combine(launcher, "resources", "app.asar"), "previous");
        Task occupy = null;
        // The staged folder is gone when it should take the launcher's place, and the launcher's
        // name is taken while that move is retried, so the rollback fails too.
        Assert.ThrowsAny<Exception>(() => Setup.Install(launcher, false, true, line =>
        {
            // Only the log line starting with Reemplazando marks the replace step; every other
            // line passes through untouched.
            if (!line.StartsWith("Reemplazando")) return;
            Directory.Delete(Directory.GetDirectories(Root, Setup.FolderName + ".l2agent-stage-*").Single(), true);
            // It polls every 50 ms and creates the folder the moment the old launcher folder
            // disappears.
            occupy = Task.Run(() => { while (Directory.Exists(launcher)) Thread.Sleep(50); Directory.CreateDirectory(launcher); });
        }));
        await occupy;
        // The previous version must survive in exactly one backup folder named Setup.FolderName
        // plus .l2agent-old- and a suffix, with its marked app.asar intact.
        string backup = Directory.GetDirectories(Root, Setup.FolderName + ".l2agent-old-*").Single();
        Assert.Equal("previous", File.ReadAllText(Path.Combine(backup, "resources", "app.asar")));
    }
}
