using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Calrobex;

internal static class RecorderTheme
{
    public static readonly Color Surface = Color.FromArgb(255, 255, 255);
    public static readonly Color Text = Color.FromArgb(31, 35, 40);
    public static readonly Color Muted = Color.FromArgb(101, 109, 118);
    public static readonly Color Accent = Color.FromArgb(220, 53, 69);
    public static readonly Color Border = Color.FromArgb(208, 215, 222);
}

/// <summary>
/// Draws the named icons from SVG path data on a 24-unit square (absolute M, L, H, V, C and Z;
/// even-odd fill). An unknown name draws nothing.
/// </summary>
internal static class RecorderSvg
{
    static readonly Dictionary<string, string> Paths = new()
    {
        ["calrobex"] = "M12 2C17.52 2 22 6.48 22 12C22 17.52 17.52 22 12 22C6.48 22 2 17.52 2 12C2 6.48 6.48 2 12 2Z"
            + "M12 4C16.42 4 20 7.58 20 12C20 16.42 16.42 20 12 20C7.58 20 4 16.42 4 12C4 7.58 7.58 4 12 4Z"
            + "M12 8C14.21 8 16 9.79 16 12C16 14.21 14.21 16 12 16C9.79 16 8 14.21 8 12C8 9.79 9.79 8 12 8Z",
        ["close"] = "M5.3 4L12 10.7L18.7 4L20 5.3L13.3 12L20 18.7L18.7 20L12 13.3L5.3 20L4 18.7L10.7 12L4 5.3Z",
        ["record"] = "M12 6C15.31 6 18 8.69 18 12C18 15.31 15.31 18 12 18C8.69 18 6 15.31 6 12C6 8.69 8.69 6 12 6Z",
        ["stop"] = "M6 6H18V18H6Z",
        ["folder"] = "M3 5H10L12 7H21V19H3Z",
    };

    public static void Draw(Graphics graphics, string name, RectangleF bounds, Color color)
    {
        if (!Paths.TryGetValue(name, out var data)) return;
        var tokens = new Queue<string>(Regex.Matches(data, "[MLHVCZ]|-?[0-9.]+").Cast<Match>().Select(match => match.Value));
        float Next() => float.Parse(tokens.Dequeue(), CultureInfo.InvariantCulture);
        using var path = new GraphicsPath(FillMode.Alternate);
        PointF point = default, start = default;
        while (tokens.Count > 0)
        {
            var command = tokens.Dequeue();
            PointF to = command switch
            {
                "M" or "L" => new PointF(Next(), Next()),
                "H" => new PointF(Next(), point.Y),
                "V" => new PointF(point.X, Next()),
                "Z" => start,
                _ => default,
            };
            if (command == "M") { path.StartFigure(); start = to; }
            else if (command == "C")
            {
                PointF first = new(Next(), Next()), second = new(Next(), Next());
                to = new PointF(Next(), Next());
                path.AddBezier(point, first, second, to);
            }
            else if (command == "Z") path.CloseFigure();
            else path.AddLine(point, to);
            point = to;
        }
        using var matrix = new Matrix(bounds.Width / 24, 0, 0, bounds.Height / 24, bounds.X, bounds.Y);
        path.Transform(matrix);
        using var brush = new SolidBrush(color);
        graphics.FillPath(brush, path);
    }
}

/// <summary>A flat button drawn in the theme: primary (filled with the accent), plain or icon only.</summary>
internal sealed class RecorderButton : Button
{
    public string? Svg { get; set; }
    public bool IconOnly { get; set; }
    public bool Primary { get; set; }

    public RecorderButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var ink = Primary ? Color.White : Enabled ? RecorderTheme.Text : RecorderTheme.Muted;
        using (var fill = new SolidBrush(Primary ? Enabled ? RecorderTheme.Accent : RecorderTheme.Muted : RecorderTheme.Surface))
            graphics.FillRectangle(fill, ClientRectangle);
        if (!Primary && !IconOnly)
            using (var pen = new Pen(RecorderTheme.Border)) graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        var icon = Math.Min(20, Height - 12);
        var left = IconOnly ? (Width - icon) / 2 : 12;
        if (Svg != null) RecorderSvg.Draw(graphics, Svg, new RectangleF(left, (Height - icon) / 2f, icon, icon), ink);
        if (!IconOnly)
        {
            left += Svg == null ? 0 : icon + 8;
            TextRenderer.DrawText(graphics, Text, Font, new Rectangle(left, 0, Width - left - 12, Height), ink,
                TextFormatFlags.VerticalCenter | (Svg == null ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Left));
        }
        if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(graphics, Rectangle.Inflate(ClientRectangle, -3, -3));
    }
}
