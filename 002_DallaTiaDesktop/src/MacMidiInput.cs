/*
 * Connects every CoreMIDI source to one input port and turns the raw packets into channel messages
 * through MessageReceived. Start builds the client and port once, and any setup change then calls
 * Refresh. Refresh reconnects and raises DevicesChanged only when the list of source names has
 * changed. _gate guards the client, port, connected sources and DeviceNames. Packet callbacks
 * parse without taking it.
 */
using System.Runtime.InteropServices;
using CoreMidi;
using DallaTia.Desktop.Engine;
using Microsoft.Extensions.Logging;

namespace DallaTia.Desktop;

/// <summary>
/// Reads every MIDI source the Mac can see - a foot pedal among them - merged
/// into one stream of messages. The list is reread whenever the Mac's MIDI
/// setup changes.
/// </summary>
public sealed class MacMidiInput : IMidiInput, IDisposable
{
    private ILogger<MacMidiInput> _logger;
    /// <summary>
    /// Held by Start, Refresh, ConnectSources' callers and Dispose, so a reconnect never runs
    /// alongside another one or alongside disposal.
    /// </summary>
    private readonly System.Threading.Lock _gate = new();
    private readonly List<MidiEndpoint> _sources = [];
    private MidiClient? _client;
    private MidiPort? _port;

    public MacMidiInput(ILogger<MacMidiInput> logger)
    {
        _logger = logger;
        DeviceNames = [];
    }

    /// <inheritdoc />
    public IReadOnlyList<string> DeviceNames { get; private set; }

    /// <inheritdoc />
    public event EventHandler<MidiMessage>? MessageReceived;

    /// <inheritdoc />
    public event EventHandler? DevicesChanged;

    /// <inheritdoc />
    public void Start()
    {
        using var _ = _gate.EnterScope();
        // A second Start does nothing while a client exists.
        if (_client is not null) return;

        try
        {
            _client = new MidiClient("DallaTia");
            _client.SetupChanged += (_, _) => Refresh();
            _client.ObjectAdded += (_, _) => Refresh();
            _client.ObjectRemoved += (_, _) => Refresh();

            _port = _client.CreateInputPort("DallaTia foot pedal");
            _port.MessageReceived += OnPackets;

            ConnectSources();
        }
        catch (Exception e)
        {
            // Failure is only logged, and Start doesn't throw.
            _logger.LogWarning(e, "Couldn't start CoreMIDI");
        }
    }

    private void Refresh()
    {
        using (var _ = _gate.EnterScope())
        {
            if (_port is null) return;
            var known = ReadSources();
            // Names are compared in order, so a reordered list also counts as a change.
            if (known.Select(source => source.Name).SequenceEqual(DeviceNames)) return;
            ConnectSources();
        }

        // Raised after the lock is released, so handlers don't run while it is held.
        DevicesChanged?.Invoke(this, EventArgs.Empty);
    }

    private static List<(MidiEndpoint Source, string Name)> ReadSources()
    {
        var found = new List<(MidiEndpoint, string)>();
        nint count = Midi.SourceCount;
        for (nint index = 0; index < count; index++)
        {
            var source = MidiEndpoint.GetSource(index);
            if (source is null) continue;

            string? name = null;
            try { name = source.DisplayName ?? source.Name; }
            catch (MidiException) { }
            // DisplayName can throw. A source with no usable name gets a number counting from one,
            // so index 0 becomes "MIDI input 1".
            found.Add((source, string.IsNullOrEmpty(name) ? $"MIDI input {index + 1}" : name));
        }

        return found;
    }

    /// <summary>
    /// Callers hold _gate and have a port. Every earlier source is disconnected before the current
    /// list is read and connected again.
    /// </summary>
    private void ConnectSources()
    {
        foreach (var source in _sources)
        {
            _port!.Disconnect(source);
        }
        _sources.Clear();

        var found = ReadSources();
        foreach (var (source, name) in found)
        {
            var result = _port!.ConnectSource(source);
            if (result is not MidiError.Ok)
            {
                _logger.LogWarning("Couldn't open MIDI input {Name}: error {Result}", name, result);
                continue;
            }
            _sources.Add(source);
        }

        // Every source found is listed, including any that failed to connect, because Refresh
        // compares against this same full list.
        DeviceNames = [.. found.Select(source => source.Name)];
    }

    private void OnPackets(object? sender, MidiPacketsEventArgs e)
    {
        foreach (var packet in e.Packets)
        {
            if (packet.Length == 0) continue;

            byte[]? copy;
            // Copies the bytes out of the native buffer into a managed array. When there is no
            // pointer, the packet's own array is used.
            if (packet.BytePointer != IntPtr.Zero)
            {
                copy = new byte[(int)packet.Length];
                Marshal.Copy(packet.BytePointer, copy, 0, copy.Length);
            }
            else
            {
                copy = packet.ByteArray;
            }
            if (copy is { Length: > 0 }) Split(copy);
        }
    }

    /// <summary>
    /// Pulls the channel messages out of one stretch of bytes, skipping real-time
    /// and system messages. The status byte carries over between messages, so a
    /// sender using running status loses none.
    /// </summary>
    private void Split(byte[] bytes)
    {
        // Status starts empty for each packet, so running status only lasts within one packet.
        int status = 0;
        int position = 0;
        while (position < bytes.Length)
        {
            byte b = bytes[position];
            // Real-time bytes can fall between a message's bytes, so they are skipped without
            // clearing status.
            if (b >= 0xF8) { position++; continue; }
            // SysEx is skipped up to and past its 0xF7 end byte, and status is cleared.
            if (b == 0xF0)
            {
                status = 0;
                position++;
                while (position < bytes.Length && bytes[position] != 0xF7) position++;
                position++;
                continue;
            }
            if (b >= 0xF0) { status = 0; position++; continue; }
            if (b >= 0x80) { status = b; position++; continue; }
            // Data bytes that arrive with no status byte before them are dropped.
            if (status == 0) { position++; continue; }

            // Program change and channel pressure carry one data byte, and every other channel
            // message carries two. So 90 3C 64 3E 64 gives two note-ons, (0x90, 60, 100) then
            // (0x90, 62, 100), through running status.
            int dataBytes = (status & 0xF0) is 0xC0 or 0xD0 ? 1 : 2;
            // A message cut short at the end of the packet is dropped.
            if (position + dataBytes > bytes.Length) return;

            int data1 = bytes[position];
            int data2 = dataBytes == 2 ? bytes[position + 1] : 0;
            position += dataBytes;

            // A second byte of 128 or more is really a status byte. Stepping back one lets the
            // loop read it as status.
            if (data2 >= 128) { position--; continue; }
            MessageReceived?.Invoke(this, new MidiMessage(status, data1, data2));
        }
    }

    public void Dispose()
    {
        using var _ = _gate.EnterScope();
        _port?.Dispose();
        _port = null;
        _client?.Dispose();
        _client = null;
        _sources.Clear();
    }
}
