/*
 * Builds a borderless, non-resizable startup window centred on screen, 480 px wide with its height
 * fitted to its contents: a header with the logo and name, an indeterminate progress bar, and a
 * footer holding the current stage and the version. The constructor lays everything out once.
 * Afterwards only ShowStatus changes the window, replacing the text of the status block kept in a
 * field.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace DallaTia.Desktop;

/// <summary>The small window shown while the programme starts, with the name of the stage being run
/// beneath the programme's name and version.</summary>
public sealed class SplashWindow : Window
{
    /// <summary>
    /// Kept as a field so ShowStatus can replace its text after the layout is built.
    /// </summary>
    private readonly TextBlock _status;

    public SplashWindow()
    {
        _status = new TextBlock
        {
            Text = "Starting...",
            Foreground = Brushes.Gray,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        Title = "Starting DallaTia";
        WindowDecorations = WindowDecorations.None;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        CanResize = false;
        ShowInTaskbar = true;
        Width = 480;
        // The width stays fixed at 480 while the height follows the stacked content.
        SizeToContent = SizeToContent.Height;
        Background = Look.Window;
        BorderBrush = Look.Line;
        BorderThickness = new Thickness(1);

        var content = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = "DallaTia", FontSize = 36, FontWeight = FontWeight.Bold },
                new TextBlock { Text = "Brightfield Media Co.", Foreground = Brushes.Gray, Margin = new Thickness(3, 0, 0, 0) },
            },
        };

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                Icon64(),
                content,
            },
        };

        var version = new TextBlock
        {
            Text = "Version " + AboutWindow.Version,
            Foreground = Brushes.Gray,
            VerticalAlignment = VerticalAlignment.Bottom,
        };

        // The status sits in the star column and gets whatever width the version's Auto column
        // leaves, so long stage names are trimmed with an ellipsis rather than widening the
        // window.
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { _status },
        };
        // The status is left in column 0 by default; only the version needs placing in column 1.
        Grid.SetColumn(version, 1);
        footer.Children.Add(version);

        Content = new StackPanel
        {
            Margin = new Thickness(30, 26, 30, 22),
            Children =
            {
                header,
                new ProgressBar { IsIndeterminate = true, Height = 4, MinHeight = 4, Margin = new Thickness(3, 48, 0, 8) },
                footer,
            },
        };
    }

    /// <summary>Shows the name of the stage being run.</summary>
    public void ShowStatus(string status) => _status.Text = status;

    /// <summary>Builds the DallaTia logo at 64 px, shown at the left of the header.</summary>
    private static Control Icon64()
    {
        var image = new Image
        {
            Width = 64,
            Height = 64,
            Margin = new Thickness(0, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // If no embedded resource named AppIcon.png is found, the image keeps no source and its 64
        // px space stays blank.
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("AppIcon.png");
        if (stream != null) image.Source = new Bitmap(stream);
        return image;
    }
}
