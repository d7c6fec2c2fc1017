/*
 * Feeds raw MIDI bytes to MacMidiInput through a FIFO named in DALLATIA_MIDI_PIPE and checks how
 * they are split into messages. The variable is cleared and the FIFO deleted afterwards, even when
 * the test fails.
 */
using System.Diagnostics;
using DallaTia.Desktop;
using DallaTia.Desktop.Engine;
using Microsoft.Extensions.Logging.Abstractions;

namespace DallaTia.Tests.Program;

public class MacMidiInputTests
{
    [Fact]
    public async Task Bytes_from_the_pedal_become_messages_and_a_status_byte_in_place_of_a_data_byte_starts_the_next()
    {
        // The CoreMIDI stand-in's one source is a named pipe.
        var pipe = Path.Combine(Path.GetTempPath(), $"dallatia-midi-{Guid.NewGuid():N}");
        Process.Start("mkfifo", pipe).WaitForExit();
        Environment.SetEnvironmentVariable("DALLATIA_MIDI_PIPE", pipe);
        try
        {
            using var input = new MacMidiInput(NullLogger<MacMidiInput>.Instance);
            var got = new List<MidiMessage>();
            input.MessageReceived += (_, message) => { lock (got) got.Add(message); };
            input.Start();
            Assert.Single(input.DeviceNames);

            // A note cut short by a control change, then a program change under running status.
            await File.WriteAllBytesAsync(pipe, [0x90, 0x40, 0xB0, 0x07, 0x7F, 0xC0, 0x05, 0x06]);
            // Polls for up to ten seconds, taking the same lock as the handler because it may run
            // on another thread.
            for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < 10; await Task.Delay(20))
                lock (got) if (got.Count >= 3) break;

            lock (got)
                Assert.Equal([new MidiMessage(0xB0, 7, 127), new MidiMessage(0xC0, 5, 0), new MidiMessage(0xC0, 6, 0)], got);
        }
        finally
        {
            Environment.SetEnvironmentVariable("DALLATIA_MIDI_PIPE", null);
            File.Delete(pipe);
        }
    }
}
