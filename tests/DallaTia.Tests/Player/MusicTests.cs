/*
 * Tests the filler music player and the sound effects player on WAV tones written into the rig's
 * scratch folder. Everything runs on the UI thread and waits through Until, because playback moves
 * on through the engine's timers rather than in step with the test. Sound is judged by the
 * engine's output levels and by the players' Current, Status and Remaining values. The song
 * hand-over is followed from both sides: the filler fades for the song and resumes after it.
 */
using Avalonia.Controls;
using Avalonia.LogicalTree;
using DallaTia.Music;
using DallaTia.Playback;
using DallaTia.Settings;
using DallaTia.Tests.Engine;
using static DallaTia.Tests.Player.PlayerRig;

namespace DallaTia.Tests.Player;

/// <summary>The filler music and the sound effects, beside the player panel, on tones made here.</summary>
[Collection(nameof(PlayerRig))]
public sealed class MusicTests
{
    [Fact]
    public async Task The_filler_plays_the_tracks_in_order_and_makes_way_for_a_song()
    {
        // Skipping silence is turned on so that the silence range saved below is left out of
        // playback.
        await using var rig = await StartAsync(settings => settings.MusicSkipsSilence = true);
        // A second of tone between two of silence, which the filler skips; then eight seconds of tone.
        var first = Tone.Wav(rig.File("first.wav"));
        var second = Tone.Wav(rig.File("second.wav"), before: 0, tone: 8, after: 0);
        var song = Song(Tone.Wav(rig.File("song.wav"), before: 0, after: 0));
        await rig.Library.AddAsync([first, second]);
        // Saves a silence range for the track listed first; with skipping on, its Remaining reads
        // under a second once it sounds, the tone alone.
        await rig.Library.SaveSilenceAsync((await rig.Library.GetTracksAsync())[0].Id, 1000, 2000);
        await Ui.Await(async () =>
        {
            rig.Music.TurnOn();
            Assert.True(await Until(() => rig.Music.Current?.FilePath == first && rig.Music.IsSounding));
            // A left level above zero shows sound reaching the output, not only a playing state.
            Assert.True(rig.Engine.ReadOutputLevels().Left > 0);
            Assert.InRange(rig.Music.Remaining!.Value.TotalSeconds, 0.8, 1);
            Assert.True(await Until(() => rig.Music.Current?.FilePath == second && rig.Music.IsSounding));

            // The song waits for the filler to fade, then the filler waits for the song.
            var playing = rig.Panel.PlayAsync(song);
            // The song's play call is still pending here: the filler is Ending and the engine
            // stays Stopped until the fade is done.
            Assert.True(await Until(() => rig.Music.Status == MusicStatus.Ending));
            Assert.Equal(PlaybackState.Stopped, rig.Engine.State);
            Assert.True(await playing);
            Assert.False(rig.Music.IsSounding);
            // The panel names the filler track that will resume after the song.
            Assert.Contains(rig.Panel.GetLogicalDescendants().OfType<TextBlock>(), line => line.Text == "After this song: second");

            // The same track carries on after the song, at its volume again.
            Assert.True(await Until(() => rig.Music.IsSounding));
            Assert.Equal((MusicStatus.On, second), (rig.Music.Status, rig.Music.Current!.FilePath));
            // Of the eight seconds, only one to three were played before the song, so the track
            // picks up near where it stopped rather than starting over.
            Assert.InRange(rig.Music.Remaining!.Value.TotalSeconds, 5, 7);
            Assert.True(rig.Engine.ReadOutputLevels().Left > 0);
        });
    }

    [Fact]
    public async Task Each_filler_track_opens_through_the_equalizer_and_skip_passes_a_track_that_cant_play()
    {
        // With the equalizer on and a preset's gains, every filler track is opened with those
        // gains applied.
        await using var rig = await StartAsync(settings =>
        {
            settings.EqualizerOn = true;
            settings.EqualizerGains = [.. WinampEqualizerPresets.All["EQU_PRESET_WINAMP_ROCK"]];
        });
        // Longer than the test waits, so only a skip moves on from it.
        var first = Tone.Wav(rig.File("first.wav"), before: 0, tone: 20, after: 0);
        var broken = rig.File("Bad File.mp3");
        // Text saved under an .mp3 name, which the engine cannot open.
        File.WriteAllText(broken, "not a sound");
        var third = Tone.Wav(rig.File("third.wav"), before: 0, tone: 8, after: 0);
        await rig.Library.AddAsync([first, broken, third]);
        await Ui.Await(async () =>
        {
            rig.Music.TurnOn();
            Assert.True(await Until(() => rig.Music.Current?.FilePath == first && rig.Music.IsSounding));
            // The equalizer's headroom is on the track from the start, so applying the settings again
            // changes nothing.
            var opened = rig.Engine.ReadOutputLevels().Left;
            // Saving applies the settings to the playing track again; a level within 0.02 of the
            // earlier reading shows the headroom was already in place.
            rig.Settings.Save();
            Assert.Equal(opened, rig.Engine.ReadOutputLevels().Left, 0.02);

            // Skipping lands on the broken file, which throws with its name, and the player then
            // moves on to the third track.
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(rig.Music.NextAsync);
            Assert.StartsWith("Bad File.mp3 can't be played", refused.Message);
            Assert.True(await Until(() => rig.Music.Current?.FilePath == third && rig.Music.IsSounding));
        });
    }

    [Fact]
    public async Task A_sound_effect_plays_its_part_and_stops_and_a_file_that_cant_play_is_refused()
    {
        await using var rig = await StartAsync();
        var broken = rig.File("broken.mp3");
        File.WriteAllText(broken, "not a sound");
        var tone = Tone.Wav(rig.File("horn.wav"));
        await Ui.Await(async () =>
        {
            // Each effect goes into the first empty slot, so Horn takes slot 0 and Broken takes
            // slot 1.
            foreach (var (name, path) in new[] { ("Horn", tone), ("Broken", broken) })
                rig.Effects.Set(rig.Effects.FirstEmpty!.Value, new SoundEffect(name, path));

            // Plays slot 0 from 1000 to 1400 ms, a 400 ms part, so Remaining reads 300 to 400 ms
            // just after it starts and Playing clears at the end.
            rig.Effects.Play(0, 1000, 1400);
            Assert.Equal(0, rig.Effects.Playing);
            Assert.True(rig.Engine.ReadOutputLevels().Left > 0);
            Assert.InRange(rig.Effects.Remaining!.Value.TotalMilliseconds, 300, 400);
            Assert.True(await Until(() => rig.Effects.Playing is null));
            Assert.Equal((0f, 0f), rig.Engine.ReadOutputLevels());

            // With no end given, Stop silences the output at once instead of waiting for the
            // effect to finish.
            rig.Effects.Play(0, 1000, null);
            rig.Effects.Stop();
            Assert.Equal((0f, 0f), rig.Engine.ReadOutputLevels());

            // The failed effect throws with the file name and leaves nothing marked as playing.
            var refused = Assert.Throws<InvalidOperationException>(() => rig.Effects.Play(1, null, null));
            Assert.StartsWith("broken.mp3 can't be played", refused.Message);
            Assert.Null(rig.Effects.Playing);
        });
    }
}
