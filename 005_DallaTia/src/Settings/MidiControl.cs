/*
 * Describes a MIDI control by kind, channel and number, and displays any kind other than Note or
 * ProgramChange as CC.
 */
using System.Text.Json.Serialization;

namespace DallaTia.Settings;

// Hardware control mapped to a performer function.
public record MidiControl( [property: JsonConverter( typeof( UnknownMidiControlKindConverter ) )] MidiControlKind Kind, int Channel, int Number )
{
	public override string ToString() => Kind switch
	{
		MidiControlKind.Note => $"Note {Number}, channel {Channel}",
		MidiControlKind.ProgramChange => $"Program {Number}, channel {Channel}",
		_ => $"CC {Number}, channel {Channel}",
	};
}
