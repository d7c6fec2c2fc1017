using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace DallaTia.Desktop.Screens;

/// <summary>
/// The "Try it on your phone first" card. While waiting, it shows three numbered steps and an amber
/// <b>Waiting for your first request...</b> line whose dot blinks. When the request lands
/// (<see cref="ShowArrived"/>), the card turns green and offers a link to save the QR code.
///
/// The window places the card on a canvas (<see cref="Place"/>). The card only raises events
/// (<see cref="OpenSingersPage"/>, <see cref="DontShowAgain"/>, <see cref="SaveQrCode"/>), and the
/// window acts on them.
/// </summary>
public sealed class TryItOnPhoneCard : Border
{
    /// <summary>The base writing size the card's layout is measured from.</summary>
    private const double WritingSize = 14;

    private readonly StackPanel _layout = new();
    private readonly DispatcherTimer _pulse = new() { Interval = TimeSpan.FromMilliseconds(600) };
    private Control? _dot;
    private bool _dotLit = true;

    public TryItOnPhoneCard()
    {
        // The card stays hidden until Place finds room for it.
        IsVisible = false;
        BorderThickness = new Thickness(1);
        Child = _layout;
        // Each tick toggles the dot between full and 0.3 opacity, so one blink cycle lasts 1.2 s.
        _pulse.Tick += (_, _) =>
        {
            _dotLit = !_dotLit;
            if (_dot != null) _dot.Opacity = _dotLit ? 1 : 0.3;
        };
    }

    public event EventHandler? OpenSingersPage;
    public event EventHandler? DontShowAgain;

    /// <summary>The arrived card's <b>Save QR Code...</b> link was clicked.</summary>
    public event EventHandler? SaveQrCode;

    /// <summary>Whether the first request has arrived.</summary>
    public bool Arrived { get; private set; }

    /// <summary>The application's theme variant, read because the card is drawn as an overlay.</summary>
    private static bool Dark => Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
    private static IBrush CardBack => Dark ? new SolidColorBrush(Color.FromRgb(44, 44, 46)) : Brushes.White;
    private static IBrush Edge => new SolidColorBrush(Dark
        ? Color.FromRgb(0x5A, 0x5A, 0x60) : Color.FromRgb(0xA0, 0xA0, 0xA0));
    private static IBrush Text => new SolidColorBrush(Dark
        ? Color.FromRgb(0xE8, 0xE8, 0xE8) : Color.FromRgb(0x1E, 0x1E, 0x1E));
    private static IBrush Quiet => new SolidColorBrush(Dark
        ? Color.FromRgb(0xBE, 0xBE, 0xBE) : Color.FromRgb(0x55, 0x55, 0x55));
    /// <summary>The waiting amber, deeper in the light theme.</summary>
    private static Color AmberColour => Dark
        ? Color.FromRgb(0xF0, 0xB4, 0x29) : Color.FromRgb(0x96, 0x62, 0x00);
    private static IBrush Amber => new SolidColorBrush(AmberColour);
    private static IBrush Green => new SolidColorBrush(Dark
        ? Color.FromRgb(0x3F, 0xB9, 0x50) : Color.FromRgb(0x1A, 0x7F, 0x37));
    private static IBrush LinkColour => new SolidColorBrush(Dark
        ? Color.FromRgb(0x7C, 0xB8, 0xFF) : Color.FromRgb(0x00, 0x66, 0xCC));

    /// <summary>Shows the heading, the three steps, the blinking waiting line and the two links.</summary>
    public void ShowWaiting()
    {
        // Arrived is reset first, so Place centres the waiting card vertically.
        Arrived = false;
        Build(
            Heading("Try it on your phone first", Amber),
            Step(1, "Scan the QR code with your phone's camera."),
            Step(2, "Find a song, type your name, tap Send request."),
            Step(3, "Watch it arrive here, just as your singers' will."),
            Waiting(),
            Links());
        // The pulse is restarted after Build, which has just created a new lit dot.
        _pulse.Start();
    }

    /// <summary>The request landed. The blinking stops, and the card is rebuilt with a green heading,
    /// what to do next and a link to save the QR code.</summary>
    public void ShowArrived(string addText, string addsTo)
    {
        Arrived = true;
        // The pulse is stopped before the rebuild. The arrived rows have no dot.
        _pulse.Stop();
        var save = Link("Save QR Code...");
        save.Click += (_, _) => SaveQrCode?.Invoke(this, EventArgs.Empty);
        save.Margin = new Thickness(0, 2, 0, 0);
        Build(
            Heading("It worked! That's your request.", Green),
            Paragraph(ArrivedText(addText, addsTo)),
            save);
    }

    public static string ArrivedText(string addText, string addsTo) =>
        $"Click {addText} to put it in the {addsTo}. Next, save the QR code to print for the tables: it never changes.";

    /// <summary>Places the card in <paramref name="area"/> (device-independent) and shows it. The card is
    /// centred horizontally and never wider than 40 units. It is centred vertically while waiting and sits
    /// near the top once the request has arrived. Returns false and hides the card when the area is too
    /// narrow or too short for it.</summary>
    public bool Place(Rect area)
    {
        // A unit is 0.8 of the scaled writing size. At a scale of 1 that is 14 * 0.8 = 11.2, which
        // makes the widest card 448.
        double WritingPx = WritingSize * FontScaler.CurrentScale;
        double unit = WritingPx * 0.8;
        double width = Math.Min(area.Width - unit * 2, unit * 40);
        // The card needs at least 20 units of width, with one unit of margin on each side. At a
        // scale of 1 a unit is 11.2, so the area must be at least 246.4 wide.
        if (width < unit * 20) return TakeAway(false);
        double pad = unit * 1.5;
        // Vertical padding is three quarters of the horizontal padding.
        Padding = new Thickness(pad, pad * 3 / 4);
        Width = width;
        // The card is measured at its final width with unbounded height, so DesiredSize.Height is
        // the wrapped height of the current rows.
        Measure(new Size(width, double.PositiveInfinity));
        double height = DesiredSize.Height;
        // The card is hidden without stopping the pulse, so the waiting dot is still blinking if a
        // later Place finds room.
        if (height > area.Height) return TakeAway(false);

        Canvas.SetLeft(this, area.X + (area.Width - width) / 2);
        // Once the request has arrived, the card sits one unit below the top of the area. While
        // waiting, it is centred vertically.
        Canvas.SetTop(this, Arrived ? area.Y + unit : area.Y + (area.Height - height) / 2);
        IsVisible = true;
        return true;
    }

    /// <summary>Hides the card. When <paramref name="stopPulse"/> is false, the waiting dot keeps
    /// blinking. Always returns <c>false</c>.</summary>
    public bool TakeAway(bool stopPulse = true)
    {
        IsVisible = false;
        if (stopPulse) _pulse.Stop();
        return false;
    }

    private void Build(params Control[] rows)
    {
        // The brushes are read from the theme on each build, so a rebuild picks up a theme change.
        Background = CardBack;
        BorderBrush = Edge;
        // The old dot is forgotten before the rows are replaced, so the pulse tick never dims a
        // dot that is no longer shown. Only Waiting sets it, and as an argument it has already run,
        // so a dot among the new rows is kept.
        if (_dot?.Parent is not Control waiting || !rows.Contains(waiting)) _dot = null;
        _layout.Children.Clear();
        foreach (var row in rows) _layout.Children.Add(row);
    }

    private static TextBlock Heading(string text, IBrush colour) => new()
    {
        Text = text, Foreground = colour, FontSize = 17.5, FontWeight = FontWeight.Bold,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 4),
    };

    private static TextBlock Paragraph(string text) => new()
    {
        Text = text, Foreground = Quiet, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 6),
    };

    /// <summary>A numbered amber dot beside the step's words, laid out in a two-column grid.</summary>
    private static Control Step(int number, string text)
    {
        // The step dot is a fixed 18.9 across and does not follow the font scale.
        const double size = 18 * 1.05;
        var dot = new Border
        {
            Width = size, Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Background = Amber,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = number.ToString(), FontWeight = FontWeight.Bold,
                Foreground = Dark ? new SolidColorBrush(Color.FromRgb(31, 31, 31)) : Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var words = new TextBlock
        {
            Text = text, Foreground = Text, TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 3, 0, 0),
        };
        Look.Put(row, dot, 0, 0);
        Look.Put(row, words, 0, 1);
        return row;
    }

    private Control Waiting()
    {
        // The waiting dot is a fixed 8.4 across.
        const double size = 8 * 1.05;
        _dot = new Border
        {
            Width = size, Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Background = Amber,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A fresh dot starts lit, matching its full default opacity, so the next tick dims it.
        _dotLit = true;
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                _dot,
                new TextBlock { Text = "Waiting for your first request...", Foreground = Amber, FontWeight = FontWeight.Bold },
            },
        };
        return row;
    }

    /// <summary>The link to open the singers' page on the left, and <b>Don't show again</b> on the
    /// right.</summary>
    private Control Links()
    {
        var open = Link("No phone? Open the singers' page here");
        open.Click += (_, _) => OpenSingersPage?.Invoke(this, EventArgs.Empty);
        var hide = Link("Don't show again");
        hide.Click += (_, _) => DontShowAgain?.Invoke(this, EventArgs.Empty);
        // The left link takes the remaining width and wraps, while Don't show again keeps its
        // natural width on the right.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 8, 0, 0),
        };
        Look.Put(row, open, 0, 0);
        Look.Put(row, hide, 0, 1);
        return row;
    }

    /// <summary>A <c>HyperlinkButton</c> with wrapping text and no padding.</summary>
    private static HyperlinkButton Link(string text) => new()
    {
        Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
        Foreground = LinkColour,
        Padding = new Thickness(0),
        Margin = new Thickness(0, 0, 12, 0),
        HorizontalAlignment = HorizontalAlignment.Left,
    };
}
