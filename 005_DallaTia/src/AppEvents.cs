using DallaTia.Playback;

namespace DallaTia;

/// <summary>
/// Events the library raises when its data changes or a consuming app should act, so a host
/// application's windows can reflect them. It takes no references to any app's views or UI
/// framework – the consuming app subscribes and marshals to its own thread.
/// </summary>
public class AppEvents {
   /// <summary>The performance order (singer rotation) changed.</summary>
   public event EventHandler? RotationChanged;

   /// <summary>Singers were added, edited or deleted.</summary>
   public event EventHandler? SingersChanged;

   /// <summary>Start playing this song.</summary>
   public event EventHandler<NowPlaying>? PlayRequested;

   /// <summary>Venues were added, edited or deleted.</summary>
   public event EventHandler? VenuesChanged;

   /// <summary>Music was added, edited or deleted, or the library was loaded.</summary>
   public event EventHandler? MusicChanged;

   /// <summary>The list of singers coming up next changed.</summary>
   public event EventHandler? UpNextChanged;
   /// <summary>
   /// Starts empty rather than null so SetUpNext can compare directly; an empty first call raises
   /// nothing.
   /// </summary>
   public IReadOnlyList<string> UpNext { get; private set; } = [];

   /// <summary>The shared "between songs" announcement changed.</summary>
   public event EventHandler? BetweenSongsMessageChanged;
   public string? BetweenSongsMessage { get; private set; }

   /// <summary>Bring the lyrics screen back into view.</summary>
   public event EventHandler? LyricsScreenRecalled;
   public void RecallLyricsScreen() => LyricsScreenRecalled?.Invoke(this, EventArgs.Empty);

   public void RaiseRotationChanged() => RotationChanged?.Invoke(this, EventArgs.Empty);
   public void RaiseSingersChanged() => SingersChanged?.Invoke(this, EventArgs.Empty);
   /// <summary>
   /// With no subscriber the request is dropped without error.
   /// </summary>
   public void RequestPlay(NowPlaying song) => PlayRequested?.Invoke(this, song);
   public void RaiseMusicChanged() => MusicChanged?.Invoke(this, EventArgs.Empty);
   public void RaiseVenuesChanged() => VenuesChanged?.Invoke(this, EventArgs.Empty);

   /// <summary>Replace the list of singers coming up next, and
   /// raise <see cref="UpNextChanged"/> (only when it actually changes).</summary>
   public void SetUpNext(IReadOnlyList<string> singers) {
      // Compares element by element in order, so a reordered list counts as a change, while an
      // equal new list raises nothing and keeps the old instance.
      if (singers.SequenceEqual(UpNext)) return;
      UpNext = singers;
      // Raised after the property is set so handlers read the new list.
      UpNextChanged?.Invoke(this, EventArgs.Empty);
   }

   /// <summary>Replace the shared "between songs" announcement (raised only when it changes).</summary>
   public void SetBetweenSongsMessage(string? message) {
      // Ordinal string equality: null and "" differ, so switching between them raises the event.
      if (message == BetweenSongsMessage) return;
      BetweenSongsMessage = message;
      BetweenSongsMessageChanged?.Invoke(this, EventArgs.Empty);
   }
}
