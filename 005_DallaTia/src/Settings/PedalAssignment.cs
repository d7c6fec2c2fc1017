using System.Text.Json;
using System.Text.Json.Serialization;

namespace DallaTia.Settings;

/// <summary>
/// One pedal: what it does, and the control on the pedal board that does it - a key, a
/// mouse button, or a MIDI control.
/// </summary>
public record PedalAssignment(
    [property: JsonConverter(typeof(UnknownPedalActionConverter))] PedalAction Action,
    MidiControl Control)
{
    /// <summary>
    /// An assignment DallaTia is going to act on.
    /// </summary>
    /// <remarks>
    /// Only actions and control kinds this version knows count; anything a later
    /// release wrote is not understood.
    /// </remarks>
    public bool IsUnderstood =>
        Enum.IsDefined(Action) && Enum.IsDefined(Control.Kind);
}

/// <summary>
/// Reads a pedal action this version doesn't know as an undefined value instead of
/// failing the whole file.
/// </summary>
public sealed class UnknownPedalActionConverter() : LenientEnumConverter<PedalAction>((PedalAction)(-1));

/// <summary>
/// Reads a control kind this version doesn't know as an undefined value instead of
/// failing the whole file.
/// </summary>
public sealed class UnknownMidiControlKindConverter() : LenientEnumConverter<MidiControlKind>((MidiControlKind)(-1));
