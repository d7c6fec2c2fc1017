using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace DallaTia.Cdg;

/// <summary>
/// A .cdg track: its 24-byte packets at 300 a second, and a screen brought up to a given moment when asked
/// for one.
/// </summary>
public sealed class CdgTrack
{
    /// <summary>
    /// The packet rate a disc plays at: 75 sectors a second, with four packets in every sector — so packet _i_
    /// lands at _i / 300 s.
    /// </summary>
    public const int PacketsPerSecond = 300;

    private readonly byte[] _data;
    private int _applied;

    public CdgScreen Screen { get; } = new();

    public CdgTrack(byte[] data)
    {
        _data = data;
        // Trailing bytes short of a full 24-byte packet are never applied.
        PacketCount = data.Length / CdgScreen.PacketSize;
    }

    public int PacketCount { get; }
    public TimeSpan Duration => TimeSpan.FromSeconds(PacketCount / (double)PacketsPerSecond);

    /// <summary>
    /// Reads the first entry whose name ends in `.cdg` from a .zip; the stream is left open.
    /// </summary>
    public static CdgTrack FromZip(Stream zip)
    {
        using var archive = new ZipArchive(zip, ZipArchiveMode.Read, leaveOpen: true);
        var entry = archive.Entries.FirstOrDefault(e => e.FullName.EndsWith(".cdg", StringComparison.OrdinalIgnoreCase))
                 ?? throw new InvalidDataException("There's no .cdg file in the zip.");

        // The declared length is checked before the copy, so an entry too large for a single array
        // is refused before any reading.
        if (entry.Length > Array.MaxLength)
            throw new InvalidDataException("The .cdg file in the zip is too large.");

        using var source = entry.Open();
        using var bytes = new MemoryStream((int)Math.Min(entry.Length, entry.CompressedLength)); // A hint for the capacity, no more.
        var buffer = new byte[81920];
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            // The declared length is enforced while reading, so an entry that inflates past it
            // stops at once rather than filling memory.
            if (bytes.Length + read > entry.Length)
                throw new InvalidDataException("The .cdg file is longer than the zip declares.");

            bytes.Write(buffer, 0, read);
        }

        return new CdgTrack(bytes.ToArray());
    }

    /// <summary>
    /// Brings the screen to <paramref name="position"/>, replaying from the start when it lies before the
    /// packets already applied. True if the screen's version changed.
    /// </summary>
    public bool ShowAt(TimeSpan position)
    {
        // Positions are truncated to whole packets and clamped: negative times apply nothing, and
        // times past the end apply every packet.
        var target = (int)Math.Clamp(position.TotalSeconds * PacketsPerSecond, 0, PacketCount);
        var version = Screen.Version;
        // Packets only build on earlier state, so going back cannot undo them and the screen has
        // to be rebuilt from zero.
        if (target < _applied)
        {
            Screen.Reset(); // A seek back replays from the start.
            _applied = 0;
        }

        while (_applied < target)
        {
            Screen.Apply(_data.AsSpan(_applied * CdgScreen.PacketSize, CdgScreen.PacketSize)); // Only the `0x09` commands move it.
            _applied++;
        }

        // A Reset alone bumps the version, so a backward seek reports a change even when nothing
        // is replayed.
        return Screen.Version != version;
    }
}
