using DallaTia.Models;

namespace DallaTia.Rotation;

/// <summary>
/// Whose name goes up next once a singer's song has ended.
///
/// Pure rotation arithmetic over the performers themselves, kept here so the rule
/// can be tested without a player or a screen.
/// </summary>
public static class HostTurns
{
    /// <summary>
    /// <paramref name="performerId"/>'s follower in the list, wrapping back round past the list's own end;
    /// null when <paramref name="performerId"/> is not in the list.
    /// </summary>
    public static int? NextAfter(IReadOnlyList<Performer> performers, int performerId)
    {
        // FindIndex gives -1 when no performer has this id, and on an empty list, so the modulo
        // below never divides by zero.
        var i = performers.ToList().FindIndex(p => p.Id == performerId);
        // Wraps past the end: with ids [4, 7, 9], the singer after 9 is at (2 + 1) % 3 = 0, which
        // is id 4.
        return i < 0 ? null : performers[(i + 1) % performers.Count].Id;
    }

    /// <summary>The first few singers, in turn order from <paramref name="nextUpId"/> - or from the first singer, before any turn has been worked out - counting only those with a song at all, by their SingerName.</summary>
    public static List<string> UpNext(
        IReadOnlyList<Performer> performers, int? nextUpId, int count = 3)
    {
        // A null or unknown nextUpId gives -1, which Math.Max raises to 0, the first singer. An
        // empty list gives an empty range, so the modulo is never reached.
        int start = Math.Max(0, performers.ToList().FindIndex(p => p.Id == nextUpId));
        // Each performer is visited at most once, so fewer than count names come back when fewer
        // singers have songs.
        return Enumerable.Range(0, performers.Count)
            .Select(i => performers[(start + i) % performers.Count])
            .Where(p => p.Songs.Count > 0)
            .Select(p => p.SingerName)
            .Take(count)
            .ToList();
    }
}
