using DallaTia.Desktop.Engine;
using DallaTia.Settings;

namespace DallaTia.Music;

/// <summary>The twelve sounds on Quick Actions, kept in the settings by slot, played one at a time on the
/// engine's effects channel.</summary>
public sealed class SoundEffectsPlayer
{
    private const int Slots = 12;

    private readonly UserSettingsStore _settings;
    private readonly ISoundChannels _channels;
    private int _endMs;

    public SoundEffectsPlayer(UserSettingsStore settings, ISoundChannels channels)
    {
        _settings = settings;
        _channels = channels;
        channels.SoundFinished += channel =>
        {
            if (channel == channels.SoundEffects) Stop();
        };
    }

    /// <summary>A slot was set, or a sound started or stopped.</summary>
    public event EventHandler? Changed;

    /// <summary>The slot whose sound is playing.</summary>
    public int? Playing { get; private set; }

    // A cleared slot stays in the list as null, so the slots after it keep their places.
    private List<SoundEffect> Effects => _settings.Settings.SoundEffects;

    public SoundEffect? Get(int index) => index < Effects.Count ? Effects[index] : null;

    public int? FirstEmpty => Enumerable.Range(0, Slots).Where(index => Get(index) is null).Cast<int?>().FirstOrDefault();

    /// <summary>Puts a sound in a slot, or clears it with null; the caller saves the settings.</summary>
    public void Set(int index, SoundEffect? effect)
    {
        while (Effects.Count <= index) Effects.Add(null!);
        Effects[index] = effect!;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Plays a slot's sound from startMs to endMs, or the whole of it, in place of any other.</summary>
    /// <exception cref="InvalidOperationException">The sound can't be played.</exception>
    public void Play(int index, int? startMs, int? endMs)
    {
        Stop();
        if (Get(index) is not { } effect) return;
        var channel = _channels.SoundEffects
            ?? throw new InvalidOperationException("The sound system isn't running, so sounds can't be played.");
        var error = channel.Load(effect.FilePath) ?? channel.PlayRange(startMs ?? 0, _endMs = endMs ?? -1);
        if (error is not null)
        {
            channel.Stop();
            throw new InvalidOperationException($"{Path.GetFileName(effect.FilePath)} can't be played ({error}).");
        }
        Playing = index;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Stop()
    {
        if (Playing is null) return;
        _channels.SoundEffects?.Stop();
        Playing = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Time left on the sound playing.</summary>
    public TimeSpan? Remaining => Playing is not null && _channels.SoundEffects is { PositionMs: { } at } channel
        ? TimeSpan.FromMilliseconds(Math.Max(0, (_endMs > 0 ? _endMs : channel.DurationMs) - at))
        : null;

    /// <summary>A karaoke zip, which plays as a song with its lyrics rather than as a sound.</summary>
    public static bool IsKaraoke(SoundEffect effect) => MusicLibrary.IsZip(effect.FilePath);
}
