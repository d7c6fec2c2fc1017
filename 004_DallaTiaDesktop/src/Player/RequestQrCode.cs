using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using DallaTia.Requests;
using DallaTia.Settings;

namespace DallaTia.Desktop.Player;

/// <summary>
/// The requests site's QR code on the lyrics screen, in the corner the settings name, while a
/// requests session is open; kept above the ticker's band.
/// </summary>
public sealed class RequestQrCode : Control
{
    private readonly IRequestService _requests;
    private readonly UserSettingsStore _settings;
    private readonly LyricsPicture _picture;
    private Bitmap? _code;

    public RequestQrCode(IRequestService requests, UserSettingsStore settings, LyricsPicture picture)
    {
        _requests = requests;
        _settings = settings;
        _picture = picture;
        IsHitTestVisible = false;
        requests.SessionChanged += (_, _) => Dispatcher.UIThread.Post(async () => await LoadAsync());
        settings.Changed += (_, _) => Dispatcher.UIThread.Post(InvalidateVisual);
        picture.Changed += (_, _) => InvalidateVisual();
        AttachedToVisualTree += async (_, _) => await LoadAsync();
    }

    /// <summary>The height at the bottom the ticker takes.</summary>
    public double BottomBand
    {
        get;
        set { field = value; InvalidateVisual(); }
    }

    /// <summary>Whether the code shows now.</summary>
    public bool Showing
    {
        get
        {
            var settings = _settings.Settings;
            return _code is not null && settings.LyricsScreenShowsQrCode && !settings.RequestsHidden &&
                   !(settings.LyricsScreenQrCodeHiddenWhilePlaying && _picture.IsShowingSong);
        }
    }

    private async Task LoadAsync()
    {
        byte[]? png = null;
        try
        {
            png = _requests.Session is null ? null : await _requests.GetQrCodeAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // An unreachable site shows no code; the next session change tries again.
        }

        _code = png is null ? null : new Bitmap(new MemoryStream(png));
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        if (!Showing || _code is null) return;
        var area = new Rect(0, 0, Bounds.Width, Math.Max(0, Bounds.Height - BottomBand));
        var side = Math.Min(area.Width, area.Height) / 4;
        var margin = side / 10;
        var corner = _settings.Settings.LyricsScreenQrCodeCorner;
        var left = corner is QrCodeCorner.TopLeft or QrCodeCorner.BottomLeft;
        var top = corner is QrCodeCorner.TopLeft or QrCodeCorner.TopRight;
        var place = new Rect(left ? margin : area.Width - side - margin, top ? margin : area.Height - side - margin, side, side);
        // A white border keeps the code readable on a dark screen.
        context.FillRectangle(Brushes.White, place.Inflate(margin / 2));
        context.DrawImage(_code, new Rect(_code.Size), place);
    }
}
