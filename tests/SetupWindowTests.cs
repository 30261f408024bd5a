/*
 * Drives SetupWindow in-process: its constructor fills in the install that Setup.DetectExisting
 * finds, and its static Pick turns a folder the user browses to into the launcher folder to use.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class SetupWindowTests : Sandbox
{
    [Fact]
    public void WindowOpensOnTheInstallItsShortcutFinds()
    {
        string legacy = Path.Combine(Root, Setup.LegacyFolderName);
        Setup.Install(legacy, true, false, null);
        Assert.Equal(legacy, Setup.DetectExisting());

        using (var window = new SetupWindow())
        {
            Assert.Equal(legacy, window.Controls.OfType<TextBox>().Single().Text);
            Assert.Equal("Actualizar", window.Controls.OfType<Button>().Single().Text);
            // The last label warns that the legacy folder will move to Setup.FolderName beside it.
            Assert.Contains("pasará a la carpeta " + Path.Combine(Root, Setup.FolderName) + ",", window.Controls.OfType<Label>().Last().Text);
        }
    }

    [Fact]
    public void PickFindsOrMakesTheLauncherFolder()
    {
        string launcher = Path.Combine(Root, "Old", Setup.LegacyFolderName);
        Setup.Install(launcher, false, false, null);
        Assert.Equal(launcher, SetupWindow.Pick(launcher));
        Assert.Equal(launcher, SetupWindow.Pick(Path.Combine(Root, "Old")));
        // A folder with no launcher gets Setup.GamesFolder and Setup.LauncherFolder appended,
        // while a folder already named Setup.GamesFolder gets only the launcher folder.
        Assert.Equal(Path.Combine(Root, "D", Setup.GamesFolder, Setup.LauncherFolder), SetupWindow.Pick(Path.Combine(Root, "D")));
        Assert.Equal(Path.Combine(Root, Setup.GamesFolder, Setup.LauncherFolder), SetupWindow.Pick(Path.Combine(Root, Setup.GamesFolder)));
    }
}
