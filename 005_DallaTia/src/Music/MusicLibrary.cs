using System.IO;

using Microsoft.EntityFrameworkCore;

using DallaTia.Catalog;
using DallaTia.Data;
using DallaTia.Models;
using DallaTia.Settings;

namespace DallaTia.Music;

/// <summary>
/// The ordered playlist of local files. Entries store each file's path, so
/// adding is a database insert and no file is copied or changed. Only files
/// of the supported types can be added; anything else is ignored.
/// </summary>
public class MusicLibrary
{
	#region Constructors

	public MusicLibrary(IDbContextFactory<AppDbContext> dbFactory, UserSettingsStore settings)
	{
		ze = dbFactory;
		zf = settings;
	}

	#endregion

	#region Fields

	private readonly IDbContextFactory<AppDbContext> ze;
	private readonly UserSettingsStore zf;
	private Task? _titlesFromTags;

	#endregion

	#region Events

	/// <summary>Raised after tracks are added, so anything displaying the playlist
	/// can ask the database again.</summary>
	public event EventHandler? Added;

	#endregion

	#region Properties

	/// <summary>The extensions that can be added: the catalog's audio extensions
	/// and zip.</summary>
	public static IReadOnlyList<string> Extensions { get; } =
		SongFiles.AudioExtensions.Append(".zip").ToArray();

	#endregion

	#region Methods

	/// <summary>
	/// Whether a file can be added at all: its extension must be one of
	/// <see cref="Extensions"/>. A track only stores the path, so the file itself
	/// is never needed at add time.
	/// </summary>
	public static bool CanAdd(string filePath)
	{
		return Extensions.Contains(Path.GetExtension(filePath), StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>True for a zip archive.</summary>
	public static bool IsZip(string filePath)
	{
		return Path.GetExtension(filePath).Equals(".zip", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>The playlist in playlist order.</summary>
	public async Task<List<MusicTrack>> GetTracksAsync()
	{
		//once only: titles become each file's embedded Artist - Title
		if (!zf.Settings.MusicTitlesFromTags)
			await (_titlesFromTags ??= TitlesFromTagsAsync());

		await using AppDbContext db = await ze.CreateDbContextAsync();
		return await db.MusicTracks.AsNoTracking().OrderBy(t => t.Position).ToListAsync();
	}

	/// <summary>
	/// An audio track's title reads "Artist - Title" when the file has an artist;
	/// otherwise just the title, or the filename (minus extension) when the file
	/// has neither. A zip takes the catalog's name when one is given, else its
	/// filename.
	/// </summary>
	private static string TitleOf(string path, string? catalogName = null)
	{
		if (IsZip(path))
			return Truncate(catalogName ?? Path.GetFileNameWithoutExtension(path));

		try
		{
			using TagLib.File file = TagLib.File.Create(path);
			// A title that is blank after trimming makes the file fall back to its filename even
			// when it has an artist.
			string? title = file.Tag.Title?.Trim();
			string? artist = file.Tag.FirstPerformer ?? file.Tag.FirstAlbumArtist;
			string? artistTrimmed = artist?.Trim();

			if (!string.IsNullOrEmpty(title))
				return Truncate(string.IsNullOrEmpty(artistTrimmed) ? (title ?? "") : artistTrimmed + " - " + title);
		}
		catch (Exception)
		{
			//unreadable tags: fall through to the filename
		}

		return Truncate(Path.GetFileNameWithoutExtension(path));
	}

	//titles longer than 500 characters are cut
	private static string Truncate(string title)
		=> title.Length > 500 ? title[..500] : title;

	/// <summary>
	/// Reads every track's embedded tags once and saves the titles. Files without
	/// tags, and zips, keep their filename.
	/// </summary>
	private async Task TitlesFromTagsAsync()
	{
		await using (AppDbContext db = await ze.CreateDbContextAsync())
		{
			List<MusicTrack> tracks = await db.MusicTracks.ToListAsync();

			// Zips go through TitleOf with no catalog name, so they get their filename here even
			// when AddAsync took their title from the catalog.
			List<string> titles = await Task.Run(() => tracks.Select(t => TitleOf(t.FilePath)).ToList());

			// titles lines up with tracks by index, as both come from the same list in the same
			// order.
			for (int i = 0; i < tracks.Count; i++)
				tracks[i].Title = titles[i];

			await db.SaveChangesAsync();
		}

		//remembered so the tags are read only once
		zf.Settings.MusicTitlesFromTags = true;

		// The flag is already set in memory, so a failed save does not make the tags be read again
		// in this session.
		try { zf.Save(); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			//current for this session; the next save persists it
		}
	}

	public async Task<List<MusicTrack>> GetUncheckedAsync()
	{
		await using AppDbContext db = await ze.CreateDbContextAsync();
		// Tracks still waiting for SaveSilenceAsync, in playlist order.
		return await db.MusicTracks.AsNoTracking().Where(t => !t.SilenceChecked).OrderBy(t => t.Position).ToListAsync();
	}

	/// <summary>Records a track's silence thresholds, checked or not, and marks it checked.</summary>
	public async Task SaveSilenceAsync(int trackId, int? startMs, int? endMs)
	{
		await using AppDbContext db = await ze.CreateDbContextAsync();
		await db.MusicTracks.Where(t => t.Id == trackId).ExecuteUpdateAsync(s => s
			.SetProperty(t => t.StartMs, startMs)
			.SetProperty(t => t.EndMs, endMs)
			.SetProperty(t => t.SilenceChecked, true));
	}

	/// <summary>Adds files at the end of the playlist, returning how many joined it.</summary>
	public async Task<int> AddAsync(IEnumerable<string> filePaths)
	{
		await using AppDbContext db = await ze.CreateDbContextAsync();

		HashSet<string> known = new(await db.MusicTracks.Select(t => t.FilePath).ToListAsync(), StringComparer.OrdinalIgnoreCase);
		// With an empty table MaxAsync gives null, so position starts at -1 and the first track
		// added gets Position 0.
		int position = await db.MusicTracks.MaxAsync(t => (int?)t.Position) ?? -1;

		// known.Add is false for a path already stored or already seen earlier in this call, so
		// each path (ignoring case) joins at most once.
		List<string> paths = filePaths.Where(path => CanAdd(path) && known.Add(path)).ToList();

		//a zip is titled from the catalog's Artist - Title for the song it holds, so
		//read those in one query instead of opening each archive at add time
		List<string> zips = paths.Where(IsZip).ToList();
		Dictionary<string, string> catalogNames = zips.Count == 0
			? []
			: (await db.CatalogSongs.AsNoTracking()
				.Where(s => zips.Contains(s.FilePath))
				.Select(s => new { s.FilePath, s.ArtistName, s.SongName })
				.ToListAsync())
				.GroupBy(s => s.FilePath, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(g => g.Key, g => g.First().ArtistName.Length > 0 ? g.First().ArtistName + " - " + g.First().SongName : g.First().SongName, StringComparer.OrdinalIgnoreCase);

		//the tags are read off the disk away from the caller's thread
		List<string> titles = await Task.Run(() => paths.Select(path => TitleOf(path, catalogNames.GetValueOrDefault(path))).ToList());

		for (int i = 0; i < paths.Count; i++)
			db.MusicTracks.Add(new MusicTrack { Title = titles[i], FilePath = paths[i], Position = ++position });

		await db.SaveChangesAsync();
		if (paths.Count > 0)
			Added?.Invoke(this, EventArgs.Empty);

		return paths.Count;
	}

	/// <summary>Adds every addable file under a folder - subfolders included - in
	/// name order; unreadable folders are skipped.</summary>
	public async Task<int> AddFolderAsync(string folder)
	{
		// Enumerating and sorting run on a pool thread because a large folder tree can take a
		// while to walk.
		List<string> paths = await Task.Run(() =>
			Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
				.Where(CanAdd)
				.OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase)
				.ToList());

		return await AddAsync(paths);
	}

	/// <summary>Removes tracks from the playlist and closes the gaps left in the order.</summary>
	public async Task RemoveAsync(IReadOnlyCollection<int> trackIds)
	{
		await using AppDbContext db = await ze.CreateDbContextAsync();
		// ExecuteDeleteAsync runs directly in the database, so the query on the next line already
		// sees the remaining tracks.
		await db.MusicTracks.Where(t => trackIds.Contains(t.Id)).ExecuteDeleteAsync();

		// Positions are renumbered 0..n-1 in their current order; removing Positions 1 and 3 from
		// 0..4 leaves 0, 2, 4, which become 0, 1, 2.
		List<MusicTrack> tracks = await db.MusicTracks.OrderBy(t => t.Position).ToListAsync();
		for (int i = 0; i < tracks.Count; i++)
			tracks[i].Position = i;

		await db.SaveChangesAsync();
	}

	/// <summary>Empties the playlist.</summary>
	public async Task RemoveAllAsync()
	{
		await using AppDbContext db = await ze.CreateDbContextAsync();
		await db.MusicTracks.ExecuteDeleteAsync();
	}

	/// <summary>Swaps a track with its neighbour; returns false at either end of the list.</summary>
	public async Task<bool> MoveAsync(int trackId, int direction)
	{
		await using AppDbContext db = await ze.CreateDbContextAsync();
		List<MusicTrack> tracks = await db.MusicTracks.OrderBy(t => t.Position).ToListAsync();

		int index = tracks.FindIndex(t => t.Id == trackId);
		// Only the sign of direction counts, so any negative moves one step up and any positive
		// one step down; zero makes the neighbour the track itself.
		int neighbour = index + Math.Sign(direction);

		// An unknown id gives index -1 and returns false, just like a move past either end.
		if (index < 0 || neighbour < 0 || neighbour >= tracks.Count)
			return false;

		(tracks[index], tracks[neighbour]) = (tracks[neighbour], tracks[index]);

		// Every track is renumbered, not only the two swapped, so gaps in Position are closed as
		// well.
		for (int i = 0; i < tracks.Count; i++)
			tracks[i].Position = i;

		await db.SaveChangesAsync();
		return true;
	}

	/// <summary>Adds one file so it plays next - right after the current track, or at
	/// the top when nothing is playing - and returns the track storing it, or null
	/// when the file cannot be added. A file already queued here jumps to that
	/// position instead.</summary>
	public async Task<MusicTrack?> PutNextAsync(string filePath, int? currentId, bool afterCurrent)
	{
		if (!CanAdd(filePath))
			return null;

		// A path already in the playlist is skipped here, so the track found below is then either
		// the new one or the existing one.
		await AddAsync([filePath]);

		//MoveToAsync's index is relative to the ordered list, so compute the target
		//against that list without the track itself rather than against raw
		//Position values.
		List<MusicTrack> tracks = await GetTracksAsync();

		// The match ignores case, like the duplicate check in AddAsync, so a path already queued
		// with other casing is found here and moved instead of added again.
		MusicTrack? track = tracks.Find(t => string.Equals(t.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
		if (track is null)
			return null;

		List<MusicTrack> others = tracks.Where(t => t.Id != track.Id).ToList();
		int index = currentId is int id ? others.FindIndex(t => t.Id == id) : -1;
		// With no current track, or one no longer in the list, the target is the top. Otherwise
		// afterCurrent puts the track just below the current one and false puts it in the current
		// one's place, pushing that one down; with others [A, B, C] and current B at 1, the
		// targets are 2 and 1.
		int target = index < 0 ? 0 : afterCurrent ? index + 1 : index;

		await MoveToAsync(track.Id, target);

		return (await GetTracksAsync()).Find(t => t.Id == track.Id);
	}

	/// <summary>Places a track at an index of the playlist - clamped into range - and closes up every position.</summary>
	public async Task<bool> MoveToAsync(int trackId, int newIndex)
	{
		await using AppDbContext db = await ze.CreateDbContextAsync();
		List<MusicTrack> tracks = await db.MusicTracks.OrderBy(t => t.Position).ToListAsync();

		int index = tracks.FindIndex(t => t.Id == trackId);
		// The clamp uses the list before the track is removed, so the largest index is Count - 1
		// and the track can land last; on an empty list the bounds are 0 and 0, and index is -1
		// anyway, so the method returns false before the range matters.
		newIndex = Math.Clamp(newIndex, 0, Math.Max(0, tracks.Count - 1));

		if (index < 0 || index == newIndex)
			return false;

		MusicTrack track = tracks[index];
		tracks.RemoveAt(index);
		tracks.Insert(newIndex, track);

		for (int i = 0; i < tracks.Count; i++)
			tracks[i].Position = i;

		await db.SaveChangesAsync();
		return true;
	}

	#endregion
}
