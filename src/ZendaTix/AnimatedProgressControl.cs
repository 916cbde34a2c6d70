using System.Drawing.Drawing2D;

namespace ZendaTix;

// The ring and the bar: Progress from 0 to 100, which the shown value follows as Tick() advances the animation.
abstract class AnimatedProgressControl : Control
{
    protected static readonly Color Accent = Color.FromArgb(0, 190, 255);
    protected static readonly Color Track = Color.FromArgb(44, 55, 78);
    private double _progress;

    protected AnimatedProgressControl()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }

    public double Progress
    {
        get => _progress;
        set => _progress = Math.Max(0, Math.Min(100, value));
    }

    protected double ShownProgress { get; private set; }

    // Runs from 0 to 1 and over again.
    protected double Phase { get; private set; }

    public void Tick()
    {
        ShownProgress += (Progress - ShownProgress) * 0.12;
        Phase = (Phase + 0.008) % 1;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        base.OnPaint(e);
    }
}
