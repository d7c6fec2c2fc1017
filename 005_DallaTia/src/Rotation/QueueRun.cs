using DallaTia.Models;
using DallaTia.Settings;

namespace DallaTia.Rotation;

/// <summary>
/// Plays the performer's queue in order. Depending on the settings and on each song's own break, it
/// goes straight on to the next song, or waits for Play after each song. A song's break can be a
/// 'Pause' that waits for Play, or a counted-down wait, either silent or with filler music.
/// </summary>
public sealed class QueueRun
{
    private static readonly TimeSpan CountdownStep = TimeSpan.FromMilliseconds(250);

    private readonly UserSettingsStore _settings;
    private readonly Func<IReadOnlyList<PerformerSong>> _songs;
    private readonly Func<PerformerSong, Task<bool>> _play;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    /// <summary>Cancels a running break countdown.</summary>
    private CancellationTokenSource? _breakWait;

    /// <summary>What 'Play' starts when the queue is waiting for it.</summary>
    private Func<Task>? _resume;

    /// <summary>The song waiting for a counted-down break to run out.</summary>
    private PerformerSong? _afterBreak;

    /// <summary>Songs that come before the one the queue was started with; they are skipped when
    /// looking for the next song while any other song is still waiting.</summary>
    private HashSet<int> _passedOver = new();

    /// <param name="settings">The user settings that hold the queue's options.</param>
    /// <param name="songs">The performer's songs in queue order.</param>
    /// <param name="play">Plays a song; returns false when the song can't be played.</param>
    /// <param name="delay">The wait used by the break countdown - injected so the queue's timing can be tested without sitting through real seconds.</param>
    public QueueRun(UserSettingsStore settings, Func<IReadOnlyList<PerformerSong>> songs, Func<PerformerSong, Task<bool>> play,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _settings = settings;
        _songs = songs;
        _play = play;
        // Real time is the default wait.
        _delay = delay ?? Task.Delay;
        _passedOver = new();
        Status = "";
    }

    /// <summary>Raised whenever the status or the screen message changes.</summary>
    public event Action? Changed;

    public bool IsRunning { get; private set; }

    /// <summary>The queue has paused until Play is pressed.</summary>
    public bool IsWaitingForPlay { get; private set; }

    /// <summary>Filler music is wanted during the current break.</summary>
    public bool FillerWanted { get; private set; }

    /// <summary>The song currently up.</summary>
    public int? StartedSongId { get; private set; }

    /// <summary>What the performer's screen should say about the queue.</summary>
    public string Status { get; private set; }

    /// <summary>What the audience's screen should say, or null when there is nothing to show.</summary>
    public string? ScreenMessage { get; private set; }

    private bool SkipsBreaks => _settings.Settings.QueuePausesAfterEachSong;

    public Task StartAsync(PerformerSong song)
    {
        IsRunning = true;
        // Record the songs queued before the starting one, so that Next reaches them only after
        // every later song.
        _passedOver = _songs().TakeWhile(each => each.Id != song.Id).Select(each => each.Id).ToHashSet();
        return PlayItemAsync(song);
    }

    /// <summary>Whether pressing Play would end the current wait.</summary>
    public bool PlayEndsBreak => IsWaitingForPlay || _afterBreak is not null;

    /// <summary>Play was pressed on the performer's screen.</summary>
    public async Task PlayPressedAsync()
    {
        // During a counted-down break, Play skips the rest of the countdown and starts the waiting
        // song at once.
        if (_afterBreak is { } playing)
        {
            CancelBreak();
            Show("", null);
            await StartSongAsync(playing);
            return;
        }

        if (!IsWaitingForPlay)
            return;

        // Take the resume action before it is cleared. With nothing stored, Play moves on to the
        // next song.
        var resume = _resume ?? PlayNextAsync;
        CancelBreak();
        IsWaitingForPlay = false;
        _resume = null;
        Show("", null);
        await resume();
    }

    /// <summary>The song that is up has finished playing.</summary>
    public async Task SongFinishedAsync()
    {
        if (!IsRunning)
            return;

        // The queue pauses only when another song is waiting. At the last song it goes on to end
        // the queue.
        if (_settings.Settings.QueuePausesAfterEachSong && Next is { } coming)
        {
            IsWaitingForPlay = true;
            _resume = PlayNextAsync;
            Show("Paused: press Play for the next song in the queue", $"Next: {Describe(coming)}");
            return;
        }

        await PlayNextAsync();
    }

    /// <summary>Stop was pressed.</summary>
    public void Stop()
    {
        if (IsRunning)
            End("");
    }

    private async Task PlayNextAsync()
    {
        if (Next is { } song)
        {
            await PlayItemAsync(song);
            return;
        }

        End("That's the end of the queue");
    }

    private async Task PlayItemAsync(PerformerSong song)
    {
        // Starting any song clears the previous wait or countdown, so only one break is ever live.
        CancelBreak();
        IsWaitingForPlay = false;
        _resume = null;
        StartedSongId = song.Id;
        Show("", null);

        if (SkipsBreaks || song.BreakBefore == Break.None)
        {
            await StartSongAsync(song);
            return;
        }

        await TakeBreakAsync(song);
    }

    private async Task StartSongAsync(PerformerSong song)
    {
        // A song that can't be played ends the whole queue rather than skipping to the next.
        if (!await _play(song))
            End("The queue has stopped, as that song can't be played");
    }

    private async Task TakeBreakAsync(PerformerSong song)
    {
        // Filler music is never wanted while HideMusic is set, so the break becomes silence or a
        // plain pause.
        var filler = song.BreakBefore == Break.Filler && !_settings.Settings.HideMusic;

        // A Filler break with no length acts like a Pause: it waits for Play rather than counting
        // down.
        if (song.BreakBefore == Break.Pause || song.BreakBefore == Break.Filler && song.BreakBeforeMs is null)
        {
            IsWaitingForPlay = true;
            _resume = () => StartSongAsync(song);
            FillerWanted = filler;
            if (filler)
                Show("Filler music: press Play to carry on with the queue", $"Next: {Describe(song)}");
            else
                Show("Paused: press Play to carry on with the queue", $"Paused\nNext: {Describe(song)}");
            return;
        }

        FillerWanted = filler;
        _afterBreak = song;
        var wait = _breakWait = new CancellationTokenSource();
        try
        {
            var remaining = TimeSpan.FromMilliseconds(song.BreakBeforeMs.GetValueOrDefault());
            while (remaining > TimeSpan.Zero)
            {
                // Rounding up means the display never shows 0:00 while time is left. For example,
                // 1.1 s left shows "0:02".
                var seconds = Format(TimeSpan.FromSeconds(Math.Ceiling(remaining.TotalSeconds)));
                Show(filler ? $"Filler music: {seconds} to go" : $"Silence: {seconds} to go", $"Next song in {seconds}\n{Describe(song)}");
                // The last step waits only what is left. For example, 1100 ms waits 250 four times
                // and then 100.
                await _delay(remaining < CountdownStep ? remaining : CountdownStep, wait.Token);
                // Once this goes to zero or below, the loop ends and the song starts.
                remaining -= CountdownStep;
            }
        }
        catch (OperationCanceledException)
        {
            // Play cancelled the break rather than the queue - what happens next is up to it.
            return;
        }
        finally
        {
            // Only clear the field if it still holds this countdown's source. Play or a new song
            // may already have cancelled it and started a break of its own, which must keep its
            // source.
            if (ReferenceEquals(_breakWait, wait))
                _breakWait = null;
            wait.Dispose();
        }

        _afterBreak = null;
        FillerWanted = false;
        Show("", null);
        // The countdown awaited, so Stop or another song may have taken over meanwhile. Start this
        // song only if the queue still runs with it up.
        if (IsRunning && StartedSongId == song.Id)
            await StartSongAsync(song);
    }

    private void CancelBreak()
    {
        _afterBreak = null;
        _breakWait?.Cancel();
        _breakWait = null;
        FillerWanted = false;
    }

    private void End(string status)
    {
        IsRunning = false;
        IsWaitingForPlay = false;
        StartedSongId = null;
        _resume = null;
        _passedOver = new();
        // Cancelling here makes a running countdown return through its cancellation handler
        // without starting its song.
        CancelBreak();
        Show(status, null);
    }

    private void Show(string status, string? screenMessage)
    {
        Status = status;
        ScreenMessage = screenMessage;
        // Listeners are called on every change, including when a value is reset to empty.
        Changed?.Invoke();
    }

    /// <summary>The song that should play after 'StartedSongId', preferring one not in
    /// <see cref="_passedOver"/>.</summary>
    private PerformerSong? Next => Waiting.Find(song => !_passedOver.Contains(song.Id)) ?? Waiting.FirstOrDefault();

    /// <summary>
    /// Every song except the one up. With no song up, this is the whole queue.
    /// </summary>
    private List<PerformerSong> Waiting => [.. _songs().Where(song => song.Id != StartedSongId)];

    private static string Describe(PerformerSong song)
        => (song.SingerName is { Length: > 0 } singer ? $"{singer}: " : "")
           + (song.ArtistName.Length > 0 ? $"{song.SongName} - {song.ArtistName}" : song.SongName);

    /// <summary>
    /// 3725 s shows "1:02:05"; 90 s shows "1:30".
    /// </summary>
    private static string Format(TimeSpan time)
        => time.TotalHours >= 1 ? $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}" : $"{(int)time.TotalMinutes}:{time.Seconds:00}";
}
