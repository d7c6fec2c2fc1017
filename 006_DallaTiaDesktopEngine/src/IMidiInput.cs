namespace DallaTia.Desktop.Engine;

/// <summary>Every MIDI source the machine can see - a foot pedal among them - merged into one stream of
/// channel messages.</summary>
public interface IMidiInput
{
    /// <summary>The sources' names, for Settings to show.</summary>
    IReadOnlyList<string> DeviceNames { get; }
    /// <summary>A channel message from any source, raised on whichever thread the platform reads on.</summary>
    event EventHandler<MidiMessage>? MessageReceived;
    event EventHandler? DevicesChanged;
    /// <summary>Opens the sources; messages come only after this.</summary>
    void Start();
}

/// <summary>One channel message: its status byte and data bytes, Data2 0 for a message with one.</summary>
public readonly record struct MidiMessage(int Status, int Data1, int Data2);
