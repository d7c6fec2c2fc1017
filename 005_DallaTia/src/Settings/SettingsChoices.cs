namespace DallaTia.Settings;

// The choices the settings hold. SettingsScreen casts its dropdowns' SelectedIndex to these, so
// each enum's order follows its menu.

public enum AppTheme { System, Light, Dark }

public enum TurnOrder { Rotation, Queue }

/// <summary>What double-clicking a singer on the Singers & Sets screen does.</summary>
public enum SingerDoubleClickAction { Rotation, Songs }

/// <summary>Which player plays karaoke.</summary>
public enum KaraokePlayer { BuiltIn, Winamp }

public enum LyricsScreenBetweenSongs { Black, Picture, Hidden }

public enum LyricsScreenDuringSongs { Lyrics, Picture }

/// <summary>Where the silence countdown and next song show.</summary>
public enum CountdownPlace { LyricsScreen, Preview, Both }

/// <summary>Where the Rotation screen's lyrics preview sits.</summary>
public enum LyricsPreviewPlace { UnderScreens, BesideSearch, Hidden }

public enum QrCodeCorner { TopRight, TopLeft, BottomRight, BottomLeft }

/// <summary>What a foot pedal does, in the order Settings lists them.</summary>
public enum PedalAction { PlayPause, Stop, Restart }

public enum MidiControlKind { ControlChange, Note, ProgramChange }
