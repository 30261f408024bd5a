/*
 * Holds the shared colours and turns the running executable's associated icon into a bitmap, or
 * null when that fails.
 */
using System.Drawing;

static class Palette {
    internal static Image Logo() {
        try { return Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location).ToBitmap(); }
        catch { return null; }
    }
    internal static readonly Color Ink = Color.FromArgb(20,16,25);
    internal static readonly Color Gold = Color.FromArgb(224,184,92);
    internal static readonly Color Cyan = Color.FromArgb(127,243,255);
}
