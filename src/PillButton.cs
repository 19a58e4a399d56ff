/*
 * Owner-drawn pill button: paints a stadium-shaped fill and centred single-line text itself,
 * repainting whenever size, text or enabled state changes.
 */
using System.Drawing.Drawing2D;

namespace EdgeOS.App;

/// <summary>A rounded pill filled with <see cref="Fill"/>, its text in ForeColor; dimmed while disabled.</summary>
internal sealed class PillButton : Control
{
    public Color Fill { get; set; } = Color.FromArgb(39, 39, 42);

    public PillButton()
    {
        // Painting everything in WM_PAINT into a double buffer avoids flicker, ResizeRedraw
        // repaints on resize, and SupportsTransparentBackColor is what permits the transparent
        // BackColor below.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
                 | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
    }

    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // One pixel short on each side keeps the antialiased outline inside the client area.
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        // The shorter side sets the arc diameter, so each end is a half circle: a 120x32 button
        // gives a 119x31 shape with d = 31.
        var d = Math.Min(r.Height, r.Width);
        using var path = new GraphicsPath();
        path.AddArc(r.X, r.Y, d, d, 90, 180);
        path.AddArc(r.Right - d, r.Y, d, d, 270, 180);
        path.CloseFigure();
        // A disabled button is drawn at about half strength.
        int a = Enabled ? 255 : 120;
        using (var fill = new SolidBrush(Color.FromArgb(a, Fill))) g.FillPath(fill, path);
        TextRenderer.DrawText(g, Text, Font, r, Color.FromArgb(a, ForeColor),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}
