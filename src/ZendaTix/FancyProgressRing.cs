/*
 * Draws a circular progress indicator over the base class's state: a track ring, and an accent arc
 * with a wider translucent glow that sweeps clockwise from the top. A small spark circles the ring
 * as Phase advances, and the rounded percentage is centred on top.
 */
using System.Drawing.Drawing2D;

namespace ZendaTix;

sealed class FancyProgressRing : AnimatedProgressControl
{
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        // The ring is inset 8 pixels so the 7-pixel track and the 13-pixel glow pen are not
        // clipped at the control's edges.
        var ring = new RectangleF(8, 8, Width - 17, Height - 17);
        using var track = new Pen(Track, 7);
        g.DrawEllipse(track, ring);

        // Each percent is 3.6 degrees, so 50 gives 180; sweeps of half a degree or less are
        // skipped so the round caps draw no stray dot.
        float sweep = (float)(ShownProgress * 3.6);
        if (sweep > 0.5f)
        {
            using var glow = new Pen(Color.FromArgb(56, Accent), 13);
            using var arc = new Pen(Accent, 7) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawArc(glow, ring, -90, sweep);
            g.DrawArc(arc, ring, -90, sweep);
        }

        // Phase 0 puts the spark at the right; with y pointing down, Phase 0.25 puts it at the
        // bottom, so it travels clockwise.
        double angle = Phase * Math.PI * 2;
        float sparkX = ring.X + ring.Width / 2 + (float)(Math.Cos(angle) * ring.Width / 2);
        float sparkY = ring.Y + ring.Height / 2 + (float)(Math.Sin(angle) * ring.Height / 2);
        using var spark = new SolidBrush(Color.FromArgb(200, 137, 223, 255));
        g.FillEllipse(spark, sparkX - 3, sparkY - 3, 6, 6);

        using var font = new Font("Segoe UI Semibold", 14f, FontStyle.Bold);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString($"{Math.Round(ShownProgress)}%", font, Brushes.White, ClientRectangle, format);
    }
}
