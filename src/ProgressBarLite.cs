/*
 * Draws a thin rounded track with a gradient fill whose width follows Fraction, which is clamped
 * to 0 to 1 and repaints on every set.
 */
using System.Drawing.Drawing2D;

namespace CylaRen;

internal sealed class ProgressBarLite : Control
{
    private float _fraction;
    /// 0 to 1
    public float Fraction
    {
        get => _fraction;
        set { _fraction = Math.Clamp(value, 0f, 1f); Invalidate(); }
    }

    public ProgressBarLite()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        BackColor = Color.Transparent;
        Height = 10;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        using var track = UiPaint.RoundedRect(r, Height / 2);
        using (var bg = new SolidBrush(Theme.Bg3)) g.FillPath(bg, track);
        var w = (int)(Width * _fraction);
        // A fill of 2 pixels or less is skipped, so a width of 200 at 0.01 draws only the track.
        if (w <= 2) return;
        using var fill = UiPaint.RoundedRect(new Rectangle(0, 0, w, Height - 1), Height / 2);
        // The brush spans the whole track, so a partial fill shows only the left part of the
        // gradient.
        using var br = new LinearGradientBrush(r, Theme.Sky, Theme.AzureHi, LinearGradientMode.Horizontal);
        g.FillPath(br, fill);
    }
}
