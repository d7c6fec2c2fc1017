// Stands in for CoreMidi from the macOS bindings. No MIDI device is reached: there is one source,
// a named pipe (FIFO) whose path DALLATIA_MIDI_PIPE gives, and the bytes written to it arrive at
// connected ports as packets, one packet per read. With the variable unset there is no source, as
// on a Mac with nothing plugged in.
using System.Runtime.InteropServices;

namespace CoreMidi;

public static class Midi
{
    public static nint SourceCount => MidiEndpoint.GetSource(0) is null ? 0 : 1;
}

public enum MidiError
{
    Ok = 0,
    NoConnection = -10833,
}

public class MidiException(MidiError errorCode) : Exception($"CoreMIDI error {errorCode}")
{
    public MidiError ErrorCode { get; } = errorCode;
}

public abstract class MidiObject : IDisposable
{
    public virtual void Dispose()
    {
    }
}

public class MidiClient : MidiObject
{
    // The name only labels the client in a Mac's MIDI setup, which isn't kept here.
    public MidiClient(string name)
    {
    }

    // The one source is there from the start or never, so the setup never changes.
#pragma warning disable CS0067
    public event EventHandler? SetupChanged;
    public event EventHandler<ObjectAddedOrRemovedEventArgs>? ObjectAdded;
    public event EventHandler<ObjectAddedOrRemovedEventArgs>? ObjectRemoved;
#pragma warning restore CS0067

    public MidiPort CreateInputPort(string name) => new();
}

public class ObjectAddedOrRemovedEventArgs : EventArgs;

public class MidiPort : MidiObject
{
    internal MidiPort()
    {
    }

    public event EventHandler<MidiPacketsEventArgs>? MessageReceived;

    public MidiError ConnectSource(MidiEndpoint endpoint) => endpoint.Listen(Deliver);

    public MidiError Disconnect(MidiEndpoint endpoint)
    {
        endpoint.Received -= Deliver;
        return MidiError.Ok;
    }

    public override void Dispose()
    {
        if (MidiEndpoint.GetSource(0) is { } source) Disconnect(source);
    }

    private void Deliver(MidiPacket[] packets) => MessageReceived?.Invoke(this, new(packets));
}

public class MidiEndpoint : MidiObject
{
    private static readonly MidiEndpoint? Pipe =
        Environment.GetEnvironmentVariable("DALLATIA_MIDI_PIPE") is { Length: > 0 } path ? new(path) : null;

    private readonly string _path;
    private readonly Lock _gate = new();
    private Thread? _reader;

    private MidiEndpoint(string path) => _path = path;

    public string Name => Path.GetFileName(_path);

    public string? DisplayName => Name;

    internal event Action<MidiPacket[]>? Received;

    public static MidiEndpoint? GetSource(nint sourceIndex) => sourceIndex == 0 ? Pipe : null;

    internal MidiError Listen(Action<MidiPacket[]> port)
    {
        if (!File.Exists(_path)) return MidiError.NoConnection;
        using var _ = _gate.EnterScope();
        Received += port;
        // One reader serves every port; it is started by the first connection.
        if (_reader is null)
        {
            _reader = new Thread(Read) { IsBackground = true, Name = "MIDI pipe " + Name };
            _reader.Start();
        }
        return MidiError.Ok;
    }

    private void Read()
    {
        // Pinned for the reader's life: packets point into it, and like CoreMIDI's their bytes
        // are good only until the next read.
        var buffer = new byte[256];
        var pinned = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try
        {
            while (true)
            {
                // Opening waits for a writer, and a read gives 0 once every writer has closed the
                // pipe; it is then opened again for the next one.
                using var pipe = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 0);
                int count;
                while ((count = pipe.Read(buffer)) > 0)
                {
                    Received?.Invoke([new MidiPacket((ushort)count, pinned.AddrOfPinnedObject())]);
                }
            }
        }
        catch (IOException)
        {
            // The pipe was taken away: its input ends, as an unplugged device's would.
        }
        finally
        {
            pinned.Free();
            using var _ = _gate.EnterScope();
            _reader = null;
        }
    }
}

public class MidiPacketsEventArgs : EventArgs
{
    internal MidiPacketsEventArgs(MidiPacket[] packets) => Packets = packets;

    public MidiPacket[] Packets { get; }
}

public class MidiPacket
{
    public readonly ushort Length;

    internal MidiPacket(ushort length, IntPtr bytes)
    {
        Length = length;
        BytePointer = bytes;
    }

    public IntPtr BytePointer { get; }

    // Received packets carry their bytes behind a pointer, never in an array.
    public byte[]? ByteArray => null;
}
