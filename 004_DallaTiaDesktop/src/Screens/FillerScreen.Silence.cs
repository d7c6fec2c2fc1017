namespace DallaTia.Desktop.Screens;

public sealed partial class FillerScreen
{
    public sealed partial class TrackRow
    {
        /// <summary>Silence was found at an end of the track, and is skipped.</summary>
        public bool HasSilence => Track.StartMs is not null || Track.EndMs is not null;
    }
}
