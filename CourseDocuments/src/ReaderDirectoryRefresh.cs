/*
 * A text-less flat 32-pixel button whose face is a refresh icon: OnPaint draws a DPI-scaled
 * circular arc with an arrowhead at its end over the base button. The accessible name and
 * description give screen readers the meaning the empty Text cannot.
 */
using System.Drawing.Drawing2D;

namespace CourseDocuments;

internal sealed class ReaderDirectoryRefresh : Button
{
    public ReaderDirectoryRefresh()
    {
        Text = "";
        AccessibleName = "刷新资料";
        AccessibleDescription = "刷新课程和文件目录";
        Width = Height = 32;
        Margin = Padding.Empty;
        Anchor = AnchorStyles.Right;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        FlatAppearance.MouseOverBackColor = Color.FromArgb(240, 248, 255);
        FlatAppearance.MouseDownBackColor = Color.FromArgb(226, 241, 252);
        BackColor = Color.White;
        ForeColor = Color.FromArgb(125, 140, 155);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Sizes scale from a 96-DPI base, e.g. 144 DPI gives 1.5, a radius of 11.25 and a 2.4-wide
        // pen.
        float scale = DeviceDpi / 96f;
        var center = new PointF(ClientSize.Width / 2f, ClientSize.Height / 2f);
        float radius = 7.5f * scale;
        // A disabled button draws in fixed light grey instead of ForeColor.
        using var pen = new Pen(Enabled ? ForeColor : Color.FromArgb(195, 200, 205), 1.6f * scale)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The arc starts at 35 degrees and sweeps 300 clockwise to 335, leaving a 60-degree gap;
        // the arrowhead sits at that end.
        e.Graphics.DrawArc(pen, center.X - radius, center.Y - radius, radius * 2, radius * 2, 35, 300);
        var angle = 335f * MathF.PI / 180f;
        var tip = new PointF(center.X + radius * MathF.Cos(angle), center.Y + radius * MathF.Sin(angle));
        // (dx, dy) is the unit tangent at the tip in the sweep direction; each wing steps back 4
        // scaled units along it and 0.7 of that to one side, forming a chevron that points along
        // the arc.
        float dx = -MathF.Sin(angle), dy = MathF.Cos(angle);
        float length = 4 * scale;
        e.Graphics.DrawLines(pen,
        [
            new PointF(tip.X - dx * length - dy * length * .7f, tip.Y - dy * length + dx * length * .7f),
            tip,
            new PointF(tip.X - dx * length + dy * length * .7f, tip.Y - dy * length - dx * length * .7f)
        ]);
    }
}
