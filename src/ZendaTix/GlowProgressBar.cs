/*
 * Draws a horizontal progress bar: a track, then a fill with a faint glow spanning the control's
 * full height, a left-to-right gradient, and a shine band clipped to the fill that Phase sweeps
 * across it.
 */
using System.Drawing.Drawing2D;

namespace ZendaTix;

sealed class GlowProgressBar : AnimatedProgressControl
{
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        var bar = new Rectangle(0, 3, Width - 1, Height - 7);
        using (var track = new SolidBrush(Track))
            g.FillRectangle(track, bar);

        // A 199-pixel bar at 50% gives 99; under 1 pixel it stops here, which also keeps a
        // zero-width rectangle away from LinearGradientBrush.
        int filled = (int)(bar.Width * ShownProgress / 100);
        if (filled < 1)
            return;

        var fill = new Rectangle(bar.X, bar.Y, filled, bar.Height);
        using (var glow = new SolidBrush(Color.FromArgb(48, Accent)))
            g.FillRectangle(glow, fill.X, 0, fill.Width, Height);
        using (var brush = new LinearGradientBrush(fill, Color.FromArgb(0, 150, 220), Accent, 0f))
            g.FillRectangle(brush, fill);

        // The band's x runs from 60 left of the fill at Phase 0 to 60 past its right edge at Phase
        // 1, so it enters and leaves fully outside the fill.
        var shine = new Rectangle(fill.X - 60 + (int)(Phase * (fill.Width + 120)), fill.Y, 60, fill.Height);
        // The gradient covers half the band and TileFlipX mirrors it, so the band fades from clear
        // to bright and back.
        using var shineBrush = new LinearGradientBrush(new Rectangle(shine.X, shine.Y, shine.Width / 2, shine.Height), Color.FromArgb(0, Color.White), Color.FromArgb(110, Color.White), 0f) { WrapMode = WrapMode.TileFlipX };
        g.SetClip(fill);
        g.FillRectangle(shineBrush, shine);
        g.ResetClip();
    }
}
