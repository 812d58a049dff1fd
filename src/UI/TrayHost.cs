/*
 * Shows a notification-area icon with a menu to open the app, stop and save, or exit, and runs the
 * caller's callbacks for these. Update sets the tooltip and the Stop item on every call. It
 * redraws the coloured icon only when the state text changes, and disposes the previous icon after
 * the new one is assigned. Dispose hides the icon and releases the menu, the tray and the last
 * icon.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GarnoRel.Recorder.Core;

namespace GarnoRel.Recorder.UI;

public sealed class TrayHost : IDisposable
{
    private readonly NotifyIcon _tray;
    private readonly ToolStripMenuItem _stop;
    private Icon? _icon;
    /// <summary>
    /// Frees the native icon handle that Bitmap.GetHicon creates in CreateIcon.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint handle);
    private string _lastState = "";

    public TrayHost(Action open, Action stop, Action exit)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add($"Open GarnoRel {BuildInfo.TestLabel}", null, (_, _) => open());
        // Stop starts disabled until Update passes canStop as true.
        _stop = new ToolStripMenuItem("Stop & Save", null, (_, _) => stop()) { Enabled = false };
        menu.Items.Add(_stop);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => exit());
        _tray = new NotifyIcon
        {
            ContextMenuStrip = menu,
            Text = "GarnoRel " + BuildInfo.TestLabel,
            Visible = false
        };
        _tray.DoubleClick += (_, _) => open();
        // The first icon is assigned before the tray is made visible.
        Update("Preparing", false);
        _tray.Visible = true;
    }

    public void Update(string state, bool canStop)
    {
        _stop.Enabled = canStop;
        string text = "GarnoRel Recorder · " + state;
        // Keeps the tooltip text to at most 63 characters.
        _tray.Text = text.Length > 63 ? text[..63] : text;
        if (_lastState == state) return;
        _lastState = state;
        // Spaces are removed and case is ignored. Color checks "failed" first, but the mark checks
        // "saved" first, so "Saved, upload failed" gets the failure colour with a ✓.
        string key = state.Replace(" ", "").ToLowerInvariant();
        var color = key.Contains("failed") ? Color.FromArgb(150, 43, 73)
            : key.Contains("saved") ? Color.FromArgb(99, 64, 143)
            : key.Contains("recording") ? Color.FromArgb(173, 48, 107)
            : Color.FromArgb(93, 61, 133);
        string mark = key.Contains("saved") ? "✓" : key.Contains("failed") ? "!" : "S";
        var old = _icon;
        _tray.Icon = _icon = CreateIcon(color, mark);
        old?.Dispose();
    }

    private static Icon CreateIcon(Color color, string mark)
    {
        using var bitmap = new Bitmap(32, 32);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.Clear(Color.Transparent);
            using var brush = new SolidBrush(color);
            graphics.FillEllipse(brush, 1, 1, 30, 30);
            using var font = new Font("Segoe UI", 18, FontStyle.Bold, GraphicsUnit.Pixel);
            using var textBrush = new SolidBrush(Color.White);
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            graphics.DrawString(mark, font, textBrush, new RectangleF(0, 0, 32, 31), format);
        }
        nint handle = bitmap.GetHicon();
        // Icon.FromHandle does not own the handle, so a clone is returned and the handle is
        // destroyed either way.
        try { return (Icon)Icon.FromHandle(handle).Clone(); }
        finally { DestroyIcon(handle); }
    }

    /// <summary>
    /// Hiding first removes the icon from the notification area before the objects are disposed.
    /// </summary>
    public void Dispose() { _tray.Visible = false; _tray.ContextMenuStrip?.Dispose(); _tray.Dispose(); _icon?.Dispose(); }
}
