using Microsoft.EntityFrameworkCore;

using DallaTia.Data;
using DallaTia.Models;

namespace DallaTia.Rotation;

public partial class RotationService
{
    /// <summary>Every name off the Queue, in order, each with its songs under it.</summary>
    public async Task<List<Performer>> ListQueueAsync()
    {
        // A fresh context per call comes from the factory and is disposed here.
        await using AppDbContext db = await contextFactory.CreateDbContextAsync();
        // AsNoTracking is fine because the list is only read; the filtered Include sorts each
        // performer's songs in the query itself, so callers get them by Position without sorting
        // again.
        return await db.Performers.AsNoTracking().Where(performer => !performer.IsQueue)
            .Include(performer => performer.Songs.OrderBy(song => song.Position))
            .OrderBy(performer => performer.Position).ToListAsync();
    }

    /// <summary>Every saved Singer not playing through, for picking from: the ones tonight's show is expecting first, then alphabetically.</summary>
    public async Task<List<SavedSinger>> GetSingersAsync()
    {
        await using var db = await contextFactory.CreateDbContextAsync();
        // OrderByDescending on a bool puts true first, so singers with any venue marked Tonight
        // lead; ThenBy(Name) orders within each group.
        return await db.Singers.AsNoTracking().Where(singer => !singer.PlaysThrough)
            .OrderByDescending(singer => singer.Venues.Any(venue => venue.Tonight))
            .ThenBy(singer => singer.Name)
            .Select(singer => new SavedSinger(singer.Id, singer.Name)).ToListAsync();
    }

    public partial record QueueSinger;

    /// <summary>A saved Singer, for the picker.</summary>
    public record SavedSinger(int Id, string Name);
}
