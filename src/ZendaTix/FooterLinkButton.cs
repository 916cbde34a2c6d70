/*
 * Defines a flat footer button that paints itself entirely: a background that lightens on hover, a
 * 16-pixel line icon chosen by IconKind, and its text to the right. Mouse enter and leave set the
 * hover flag and invalidate, so the next paint switches the background and text colours.
 */
using System.Drawing.Drawing2D;

namespace ZendaTix;

enum FooterLinkIcon
{
    Web,
    Discord,
    X
}

// A link in the window's footer: its icon, then its text.
sealed class FooterLinkButton : Button
{
    /// <summary>
    /// Written only by the mouse enter and leave handlers and read in OnPaint.
    /// </summary>
    private bool _hovered;

    public FooterLinkButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Font = new Font("Segoe UI", 8.5f);
        ForeColor = Color.FromArgb(156, 172, 193);
        Cursor = Cursors.Hand;
    }

    public FooterLinkIcon IconKind { get; set; }

    protected override void OnMouseEnter(EventArgs e)
    {
        _hovered = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hovered = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var background = new SolidBrush(_hovered ? Color.FromArgb(44, 55, 78) : Color.FromArgb(26, 32, 46)))
            g.FillRectangle(background, ClientRectangle);

        // The icon box is 16 by 16 at x 9 and centred vertically; a 30-pixel-high button gives y
        // 7.
        var icon = new RectangleF(9, (Height - 16) / 2f, 16, 16);
        using var pen = new Pen(Color.FromArgb(137, 223, 255), 1.6f);
        // The switch has no default case, so a value outside the enum draws no icon but still
        // draws the text.
        switch (IconKind)
        {
            case FooterLinkIcon.Web:
                g.DrawEllipse(pen, icon);
                // A 7-wide ellipse starting 4.5 in is centred on x 8, the middle of the box,
                // giving the globe's meridian; the next line adds its equator.
                g.DrawEllipse(pen, icon.X + 4.5f, icon.Y, 7, 16);
                g.DrawLine(pen, icon.Left, icon.Y + 8, icon.Right, icon.Y + 8);
                break;
            case FooterLinkIcon.Discord:
                using (var body = new GraphicsPath())
                {
                    // Two quarter arcs round the top corners, two lines slant inward to the
                    // bottom, and CloseFigure joins the bottom edge.
                    body.AddArc(icon.X, icon.Y + 2, 8, 8, 180, 90);
                    body.AddArc(icon.Right - 8, icon.Y + 2, 8, 8, 270, 90);
                    body.AddLine(icon.Right, icon.Y + 6, icon.Right - 2, icon.Bottom - 2);
                    body.AddLine(icon.X + 2, icon.Bottom - 2, icon.X, icon.Y + 6);
                    body.CloseFigure();
                    g.DrawPath(pen, body);
                }

                using (var eyes = new SolidBrush(pen.Color))
                {
                    g.FillEllipse(eyes, icon.X + 4, icon.Y + 7, 3, 3);
                    g.FillEllipse(eyes, icon.Right - 7, icon.Y + 7, 3, 3);
                }

                break;
            case FooterLinkIcon.X:
                // One diagonal is drawn at 2.6 pixels and the other at the pen's 1.6, so the
                // strokes differ in weight.
                using (var stroke = new Pen(pen.Color, 2.6f))
                    g.DrawLine(stroke, icon.X + 1, icon.Y + 1, icon.Right - 1, icon.Bottom - 1);
                g.DrawLine(pen, icon.Right - 1, icon.Y + 1, icon.X + 1, icon.Bottom - 1);
                break;
        }

        // Text starts at x 32, past the icon's right edge at 25, and turns white on hover.
        TextRenderer.DrawText(g, Text, Font, new Rectangle(32, 0, Width - 32, Height), _hovered ? Color.White : ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    }
}
