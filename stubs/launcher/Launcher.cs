// Stand-in for the game launcher that the setup installs, which is another program: it only shows
// an empty window titled like Setup.DisplayName until it is closed. resources/app.asar beside it is
// an empty placeholder for the launcher's resources, which Setup.IsLauncherFolder looks for.
using System;
using System.Windows.Forms;

static class Launcher
{
    [STAThread]
    static void Main()
    {
        Application.Run(new Form { Text = "Agent Games" });
    }
}
