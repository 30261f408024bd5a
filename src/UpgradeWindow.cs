/*
 * Shows a topmost progress dialog with no control box while an update waits and runs. Other
 * threads report to it through SetStatus and end it with Finish; both marshal onto the UI thread
 * with BeginInvoke. Finish also sets a flag, so a call made before the handle exists is honoured
 * by OnShown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

sealed class UpgradeWindow : Form {
    readonly Label status;
    /// <summary>
    /// Volatile because Finish may write it from another thread while OnShown reads it on the UI
    /// thread.
    /// </summary>
    volatile bool done;

    internal UpgradeWindow() {
        Text = "Actualizando Agent Games";
        Width = 460; Height = 170;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false; ControlBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Palette.Ink;
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10f);
        TopMost = true;

        Label title = new Label { Text = "Actualizando Agent Games", Left = 22, Top = 18, Width = 400, Height = 28, Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = Palette.Gold };
        status = new Label { Text = "Esperando a que se cierre el launcher…", Left = 24, Top = 52, Width = 400, Height = 22, ForeColor = Palette.Cyan };
        ProgressBar bar = new ProgressBar { Left = 24, Top = 84, Width = 396, Height = 14, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30 };
        Controls.AddRange(new Control[] { title, status, bar });
    }

    protected override void OnShown(EventArgs e) {
        base.OnShown(e);
        // This catches a Finish that ran before the handle existed, when its BeginInvoke was
        // skipped.
        if (done) Close();
    }

    // Safe to call from any thread; if the window is not shown yet, it closes as soon as it is.
    internal void Finish() {
        done = true;
        try { if (IsHandleCreated) BeginInvoke((Action)Close); } catch { }
    }

    internal void SetStatus(string text) {
        // Unlike Finish, a status sent before the handle exists is dropped, not replayed later.
        try { if (IsHandleCreated) BeginInvoke((Action)(() => status.Text = text)); } catch { }
    }
}
