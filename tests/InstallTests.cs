/*
 * Checks a fresh install two ways: Setup.exe run out of process through Sandbox.Run, and
 * Setup.Install called in-process on a folder that already holds the user's files, where nothing
 * may be touched.
 */
using System;
using System.IO;
using Xunit;

public class InstallTests : Sandbox
{
    [Fact]
    public void QuietInstallPlacesTheLauncher()
    {
        string target = Path.Combine(Root, "Games", "Launcher");
        string log;
        Assert.Equal(0, Run(out log, "--quiet", "--target", target, "--no-shortcuts"));
        Assert.True(File.Exists(Path.Combine(target, Setup.ExeName)));
        Assert.True(File.Exists(Path.Combine(target, "resources", "app.asar")));
        Assert.Contains("OK\n" + target + "\n", log);
        // With --no-shortcuts nothing is created under the sandboxed Shell folder, not even its
        // Desktop folder.
        Assert.False(Directory.Exists(Path.Combine(Shell, "Desktop")));

        // Without --target a quiet run has no folder to use, so it must exit 1 and write the error
        // to the log.
        Assert.Equal(1, Run(out log, "--quiet"));
        Assert.Contains("ERROR\nEspecifica --target", log);
    }

    [Fact]
    public void FreshInstallRefusesAFolderWithFiles()
    {
        string target = Path.Combine(Root, "Mine");
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "notes.txt"), "mine");

        Exception error = Assert.ThrowsAny<Exception>(() => Setup.Install(target, false, false, null));
        Assert.Contains("contiene archivos existentes", error.Message);
        Assert.Equal(new[] { Path.Combine(target, "notes.txt") }, Directory.GetFileSystemEntries(target));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(target, "notes.txt")));
        Assert.Single(Directory.GetFileSystemEntries(Root, "Mine*"));
    }
}
