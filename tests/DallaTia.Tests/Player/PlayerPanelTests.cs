using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Media;
using DallaTia.Desktop;
using DallaTia.Desktop.Player;
using DallaTia.Playback;
using DallaTia.Settings;
using DallaTia.Tests.Engine;
using static DallaTia.Tests.Player.PlayerRig;

namespace DallaTia.Tests.Player;

/// <summary>The player panel playing tones made here through the BASS stand-in, worked as the host works
/// it: its shortcuts, buttons, sliders, seek bar and the foot pedal.</summary>
[Collection(nameof(PlayerRig))]
public sealed class PlayerPanelTests
{
    [Fact]
    public async Task A_song_plays_pauses_resumes_seeks_restarts_and_stops_with_its_fade()
    {
        await using var rig = await StartAsync(settings => settings.StopFadeSeconds = 1);
        var song = Song(Tone.Wav(rig.File("song.wav"), before: 0, tone: 6, after: 0));
        await Ui.Await(async () =>
        {
            var seek = rig.Find<SeekBar>();
            var left = rig.Find<TextBlock>("Time left");
            Assert.True(await rig.Panel.PlayAsync(song));
            Assert.Equal("-0:06", left.Text);
            Assert.True(await Until(() => left.Text == "-0:05"));
            Assert.InRange(seek.Value, 0.16, 0.34);

            rig.Panel.PressShortcut(Key.P, KeyModifiers.Alt);
            var held = rig.Engine.Progress!.Value.Position;
            await Task.Delay(300);
            Assert.Equal((PlaybackState.Paused, held), (rig.Engine.State, rig.Engine.Progress!.Value.Position));
            rig.Panel.PressShortcut(Key.P, KeyModifiers.Alt);
            Assert.Equal(PlaybackState.Playing, rig.Engine.State);

            // Dragged from left of the middle to the middle: half of six seconds.
            var window = (Window)TopLevel.GetTopLevel(seek)!;
            var middle = seek.TranslatePoint(new Point(seek.Bounds.Width / 2, seek.Bounds.Height / 2), window)!.Value;
            window.MouseDown(middle - new Point(50, 0), MouseButton.Left);
            window.MouseMove(middle);
            window.MouseUp(middle, MouseButton.Left);
            Assert.InRange(rig.Engine.Progress!.Value.Position.TotalSeconds, 3, 3.2);
            Assert.InRange(seek.Value, 0.5, 0.53);

            rig.Panel.PressShortcut(Key.E, KeyModifiers.Alt);
            Assert.True(await Until(() => rig.Engine.Progress?.Position < TimeSpan.FromSeconds(1)));
            Assert.Equal(PlaybackState.Playing, rig.Engine.State);

            // Stopped, the song fades out over the second the settings give it.
            rig.Panel.PressShortcut(Key.T, KeyModifiers.Alt);
            Assert.Equal((PlaybackState.Stopped, "-0:00", 0d), (rig.Engine.State, left.Text, seek.Value));
            Assert.True(rig.Engine.ReadOutputLevels().Left > 0);
            await Task.Delay(1400);
            Assert.Equal((0f, 0f), rig.Engine.ReadOutputLevels());
        });
    }

    [Fact]
    public async Task Key_tempo_and_mute_change_the_song_playing_and_the_meter_shows_its_level()
    {
        await using var rig = await StartAsync();
        var song = Song(Tone.Wav(rig.File("song.wav"), before: 0, tone: 6, after: 0));
        await Ui.Await(async () =>
        {
            var meter = rig.Find<LevelMeter>();
            Assert.False(Lit(meter));
            Assert.True(await rig.Panel.PlayAsync(song));
            Assert.True(await Until(() => Lit(meter)));

            rig.Find<Slider>("Key").Value = 3;
            Assert.Equal(3, rig.Engine.Current!.KeyChange);
            rig.Find<Slider>("Tempo").Value = 20;
            Assert.True(await Until(() => rig.Engine.Current!.TempoChange == 20));
            // What's left of six seconds, played 1.2 times as fast.
            Assert.Equal("-0:05", rig.Find<TextBlock>("Time left").Text);

            rig.Find<Slider>("Karaoke volume").Value = 60;
            var mute = rig.Find<IconButton>("Mute");
            Click(mute);
            Assert.Equal((0, 60), (rig.Engine.Volume, rig.Settings.Settings.KaraokeVolume));
            Assert.Equal((0f, 0f), rig.Engine.ReadOutputLevels());
            Click(mute);
            Assert.Equal(60, rig.Engine.Volume);
        });
    }

    [Fact]
    public async Task The_pedal_learns_a_switch_past_a_turning_knob_and_the_switch_then_stops_the_song()
    {
        await using var rig = await StartAsync();
        // Longer than the test waits, so only the pedal stops it.
        var song = Song(Tone.Wav(rig.File("song.wav"), before: 0, tone: 20, after: 0));
        await Ui.Await(async () =>
        {
            // A knob turning sends a stream of control changes, and goes on while the pedal learns.
            for (var value = 0; value < 3; value++) rig.Midi.Send(0xB0, 7, value);
            await Task.Delay(100);
            MidiControl? learned = null;
            rig.Pedal.Learn(control => learned = control);
            rig.Midi.Send(0xB0, 7, 3);
            rig.Midi.Send(0x91, 64, 127);
            Assert.True(await Until(() => learned is not null));
            Assert.Equal(new MidiControl(MidiControlKind.Note, 2, 64), learned);

            rig.Settings.Settings.PedalAssignments.Add(new PedalAssignment(PedalAction.Stop, learned!));
            Assert.True(await rig.Panel.PlayAsync(song));
            rig.Midi.Send(0x91, 64, 100);
            // The press comes through the dispatcher, and the stop may fade out first.
            Assert.True(await Until(() => rig.Engine.State == PlaybackState.Stopped));
        });
    }

    /// <summary>Whether the meter draws any of its bars lit.</summary>
    private static bool Lit(LevelMeter meter)
    {
        var drawing = new DrawingGroup();
        using (var context = drawing.Open())
            meter.Render(context);
        var green = Color.FromRgb(0x4C, 0xAF, 0x50);
        static IEnumerable<Drawing> All(Drawing drawing) => drawing is DrawingGroup group ? group.Children.SelectMany(All) : [drawing];
        return All(drawing).Any(part => part is GeometryDrawing { Brush: ISolidColorBrush brush } && brush.Color == green);
    }
}
