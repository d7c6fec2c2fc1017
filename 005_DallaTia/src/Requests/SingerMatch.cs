using DallaTia.Singers;

namespace DallaTia.Requests;

/// <summary>
/// Kind is New with no candidates when the typed name holds no letters or digits, and also when
/// nothing saved comes close.
/// </summary>
public record SingerMatch(
    SingerMatchKind Kind,
    IReadOnlyList<SingerService.SingerSummary> Candidates)
{
    // The likeliest singer behind what the guest typed: candidates arrive
    // already ordered so the best fit comes first.
    public SingerService.SingerSummary? Best =>
        Candidates.Count > 0 ? Candidates[0] : null;
}
