using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;

namespace DallaTia.Desktop.Player;

/// <summary>
/// A thin stereo level meter with one bar per channel. Each bar is lit up to the current level, with
/// green, amber (from -9 dB) and red (from -3 dB) zones over a dim field and a held peak mark. The
/// meter has no clock of its own. The caller supplies levels through <see cref="SetLevels"/>, and each
/// call is one step of the fall and the peak hold.
/// </summary>
public sealed class LevelMeter : Control
{
    /// <summary>The bottom of the scale, in dB: what a bar shows at nothing.</summary>
    private const float FloorDb = -48;

    /// <summary>Where the amber zone begins, in dB.</summary>
    private const float AmberDb = -9;

    /// <summary>Where the red zone begins, in dB.</summary>
    private const float RedDb = -3;

    /// <summary>How far a falling bar drops per update, as a fraction of the scale. A fixed step lets the
    /// bar actually reach empty.</summary>
    private const float FallPerUpdate = 0.04f;

    /// <summary>How many updates the peak mark holds before it starts to fall.</summary>
    private const int PeakHoldUpdates = 25;

    /// <summary>The width of the label column.</summary>
    private const double LabelWidth = 16;

    private readonly Channel _left = new();
    private readonly Channel _right = new();

    public LevelMeter()
    {
        Height = 24;

        // The meter answers no input, so Tab moves on past it.
        Focusable = false;
    }

    /// <summary>
    /// One update's levels: the two linear amplitudes, left and right.
    /// </summary>
    public void SetLevels(float left, float right)
    {
        bool left1 = _left.Update(Fraction(left));
        // Both channels are updated before redraw is set, so the right channel's fall and hold
        // always advance. The left result is taken first for the same reason.
        bool redraw = _right.Update(Fraction(right)) | left1;

        // Redraw only when something on the bars changed.
        if (redraw) InvalidateVisual();
    }

    /// <summary>Where a level sits on the bar, 0..1: a dB scale between <see cref="FloorDb"/> and 0, with
    /// unity at the right edge.</summary>
    private static float Fraction(float level)
    {
        // Zero or negative levels have no logarithm, so they map to empty.
        if (level <= 0) return 0;
        // The level is mapped from -48..0 dB onto 0..1. For example, 0.1 is -20 dB, which gives
        // (-20 + 48) / 48 ≈ 0.583. Levels above unity clamp to 1.
        return Math.Clamp((20 * MathF.Log10(level) - FloorDb) / (0 - FloorDb), 0, 1);
    }

    private static readonly IBrush Green = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
    private static readonly IBrush Amber = new SolidColorBrush(Color.FromRgb(0xFF, 0xB3, 0x00));
    private static readonly IBrush Red = new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35));

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        // Two bars and a gap share the height. The gap is an eighth of it, at least 2 px.
        double hh = Bounds.Height;
        // At the default height of 24, the gap is 3 and each bar is 10.
        double gap = Math.Max(2, Math.Floor(hh / 8)), bar = Math.Max(2, Math.Floor((hh - gap) / 2));
        // The field is at least 1 wide, so a very narrow meter still draws.
        double field = Math.Max(1, Bounds.Width - LabelWidth);
        var fore = TextElement.GetForeground(this) ?? Brushes.Gray;

        // A transparent fill covers the whole bounds, so the full area is part of the drawn
        // surface and not just the bars.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        DrawChannel(context, fore, "L", _left, new Rect(LabelWidth, 0, field, bar));
        DrawChannel(context, fore, "R", _right, new Rect(LabelWidth, bar + gap, field, bar));
    }

    private void DrawChannel(DrawingContext context, IBrush fore, string name, Channel channel, Rect bar)
    {
        // The label at 50% and the field at 15% of the foreground.
        var label = new FormattedText(name, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, new Typeface(FontFamily.Default, weight: FontWeight.Bold), Math.Max(9, bar.Height), fore);
        using (context.PushOpacity(.5))
            context.DrawText(label, new Point(0, bar.Y + (bar.Height - label.Height) / 2));
        using (context.PushOpacity(.15))
            context.FillRectangle(fore, bar);

        // Lit up to the level, one rectangle per zone, each clamped to what's lit.
        double lit = bar.Width * channel.Level;
        if (lit > 0)
        {
            // The zone edges are found by sending the dB thresholds through the same mapping. -9
            // dB gives 0.8125, and -3 dB gives 0.9375.
            float a = Fraction(DbToLevel(AmberDb)), red = Fraction(DbToLevel(RedDb));
            FillZone(context, bar, 0, a, lit, Green);
            FillZone(context, bar, a, red, lit, Amber);
            FillZone(context, bar, red, 1, lit, Red);
        }

        // The peak mark: a 2 px line at the held level, kept inside the right end.
        if (channel.Peak > 0)
        {
            // The mark is kept 2 px short of the right end, so a full-scale peak stays inside the
            // bar.
            double x = bar.X + Math.Min(bar.Width - 2, bar.Width * channel.Peak);
            context.FillRectangle(fore, new Rect(x, bar.Y, 2, bar.Height));
        }
    }

    private static void FillZone(DrawingContext context, Rect bar, float from, float to, double filled, IBrush brush)
    {
        // Each zone is cut at the lit width. A zone that starts beyond the lit width draws
        // nothing.
        double a = bar.Width * from, b = Math.Min(filled, bar.Width * to);
        if (b > a) context.FillRectangle(brush, new Rect(bar.X + a, bar.Y, b - a, bar.Height));
    }

    /// <summary>A decibel figure back to a linear amplitude.</summary>
    private static float DbToLevel(float db) => MathF.Pow(10, db / 20);

    /// <summary>One channel's falling level and held peak. Each update is one step.</summary>
    private sealed class Channel
    {
        private int _peakHeld;

        /// <summary>The live level: 0..1 on the scale above.</summary>
        public float Level { get; private set; }

        /// <summary>The held peak, or 0 when there is none.</summary>
        public float Peak { get; private set; }

        /// <summary>
        /// Takes one update's reading. A rise shows at once and moves the peak with it. A fall drops by
        /// <see cref="FallPerUpdate"/> toward the reading. The peak holds for
        /// <see cref="PeakHoldUpdates"/> updates without being beaten, then falls the same way. Returns
        /// whether the bar changed.
        /// </summary>
        public bool Update(float level)
        {
            float was = Level, mark = Peak;
            // A rise takes effect at once. A fall is limited to 0.04 per update, so falling from
            // full takes 25 updates.
            Level = level >= Level ? level : Math.Max(level, Level - FallPerUpdate);
            if (Level >= Peak) { Peak = Level; _peakHeld = 0; }
            else if (++_peakHeld > PeakHoldUpdates) Peak = Math.Max(Level, Peak - FallPerUpdate);
            // Exact float comparison is fine here, because unchanged values are carried over as
            // the same values.
            return Level != was || Peak != mark;
        }
    }
}
