using AVFoundation;
using AppKit;
using CoreAnimation;
using CoreMedia;
using DallaTia.Desktop.Engine;
using DallaTia.Playback;
using DallaTia.Settings;

namespace DallaTia.Desktop.Engine;

/// <summary>
/// A BASS song and a Mac picture.
/// </summary>
public sealed class MacEngine(UserSettingsStore settings, SongLevels levels)
    : BassEngine(settings, levels, new MacVideoPicture());
