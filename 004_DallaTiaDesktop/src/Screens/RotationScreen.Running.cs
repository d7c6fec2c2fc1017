namespace DallaTia.Desktop.Screens;

public sealed partial class RotationScreen
{
    /// <summary>A run through the queue or a set list is going.</summary>
    private bool IsRunning => _runPerformerId is not null;

    public sealed partial class SongRow
    {
        /// <summary>Sung tonight and still on the list; the row is dimmed.</summary>
        public bool Played => Item.PlayedAt is not null;
    }
}
