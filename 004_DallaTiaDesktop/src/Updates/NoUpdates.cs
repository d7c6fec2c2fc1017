using System.Threading.Tasks;
using Avalonia.Controls;

namespace DallaTia.Desktop.Updates;

/// <summary>For the build that cannot update itself: every check fails and nothing is offered, so the
/// weekly check does nothing at all. A stand-in object rather than a null, so every caller can ask
/// without checking for one first.</summary>
public sealed class NoUpdates : IAppUpdates
{
    public bool CanCheck => false;
    public Task<UpdateFound> CheckQuietlyAsync()
        => Task.FromResult(new UpdateFound(UpdateStatus.Failed));
    /// <summary>
    /// Never shown, since no check ever reports an update.
    /// </summary>
    public string OfferText(UpdateFound found) => "";
    public Task GetAsync(Control owner, UpdateFound found) => Task.CompletedTask;
    public Task CheckNowAsync(Control owner) => Task.CompletedTask;
}
