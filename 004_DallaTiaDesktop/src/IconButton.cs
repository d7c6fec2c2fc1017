using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace DallaTia.Desktop;

/// <summary>
/// A plain button whose face is a vector <see cref="Symbol"/> instead of an
/// emoji, so every button on the form matches everywhere.
/// </summary>
public sealed class IconButton : Button
{
    /// <summary>
    /// The one glyph shape on the face; Show swaps its data and fill in place.
    /// </summary>
    private readonly Path _path;
    /// <summary>
    /// The live binding to the theme foreground; disposed before any fixed colour replaces it.
    /// </summary>
    private IDisposable? _followingScheme;
    private string _name;
    private string? _shortcut;

    /// <summary>
    /// A <paramref name="colour"/> is a fixed colour for the glyph. Without one
    /// the glyph follows the button's own foreground.
    /// </summary>
    public IconButton(Geometry symbol, string name, Color? colour = null, double size = 13)
    {
        _path = new()
        {
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Set before Show, which puts the real name in place.
        _name = "";
        // The glyph box in pixels; the 24-unit geometry stretches uniformly into it.
        _path.Width = size;
        _path.Height = size;
        Content = _path;
        // Set locally, so FontScaler scales this minimum width with the font.
        MinWidth = 36;
        MinHeight = 28;
        Padding = new(6, 3);
        HorizontalContentAlignment = HorizontalAlignment.Center;
        VerticalContentAlignment = VerticalAlignment.Center;
        Show(symbol, name, colour);
    }

    /// <summary>
    /// Takes Button's theme, since a subclass has no style of its own by default.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Button);

    /// <summary>
    /// The key that does this button's action, named in its tip after the
    /// button's name.
    /// </summary>
    public string? Shortcut
    {
        get => _shortcut;
        set
        {
            _shortcut = value;
            // The tip is rebuilt whenever the name or shortcut changes.
            ShowTip();
        }
    }

    /// <summary>
    /// Puts a new glyph, name, and colour on the face of a button that is kept
    /// - toggles whose glyph and name follow what the action will do next.
    /// </summary>
    public void Show(Geometry symbol, string name, Color? colour = null)
    {
        _path.Data = symbol;
        _name = name;
        ShowTip();
        // Screen readers get the name, since the face has no text.
        AutomationProperties.SetName(this, name);
        // The old binding must go first, or it would overwrite a fixed fill at the next theme
        // change.
        _followingScheme?.Dispose();
        _followingScheme = null;
        if (colour is { } visible)
        {
            _path.Fill = new SolidColorBrush(visible);
            return;
        }

        // The glyph follows the scheme's own button foreground, so a dark
        // theme keeps the same contrast its buttons have everywhere else.
        _followingScheme = _path.Bind(Shape.FillProperty, this.GetResourceObservable("ButtonForeground"));
    }

    /// <summary>
    /// With a shortcut "Play" and "Space" the tip reads "Play (Space)".
    /// </summary>
    private void ShowTip() => ToolTip.SetTip(this, _shortcut is null ? _name : _name + " (" + _shortcut + ")");

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // A glyph faints with its button exactly as a text caption's
        // foreground does.
        if (change.Property == IsEffectivelyEnabledProperty)
        {
            // A path's fill does not dim with IsEnabled on its own; this follows the effective
            // state, which takes disabled ancestors into account.
            _path.Opacity = IsEffectivelyEnabled ? 1 : 0.35;
        }
    }
}
