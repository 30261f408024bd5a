/*
 * Checks the desktop and Programs shortcuts that Setup writes into the sandboxed Shell folder,
 * reading them back with Setup.ShortcutTarget. It also checks what happens to shortcuts that
 * already exist: a second install elsewhere must refuse to overwrite them, and an upgrade renames
 * only those that point at the old launcher exe.
 */
using System.IO;
using Xunit;

public class ShortcutTests : Sandbox
{
    [Fact]
    public void InstallMakesShortcutsAndOnlyAnUpgradeKeepsAForeignOne()
    {
        string target = Path.Combine(Root, "Launcher");
        string exe = Path.Combine(target, Setup.ExeName);
        string desktop = Path.Combine(Shell, "Desktop", Setup.DisplayName + ".lnk");
        string log;
        Assert.Equal(0, Run(out log, "--quiet", "--target", target));
        Assert.Equal(exe, Setup.ShortcutTarget(desktop));
        Assert.Equal(exe, Setup.ShortcutTarget(Path.Combine(Shell, "Programs", Setup.DisplayName, Setup.DisplayName + ".lnk")));

        string other = Path.Combine(Root, "Other");
        // The desktop shortcut already points at the first install, so a quiet install to another
        // folder exits 1 and names that shortcut in the log.
        Assert.Equal(1, Run(out log, "--quiet", "--target", other));
        Assert.Contains("ya existe este acceso directo: " + desktop, log);
        Setup.Install(other, true, true, null);
        // Setup.Install called with true as its third argument completes, yet the desktop shortcut
        // still points at the first exe.
        Assert.Equal(exe, Setup.ShortcutTarget(desktop));
    }

    [Fact]
    public void UpgradeMovesTheLauncherShortcutsOnly()
    {
        string legacy = Path.Combine(Root, Setup.LegacyFolderName);
        Setup.Install(legacy, false, false, null);
        string oldExe = Path.Combine(legacy, Setup.LegacyExeName);
        File.Move(Path.Combine(legacy, Setup.ExeName), oldExe);
        string desktop = Path.Combine(Shell, "Desktop");
        Link(Path.Combine(desktop, Setup.LegacyDisplayName + ".lnk"), oldExe);
        Link(Path.Combine(desktop, "Notes.lnk"), "/usr/bin/notes");
        string pinned = Path.Combine(Shell, "TaskBar", Setup.LegacyDisplayName + ".lnk");
        Link(pinned, oldExe);

        string log;
        Assert.Equal(0, Run(out log, "--upgrade", "--quiet", "--target", legacy));
        string exe = Path.Combine(Root, Setup.FolderName, Setup.ExeName);
        Assert.Contains("shortcut-renamed " + Path.Combine(desktop, Setup.LegacyDisplayName + ".lnk"), log);
        Assert.False(File.Exists(Path.Combine(desktop, Setup.LegacyDisplayName + ".lnk")));
        Assert.Equal(exe, Setup.ShortcutTarget(Path.Combine(desktop, Setup.DisplayName + ".lnk")));
        Assert.Equal("/usr/bin/notes", Setup.ShortcutTarget(Path.Combine(desktop, "Notes.lnk")));
        Assert.Equal(exe, Setup.ShortcutTarget(pinned));
        // The pinned TaskBar shortcut is retargeted where it is, not renamed, so no DisplayName
        // copy appears there.
        Assert.False(File.Exists(Path.Combine(Shell, "TaskBar", Setup.DisplayName + ".lnk")));
    }
}
