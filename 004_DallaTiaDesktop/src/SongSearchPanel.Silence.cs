namespace DallaTia.Desktop;

public sealed partial class SongSearchPanel
{
    public sealed partial class SongRow
    {
        /// <summary>The song's silence has been measured: where its music starts and ends.</summary>
        public bool HasSilence => Song.LeadingSilenceEndMs is not null && Song.TrailingSilenceStartMs is not null;
    }
}
