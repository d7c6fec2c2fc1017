using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace DallaTia.Desktop.Player;

/// <summary>The lyrics screen's bottom line: its text, scrolling right to left when it's wider than the screen.</summary>
public sealed class LyricsTicker : Control
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(30) };
    private double _offset;

    public LyricsTicker()
    {
        ClipToBounds = true;
        _timer.Tick += (_, _) => { _offset += 2; InvalidateVisual(); };
        AttachedToVisualTree += (_, _) => _timer.Start();
        DetachedFromVisualTree += (_, _) => _timer.Stop();
    }

    public string Text
    {
        get;
        set { field = value; _offset = 0; InvalidateVisual(); }
    } = "";

    public override void Render(DrawingContext context)
    {
        context.FillRectangle(Brushes.Black, new Rect(Bounds.Size));
        if (Text.Length == 0 || Bounds.Height <= 0) return;
        var line = new FormattedText(Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default,
            Bounds.Height * 0.6, Brushes.White);
        var top = (Bounds.Height - line.Height) / 2;
        if (line.Width <= Bounds.Width)
        {
            context.DrawText(line, new Point((Bounds.Width - line.Width) / 2, top));
            return;
        }

        // It comes in from the right edge and goes round again once it has left on the left.
        var x = Bounds.Width - (_offset % (line.Width + Bounds.Width));
        context.DrawText(line, new Point(x, top));
    }
}
