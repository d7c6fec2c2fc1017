namespace DallaTia.Desktop.Engine;

/// <summary>No MIDI at all: what a platform that brings no MIDI input of its own gets.</summary>
public sealed class NoMidiInput : IMidiInput
{
    public IReadOnlyList<string> DeviceNames => [];
    public event EventHandler<MidiMessage>? MessageReceived { add { } remove { } }
    public event EventHandler? DevicesChanged { add { } remove { } }
    public void Start() { }
}
