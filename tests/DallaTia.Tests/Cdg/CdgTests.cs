/*
 * Drives the CD+G decoder with a hand-built three-packet stream that loads a palette, presets the
 * screen and draws one tile, then checks the ARGB frame, a scroll, packets that must change
 * nothing, replay by time including a seek back, and reading the stream out of a zip.
 */
using System.IO.Compression;
using DallaTia.Cdg;

namespace DallaTia.Tests.Cdg;

public class CdgTests
{
    /// <summary>One 24-byte graphics packet: command 9, the instruction, two parity bytes, then the 16 data bytes.</summary>
    internal static byte[] Packet(int instruction, params byte[] data)
    {
        var packet = new byte[CdgScreen.PacketSize];
        packet[0] = 0x09;
        packet[1] = (byte)instruction;
        // Parity bytes stay zero; more than 16 data bytes would not fit after offset 4 and CopyTo
        // would throw.
        data.CopyTo(packet, 4);
        return packet;
    }

    // Colour 0 is red, colour 1 is blue; a tile at row 1, column 1 draws its top-left pixel in colour 1.
    internal static byte[] Stream() =>
    [
        .. Packet(30, 0x3C, 0x00, 0x00, 0x0F),
        .. Packet(1, 0, 0),
        .. Packet(6, 0, 1, 1, 1, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20),
    ];

    private static uint[] Frame(CdgScreen screen)
    {
        // Render fills the buffer row by row, so pixel (x, y) sits at y * Width + x, as the
        // asserts below index it.
        var argb = new uint[CdgScreen.Width * CdgScreen.Height];
        screen.Render(argb);
        return argb;
    }

    [Fact]
    public void A_packet_stream_renders_its_colours_tile_and_border()
    {
        var track = new CdgTrack(Stream());
        Assert.True(track.ShowAt(TimeSpan.FromSeconds(1)));
        var frame = Frame(track.Screen);

        Assert.Equal(0xFFFF0000u, frame[0]); // the border, in colour 0
        // Tile row 1, column 1 starts at pixel (6, 12), so a tile is 6 pixels wide and 12 high.
        Assert.Equal(0xFF0000FFu, frame[(12 * CdgScreen.Width) + 6]); // the tile's lit pixel
        Assert.Equal(0xFFFF0000u, frame[(12 * CdgScreen.Width) + 7]); // its unlit neighbour, in colour A
    }

    [Fact]
    public void A_scroll_copy_moves_the_picture_one_tile_and_wraps()
    {
        var screen = new CdgScreen();
        foreach (var chunk in Stream().Chunk(CdgScreen.PacketSize))
            screen.Apply(chunk);
        screen.Apply(Packet(24, 0, 0x10, 0)); // one tile right, copied round

        // A one-tile shift moves the lit pixel from x 6 to x 12; a whole-tile move leaves no fine
        // horizontal offset.
        Assert.Equal(0, screen.PixelAt(6, 12));
        Assert.Equal(1, screen.PixelAt(12, 12));
        Assert.Equal(0, screen.HorizontalOffset);
    }

    [Fact]
    public void A_repeated_memory_preset_a_short_packet_and_an_unknown_instruction_draw_nothing()
    {
        var screen = new CdgScreen();
        screen.Apply(Packet(1, 5, 1));
        // Version is read after the first preset, so only the unknown instruction and the 10-byte
        // packet are checked for leaving it unchanged.
        var version = screen.Version;
        screen.Apply(Packet(63));
        screen.Apply(Packet(1, 5, 0)[..10]);
        Assert.Equal(version, screen.Version);
        Assert.Equal(0, screen.PixelAt(100, 100));
    }

    [Fact]
    public void ShowAt_replays_up_to_the_packet_the_time_reaches_and_back()
    {
        var track = new CdgTrack(Stream());
        // Time maps to whole packets: 2.5 packet-times apply two, 3.0 apply all three.
        track.ShowAt(TimeSpan.FromSeconds(2.5 / CdgTrack.PacketsPerSecond)); // two packets: colours and preset
        Assert.Equal(0, track.Screen.PixelAt(6, 12));

        track.ShowAt(TimeSpan.FromSeconds(3.0 / CdgTrack.PacketsPerSecond));
        Assert.Equal(1, track.Screen.PixelAt(6, 12));

        // Going back to zero restarts from a blank screen, so palette entry 0 is opaque black
        // rather than the loaded colour.
        Assert.True(track.ShowAt(TimeSpan.Zero)); // a seek back resets
        Assert.Equal(0xFF000000u, track.Screen.Palette[0]);
    }

    [Fact]
    public void FromZip_reads_the_cdg_entry_and_refuses_a_zip_without_one()
    {
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            archive.CreateEntry("Song.mp3").Open().Dispose();
            using var entry = archive.CreateEntry("Song.CDG").Open();
            entry.Write(Stream());
        }

        zip.Position = 0;
        // The upper-case .CDG entry is found past the mp3 and yields the stream's three packets; a
        // zip with no entries throws InvalidDataException.
        Assert.Equal(3, CdgTrack.FromZip(zip).PacketCount);

        using var empty = new MemoryStream();
        new ZipArchive(empty, ZipArchiveMode.Create, leaveOpen: true).Dispose();
        empty.Position = 0;
        Assert.Throws<InvalidDataException>(() => CdgTrack.FromZip(empty));
    }
}
