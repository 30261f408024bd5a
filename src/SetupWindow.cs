/*
 * Builds the install-or-update dialog. Each change to the destination text reruns UpdateMode,
 * which asks Upgrading whether the path is an existing launcher folder and sets the button caption
 * and status message from the answer. Clicking the box opens a folder picker, and Pick maps the
 * chosen folder to the launcher folder to use. InstallClick refuses an update while a launcher
 * runs from the target, disables the inputs, and runs Setup.Install (plus MigrateLayout on update)
 * off the UI thread. It then turns the button into a Close button, or restores the inputs after an
 * error.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed class SetupWindow : Form {
    TextBox destination;
    CheckBox shortcuts;
    Button install;
    Label status;

    internal SetupWindow() {
        Text = "Instalar Agent Games";
        Width = 630; Height = 330;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Palette.Ink;
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10f);

        Label title = new Label { Text = "AGENT GAMES", Left = 26, Top = 24, Width = 550, Height = 34, Font = new Font("Segoe UI", 19f, FontStyle.Bold), ForeColor = Palette.Gold };
        Label subtitle = new Label { Text = "Lineage II · MU Online · Silkroad Online en un solo launcher.", Left = 28, Top = 68, Width = 550, Height = 26, ForeColor = Palette.Cyan };
        // A detected installation is preferred; otherwise the suggestion is the launcher folder
        // inside the games folder under the new install root.
        string suggested = Setup.DetectExisting() ?? Path.Combine(Setup.NewInstallRoot, Setup.GamesFolder, Setup.LauncherFolder);
        destination = new TextBox { Left = 28, Top = 108, Width = 557, Text = suggested, ReadOnly = true };
        shortcuts = new CheckBox { Text = "Crear accesos directos en Escritorio e Inicio", Left = 28, Top = 151, Width = 550, Checked = true };
        install = new Button { Text = "Instalar", Left = 450, Top = 211, Width = 135, Height = 38, ForeColor = Color.Black };
        status = new Label { Text = "", Left = 28, Top = 196, Width = 408, Height = 80 };

        install.Click += InstallClick;
        // Re-evaluated whenever the destination text changes.
        destination.TextChanged += delegate { UpdateMode(); };
        // Clicking the read-only box picks the folder; Pick turns it into the launcher folder to use.
        destination.Click += delegate {
            using (var dialog = new FolderBrowserDialog { SelectedPath = destination.Text })
                if (dialog.ShowDialog(this) == DialogResult.OK) destination.Text = Pick(dialog.SelectedPath);
        };
        // The button stays disabled for the whole background install, so the window cannot be
        // closed while that task is still running.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (!install.Enabled) e.Cancel = true; };

        Controls.AddRange(new Control[] { title, subtitle, destination, shortcuts, install, status });
        // The Text set in the initializer ran before the TextChanged handler was attached, so the
        // first mode is computed here.
        UpdateMode();
    }

    // Accepts a launcher folder itself or a parent known to contain one; anything else is treated as a
    // brand-new install root.
    internal static string Pick(string selected) {
        if (Setup.IsLauncherFolder(selected)) return selected;
        // Known folder names are tried in this order, and the first child that qualifies as a
        // launcher folder wins.
        foreach (string candidate in new[] { Setup.LauncherFolder, Setup.NewFolderName, Setup.FolderName, Setup.LegacyFolderName }) {
            string existing = Path.Combine(selected, candidate);
            if (Setup.IsLauncherFolder(existing)) return existing;
        }
        // TrimEnd keeps GetFileName from returning an empty name for a trailing separator. Picking
        // C:\X yields C:\X\<GamesFolder>\<LauncherFolder>. Picking C:\X\<GamesFolder> only appends
        // the launcher folder.
        if (!string.Equals(Path.GetFileName(selected.TrimEnd(Path.DirectorySeparatorChar)), Setup.GamesFolder, StringComparison.OrdinalIgnoreCase))
            return Path.Combine(selected, Setup.GamesFolder, Setup.LauncherFolder);
        return Path.Combine(selected, Setup.LauncherFolder);
    }

    // True once the destination points at an existing installation: the wizard then updates it.
    bool Upgrading() {
        // Relative text counts as a fresh install, and so does any exception from GetFullPath or
        // the folder check.
        try { return Path.IsPathRooted(destination.Text) && Setup.IsLauncherFolder(Path.GetFullPath(destination.Text)); }
        catch { return false; }
    }

    void UpdateMode() {
        // While an install runs the button is disabled, so the caption and the progress message
        // set by InstallClick are left untouched.
        if (install == null || !install.Enabled) return;
        bool up = Upgrading();
        install.Text = up ? "Actualizar" : "Instalar";
        string relocateTo = null;
        if (up) {
            // An older installation may migrate out of the detected folder, so announce where the update will
            // actually land.
            try {
                string chosen = Path.GetFullPath(destination.Text).TrimEnd(Path.DirectorySeparatorChar);
                // The status names the new location only when UpgradeDestination differs from the
                // chosen folder by SamePath. If either call throws, the message falls back to the
                // in-place update text.
                string landing = Setup.UpgradeDestination(chosen);
                if (!Setup.SamePath(landing, chosen)) relocateTo = landing;
            } catch { }
        }
        status.Text = !up
            ? "No se modificará tu cliente de Lineage II."
            : relocateTo != null
                ? "Se detectó una versión anterior. Se actualizará y pasará a la carpeta " + relocateTo + ", conservando tus cuentas y ajustes."
                : "Se detectó una versión anterior en esta carpeta. Se actualizará conservando tus cuentas y ajustes.";
    }

    // True when some launcher instance for this folder is running; an updater overwriting the executables
    // mid-run is exactly how partial upgrades happen.
    static bool LauncherRunning(string folder) {
        // Processes named after both the current and the legacy executable are checked. Each one's
        // directory is compared case-insensitively with folder, which the caller passes as a full
        // path without a trailing separator.
        foreach (string exe in new[] { Setup.ExeName, Setup.LegacyExeName })
            foreach (var proc in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
                using (proc) {
                    try { if (string.Equals(Path.GetDirectoryName(proc.MainModule.FileName), folder, StringComparison.OrdinalIgnoreCase)) return true; }
                    catch { return true; } // running but not inspectable: assume it is ours
                }
        return false;
    }

    async void InstallClick(object sender, EventArgs e) {
        // The control values are read here on the UI thread, because the background delegate works
        // only on these copies.
        string target = destination.Text;
        bool links = shortcuts.Checked;
        bool up = Upgrading();
        // An update waits until no launcher is running from the target folder.
        if (up && LauncherRunning(Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar))) {
            MessageBox.Show(this,
                "Cierra Agent Games (o L2 Agent Launcher) antes de actualizar, también desde la bandeja del sistema (junto al reloj).",
                Setup.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Disabling install also turns UpdateMode into a no-op and makes the FormClosing handler
        // cancel any close.
        install.Enabled = false;
        destination.Enabled = false;
        shortcuts.Enabled = false;
        status.Text = up ? "Actualizando…" : "Instalando…";
        try {
            // Install receives the target, the shortcut choice and the upgrade flag. On update,
            // its returned folder is passed through MigrateLayout. The await resumes on the UI
            // thread, so the controls below are set from it.
            string root = await Task.Run<string>(delegate {
                string layout = Setup.Install(target, links, up, null);
                return up ? Setup.MigrateLayout(layout, null) : layout;
            });
            status.Text = (up ? "Actualización completada." : "Instalación completada." )
                + " Abre Agent Games desde su acceso directo o desde " + Path.Combine(root, Setup.ExeName) + ".";
            install.Text = "Cerrar";
            // Swapping handlers makes the next click close the window instead of installing again.
            // Destination and shortcuts stay disabled.
            install.Click -= InstallClick;
            install.Click += delegate { Close(); };
            install.Enabled = true;
        } catch (Exception error) {
            status.Text = "No se completó la instalación.";
            MessageBox.Show(this, error.Message, Setup.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            install.Enabled = true;
            destination.Enabled = true;
            shortcuts.Enabled = true;
        }
    }
}
