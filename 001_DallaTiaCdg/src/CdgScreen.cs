using System;

namespace DallaTia.Cdg;

/// <summary>
/// A CD+G screen: a 300×216 grid of indices into a 16-color table, drawn in 6×12-pixel tiles inside a border
/// 6 pixels wide and 12 tall. `Version` grows with every change, so a caller can tell when to redraw.
/// </summary>
public sealed class CdgScreen
{
    public const int Width = 300, Height = 216, BorderWidth = 6, BorderHeight = 12, TileWidth = 6, TileHeight = 12, PacketSize = 24;

    private const byte GraphicsCommand = 0x09,
                       MemoryPreset = 1, BorderPreset = 2, TileBlockNormal = 6, ScrollPreset = 20, ScrollCopy = 24,
                       DefineTransparentColor = 28, LoadColorTableLow = 30, LoadColorTableHigh = 31, TileBlockXor = 38;

    private byte[] _pixels = new byte[Width * Height];
    private byte[] _scrolled = new byte[Width * Height]; // The scroll's double buffer, swapped in — not a fresh 64,800 on every one.

    private readonly uint[] _palette = new uint[16];

    public int BorderColor { get; private set; }
    public int HorizontalOffset { get; private set; }
    public int VerticalOffset { get; private set; }
    public int Version { get; private set; }

    public CdgScreen() => Reset();

    /// <summary>The current 16-color table as opaque ARGB.</summary>
    public ReadOnlySpan<uint> Palette => _palette;

    /// <summary>The palette index of the pixel at (x, y).</summary>
    public int PixelAt(int x, int y) => _pixels[(y * Width) + x];

    /// <summary>Clears the pixels, sets the table to opaque black and resets the border, transparency and offsets.</summary>
    public void Reset()
    {
        Array.Clear(_pixels);
        Array.Clear(_palette);
        Array.Fill(_palette, 0xFF000000u);
        BorderColor = 0;
        TransparentColor = -1;
        VerticalOffset = HorizontalOffset = 0;
        Version++;
    }

    private int _transparent = -1;

    /// <summary>The palette index defined as transparent, or -1.</summary>
    public int TransparentColor { get => _transparent; private set => _transparent = value; }

    /// <summary>Applies one 24-byte packet; anything but a graphics command, or an unknown instruction, is ignored.</summary>
    public void Apply(ReadOnlySpan<byte> packet)
    {
        // Only the low six bits of the command byte are read; a packet shorter than 24 bytes is
        // skipped rather than partly read.
        if (packet.Length < PacketSize || (packet[0] & 0x3F) != GraphicsCommand)
            return;

        // The 16 data bytes follow the command, the instruction and two parity bytes; the trailing
        // parity bytes go unread.
        var data = packet[4..20];
        switch (packet[1] & 0x3F)
        {
            case MemoryPreset:
                // The low nibble of the second byte counts the repeats, so repeats 1 to 15 leave
                // the screen and the version untouched.
                if ((data[1] & 0x0F) != 0) // Only the first of the repeated presets is drawn.
                    break;

                // The border region is overwritten too, so the border has to be set again
                // afterwards.
                Array.Fill(_pixels, (byte)(data[0] & 0x0F));
                break;

            case BorderPreset:
                FillBorder((byte)(data[0] & 0x0F));
                break;

            case TileBlockNormal:
                DrawTile(data, xor: false);
                break;

            case ScrollPreset:
                Scroll(data, fill: true);
                break;

            case ScrollCopy:
                Scroll(data, fill: false);
                break;

            case DefineTransparentColor:
                TransparentColor = data[0] & 0x0F;
                break;

            case LoadColorTableLow:
                LoadColors(data, first: 0);
                break;

            case LoadColorTableHigh:
                LoadColors(data, first: 8);
                break;

            case TileBlockXor:
                DrawTile(data, xor: true);
                break;

            default:
                // An unknown instruction returns before the version bump, so a caller sees no
                // change and does not redraw.
                return;
        }

        Version++;
    }

    /// <summary>Renders the whole frame as ARGB (<c>Width*Height</c> of them), border included.</summary>
    public void Render(Span<uint> argb)
    {
        if (argb.Length < Width * Height)
            throw new ArgumentException($"Needs room for {Width * Height} pixels.", nameof(argb));

        // The border always comes from the border color's palette entry, whatever the pixels under
        // the border hold.
        var border = _palette[BorderColor];
        for (var y = 0; y < Height; y++)
        {
            var row = argb.Slice(y * Width, Width);
            if (y < BorderHeight || y >= Height - BorderHeight)
            {
                row.Fill(border);
                continue;
            }

            row[..BorderWidth].Fill(border);
            row[^BorderWidth..].Fill(border);

            // The offset shifts the visible window into the off-screen border pixels; offsets stay
            // at most 5 and 11, so with the inner range the reads stay inside the 300×216 grid.
            var source = ((y + VerticalOffset) * Width);
            for (var x = BorderWidth; x < Width - BorderWidth; x++)
                row[x] = _palette[_pixels[source + x + HorizontalOffset]];
        }
    }

    private void FillBorder(byte color)
    {
        BorderColor = color;
        // Border pixels are written as well as the color kept, so a later scroll or offset that
        // reveals them shows the border color.
        for (var y = 0; y < Height; y++)
        {
            var row = _pixels.AsSpan(y * Width, Width);
            if (y < BorderHeight || y >= Height - BorderHeight)
                row.Fill(color);
            else
            {
                row[..BorderWidth].Fill(color);
                row[^BorderWidth..].Fill(color);
            }
        }
    }

    private void DrawTile(ReadOnlySpan<byte> data, bool xor)
    {
        byte colorA = (byte)(data[0] & 0x0F), colorB = (byte)(data[1] & 0x0F);
        // Row and column are tile indices: row 17 starts at pixel 204, and any row past 16 or
        // column past 49 falls outside the screen.
        int row = (data[2] & 0x1F) * TileHeight, column = (data[3] & 0x3F) * TileWidth;
        if (row + TileHeight > Height || column + TileWidth > Width) // A tile past the screen is dropped, not clamped.
            return;

        for (var i = 0; i < TileHeight; i++)
        {
            char bits = (char)(data[4 + i] & 0x3F);
            var target = ((row + i) * Width) + column;
            for (var j = 0; j < TileWidth; j++)
            {
                // The most significant of the six bits is the leftmost pixel: bits 0x20 is column
                // 0, 0x01 is column 5.
                var fill = (bits & (0x20 >> j)) != 0 ? colorB : colorA;
                ref byte pixel = ref _pixels[target + j];
                // The XOR is masked to four bits so the result always stays a valid palette index.
                pixel = xor ? (byte)((pixel ^ fill) & 0x0F) : fill;
            }
        }
    }

    /// <summary>
    /// Sets the fine offsets and scrolls by one tile in the commanded direction: the uncovered edge is filled
    /// with the color for a preset and wrapped around from the opposite edge for a copy.
    /// </summary>
    private void Scroll(ReadOnlySpan<byte> data, bool fill)
    {
        var color = (byte)(data[0] & 0x0F);
        int horizontal = data[1] & 0x3F, vertical = data[2] & 0x3F;
        // Bits 0–2 of the horizontal byte and bits 0–3 of the vertical byte are the fine offsets,
        // capped at one less than the border width and height.
        HorizontalOffset = Math.Min(horizontal & 7, BorderWidth - 1);
        VerticalOffset = Math.Min(vertical & 15, BorderHeight - 1);

        // Bits 4–5 give the direction: 1 moves the picture one tile right or down, 2 one tile left
        // or up, anything else not at all.
        int dx = (horizontal >> 4 & 3) switch { 1 => TileWidth, 2 => -TileWidth, _ => 0 },
            dy = (vertical >> 4 & 3) switch { 1 => TileHeight, 2 => -TileHeight, _ => 0 };
        // Only the offsets change here; with no whole-tile move the pixels stay and the version
        // still goes up.
        if (dx == 0 && dy == 0)
            return;

        for (var y = 0; y < Height; y++)
        {
            var sy = y - dy;
            // The blank test is made before wrapping, since only the uncovered edge takes the fill
            // color on a preset.
            bool vBlank = sy < 0 || sy >= Height;
            sy = (sy + Height) % Height;
            for (var x = 0; x < Width; x++) // The spec's copy wraps.
            {
                var sx = x - dx;
                var hBlank = vBlank || sx < 0 || sx >= Width;
                sx = (sx + Width) % Width;
                _scrolled[(y * Width) + x] = fill && hBlank ? color : _pixels[(sy * Width) + sx];
            }
        }

        (_pixels, _scrolled) = (_scrolled, _pixels);
    }

    private void LoadColors(ReadOnlySpan<byte> data, int first)
    {
        for (var i = 0; i < 8; i++)
        {
            int hi = data[i * 2] & 0x3F, lo = data[(i * 2) + 1] & 0x3F;
            int red = (hi >> 2) & 0x0F, green = ((hi & 0x03) << 2) | ((lo >> 4) & 0x03), blue = lo & 0x0F;
            // Each channel is four bits spread over the pair: red is hi bits 2–5, green hi bits
            // 0–1 then lo bits 4–5, blue lo bits 0–3; 15 × 17 = 255.
            _palette[first + i] = (uint)(0xFF000000u | (red * 17 << 16) | (green * 17 << 8) | (blue * 17)); // x17 scales 0–15 to 0–255.
        }
    }
}
