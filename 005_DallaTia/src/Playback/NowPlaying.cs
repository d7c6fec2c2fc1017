/*
 * Current performance: display names, file path, optional ids and time range, and key and tempo
 * changes defaulting to zero.
 */
using DallaTia.Catalog;

namespace DallaTia.Playback;

public record NowPlaying(
    string SingerName,
    string SongName,
    string ArtistName,
    string DiscName,
    string FilePath,
    int? PerformerId = null,
    int? PerformerSongId = null,
    int? StartMs = null,
    int? EndMs = null,
    int KeyChange = 0,
    int TempoChange = 0,
    int? SingerId = null);
