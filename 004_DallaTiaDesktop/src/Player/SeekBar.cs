using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;

namespace DallaTia.Desktop.Player;

/// <summary>
/// The song's progress: a thin track filled up to where the song has got, with a knob that drags. While a
/// drag goes, <see cref="Value"/> follows the pointer, not the song, and the seek is the caller's, on
/// <see cref="DragCompleted"/>. A read-only bar only shows progress.
/// </summary>
public sealed class SeekBar : Control
{
    private const double TrackHeight = 4;
    private const double KnobRadius = 7;
    private static readonly IBrush Fill = new SolidColorBrush(Color.FromRgb(194, 51, 154));

    private double _value;
    private bool _readOnly;

    public SeekBar() => Height = 2 * KnobRadius + 2;

    /// <summary>How far along, 0 to 1.</summary>
    public double Value
    {
        get => _value;
        set { _value = Math.Clamp(value, 0, 1); InvalidateVisual(); }
    }

    public bool IsDragging { get; private set; }

    /// <summary>Shows progress only: no knob, no drag.</summary>
    public bool ReadOnly
    {
        get => _readOnly;
        set { _readOnly = value; InvalidateVisual(); }
    }

    /// <summary>The knob moved under a drag.</summary>
    public event EventHandler? Dragged;

    /// <summary>The drag let go, for the caller to seek to <see cref="Value"/>.</summary>
    public event EventHandler? DragCompleted;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (ReadOnly || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        e.Pointer.Capture(this);
        IsDragging = true;
        MoveTo(e);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (IsDragging) MoveTo(e);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!IsDragging) return;
        MoveTo(e);
        IsDragging = false;
        e.Pointer.Capture(null);
        DragCompleted?.Invoke(this, EventArgs.Empty);
    }

    // A drag taken away without a release ends without a seek.
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        IsDragging = false;
    }

    private void MoveTo(PointerEventArgs e)
    {
        var room = Bounds.Width - 2 * KnobRadius;
        Value = room > 0 ? (e.GetPosition(this).X - KnobRadius) / room : 0;
        Dragged?.Invoke(this, EventArgs.Empty);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var fore = TextElement.GetForeground(this) ?? Brushes.Gray;
        var room = Math.Max(0, Bounds.Width - 2 * KnobRadius);
        var middle = Bounds.Height / 2;
        var x = KnobRadius + room * Value;
        // Filled over the whole bounds, so a press anywhere along the bar lands on it.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        using (context.PushOpacity(.25))
            context.FillRectangle(fore, new Rect(KnobRadius, middle - TrackHeight / 2, room, TrackHeight), 2);
        context.FillRectangle(Fill, new Rect(KnobRadius, middle - TrackHeight / 2, x - KnobRadius, TrackHeight), 2);
        if (!ReadOnly) context.DrawEllipse(Fill, new Pen(fore), new Point(x, middle), KnobRadius, KnobRadius);
    }
}
