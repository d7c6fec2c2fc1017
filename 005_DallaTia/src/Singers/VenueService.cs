using DallaTia.Data;
using DallaTia.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace DallaTia.Singers
{
	/// <summary>
	/// Queue-side operations on the venue system: switching tonight's venue, and the venue members of a singer.
	/// </summary>
	public class VenueService
	{
		/// <summary>
		/// One row of the venue list.
		/// </summary>
		public record VenueSummary( int Id, string Name, bool Tonight, int SingerCount )
		{
			public override string ToString() => Name;
		}
		
		private IDbContextFactory<AppDbContext> _dbFactory;
		
		public VenueService( IDbContextFactory<AppDbContext> dbFactory ) => _dbFactory = dbFactory;
		
		public async Task<List<VenueSummary>> GetVenuesAsync()
		{
			await using var db = await _dbFactory.CreateDbContextAsync();
			
			return await db.Venues.AsNoTracking()
				.OrderBy( v => v.Name )
				.Select( v => new VenueSummary( v.Id, v.Name, v.Tonight, v.Singers.Count ) )
				.ToListAsync();
		}
		
		public async Task<int> AddAsync( string name )
		{
			name = name.Trim();
			await using var db = await _dbFactory.CreateDbContextAsync();
			
			// Returns the existing id when the name is already taken.
			var existing = await db.Venues.Where( v => v.Name == name ).Select( v => (int?)v.Id ).FirstOrDefaultAsync();
			if ( existing is int id )
				return id;
			
			var venue = new Venue { Name = name, CreatedAt = DateTime.Now };
			db.Venues.Add( venue );
			await db.SaveChangesAsync();
			
			return venue.Id;
		}
		
		/// <returns>False when another venue already carries the name.</returns>
		public async Task<bool> RenameAsync( int venueId, string newName )
		{
			newName = newName.Trim();
			await using var db = await _dbFactory.CreateDbContextAsync();
			
			// Excluding the venue's own id lets a rename to its current name succeed.
			if ( await db.Venues.AnyAsync( v => v.Name == newName && v.Id != venueId ) )
				return false;
			
			// Updates straight in the database; a missing venueId still returns true.
			await db.Venues.Where( v => v.Id == venueId )
				.ExecuteUpdateAsync( v => v.SetProperty( x => x.Name, newName ) );
			
			return true;
		}
		
		/// <summary>
		/// Deletes a venue.
		/// </summary>
		public async Task DeleteAsync( int venueId )
		{
			await using var db = await _dbFactory.CreateDbContextAsync();
			await db.Venues.Where( v => v.Id == venueId ).ExecuteDeleteAsync();
		}
		
		/// <summary>
		/// Switches tonight's venue atomically — only one venue can be the current one.
		/// </summary>
		public async Task SetTonightAsync( int? venueId )
		{
			await using var db = await _dbFactory.CreateDbContextAsync();
			await using var transaction = await db.Database.BeginTransactionAsync();
			
			// Clears every other venue first; with venueId null this clears all, leaving no venue
			// for tonight. Both updates share the transaction so no reader sees two or zero
			// between them.
			await db.Venues.Where( v => v.Tonight && v.Id != venueId )
				.ExecuteUpdateAsync( v => v.SetProperty( x => x.Tonight, false ) );
			
			if ( venueId is int id )
			{
				await db.Venues.Where( v => v.Id == id )
					.ExecuteUpdateAsync( v => v.SetProperty( x => x.Tonight, true ) );
			}
			
			await transaction.CommitAsync();
		}
		
		// Singer side of the venue relationship.
		public async Task<List<int>> GetSingerVenueIdsAsync( int singerId )
		{
			await using var db = await _dbFactory.CreateDbContextAsync();
			return await db.Singers.Where( s => s.Id == singerId ).SelectMany( s => s.Venues ).Select( v => v.Id ).ToListAsync();
		}
		
		/// <summary>
		/// Replaces a singer's assigned venues with the given set.
		/// </summary>
		public async Task SetSingerVenuesAsync( int singerId, IReadOnlyCollection<int> venueIds )
		{
			await using var db = await _dbFactory.CreateDbContextAsync();
			var singer = await db.Singers.Include( s => s.Venues ).FirstOrDefaultAsync( s => s.Id == singerId );
			if ( singer is null )
				return;
			
			// Links the venue ids no longer wanted are dropped first, so the ids still linked
			// afterwards are exactly the ones to keep and are not re-added.
			singer.Venues.RemoveAll( v => !venueIds.Contains( v.Id ) );
			
			// Only ids not linked yet are fetched; ids with no matching venue are silently
			// ignored. An empty set removes every link.
			var missing = venueIds.Except( singer.Venues.Select( v => v.Id ) ).ToList();
			singer.Venues.AddRange( await db.Venues.Where( v => missing.Contains( v.Id ) ).ToListAsync() );
			
			await db.SaveChangesAsync();
		}
		
		/// <summary>
		/// One-shot add of singers to a venue; already-members are skipped and play-through singers never have venues.
		/// </summary>
		public async Task<int> AddSingersAsync( int venueId, IReadOnlyCollection<int> singerIds )
		{
			await using var db = await _dbFactory.CreateDbContextAsync();
			var venue = await db.Venues.Include( v => v.Singers ).FirstOrDefaultAsync( v => v.Id == venueId );
			if ( venue is null )
				return 0;
			
			var already = venue.Singers.Select( s => s.Id ).ToHashSet();
			// Filtering on the existing member ids avoids inserting a duplicate link row; the
			// returned count is only the singers actually added.
			var joining = await db.Singers.Where( s => singerIds.Contains( s.Id ) && !s.PlaysThrough && !already.Contains( s.Id ) )
				.ToListAsync();
			
			venue.Singers.AddRange( joining );
			await db.SaveChangesAsync();
			
			return joining.Count;
		}
		
		/// <summary>
		/// Removes singers from the venue.
		/// </summary>
		public async Task RemoveSingersAsync( int venueId, IReadOnlyCollection<int> singerIds )
		{
			await using var db = await _dbFactory.CreateDbContextAsync();
			var venue = await db.Venues.Include( v => v.Singers ).FirstOrDefaultAsync( v => v.Id == venueId );
			if ( venue is null )
				return;
			
			venue.Singers.RemoveAll( s => singerIds.Contains( s.Id ) );
			await db.SaveChangesAsync();
		}
		
		/// <summary>
		/// Adds the singer to the current venue when not already assigned.
		/// </summary>
		public static async Task JoinTonightsVenueAsync( AppDbContext db, int singerId )
		{
			// Play-through singers are never loaded, so they never gain a venue; a singer already
			// tied to tonight's venue is left as is.
			var singer = await db.Singers.Include( s => s.Venues ).FirstOrDefaultAsync( s => s.Id == singerId && !s.PlaysThrough );
			if ( singer is null || singer.Venues.Any( v => v.Tonight ) )
				return;
			
			var tonight = await db.Venues.FirstOrDefaultAsync( v => v.Tonight );
			if ( tonight is null )
				return;
			
			singer.Venues.Add( tonight );
			await db.SaveChangesAsync();
		}
	}
}
