using Avalonia.Controls;

namespace DallaTia.Desktop.Updates;

/// <summary>Finding and getting a newer version of the program, where the build can.</summary>
public interface IAppUpdates
{
    bool CanCheck { get; }
    /// <summary>Checks without showing anything; a failure is reported as Failed, not thrown.</summary>
    Task<UpdateFound> CheckQuietlyAsync();
    /// <summary>The question that offers an update that was found.</summary>
    string OfferText(UpdateFound found);
    Task GetAsync(Control owner, UpdateFound found);
    /// <summary>Checks at the host's asking, and says what it found.</summary>
    Task CheckNowAsync(Control owner);
}

public enum UpdateStatus { Failed, UpToDate, Available }
