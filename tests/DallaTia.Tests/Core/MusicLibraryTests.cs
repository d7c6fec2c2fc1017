using DallaTia.Catalog;
using DallaTia.Music;
using DallaTia.Settings;

namespace DallaTia.Tests.Core;

public class MusicLibraryTests
{
    [Fact]
    public async Task Tracks_are_added_titled_moved_and_removed_in_the_order_the_host_sets()
    {
        using var scratch = new ScratchDatabase();
        var folder = Path.Combine(scratch.Folder, "music");
        // One silent MPEG frame (MPEG-1 layer III, 128 kbit/s, 44.1 kHz) is enough for tags to be written to.
        var tagged = Path.Combine(folder, "track01.mp3");
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(tagged, [0xFF, 0xFB, 0x90, 0x00, .. new byte[413]]);
        using (var file = TagLib.File.Create(tagged))
        {
            file.Tag.Title = "Waterloo";
            file.Tag.Performers = ["Abba"];
            file.Save();
        }
        var plain = CatalogTests.Put(folder, "plain.mp3");
        var zip = CatalogTests.Zip(folder, "SC1-01 - Queen - Bohemian Rhapsody.zip", "a.mp3", "a.cdg");
        await new CatalogService(scratch).ScanAsync(folder, CatalogFileNameFormat.DiscArtistTitle);
        var settings = new UserSettingsStore(Path.Combine(scratch.Folder, "settings.json"));
        settings.Settings.MusicTitlesFromTags = true;
        var library = new MusicLibrary(scratch, settings);

        Assert.Equal(3, await library.AddAsync([tagged, plain, zip, CatalogTests.Put(folder, "notes.txt"), plain.ToUpperInvariant()]));
        Assert.Equal(0, await library.AddAsync([plain]));
        var tracks = await library.GetTracksAsync();
        Assert.Equal(["Abba - Waterloo", "plain", "Queen - Bohemian Rhapsody"], tracks.Select(t => t.Title));
        var id = tracks.ToDictionary(t => t.Title[..1], t => t.Id);

        Assert.True(await library.MoveAsync(id["Q"], -1));
        Assert.False(await library.MoveAsync(id["A"], -1));
        Assert.True(await library.MoveToAsync(id["A"], 99));
        var next = await library.PutNextAsync(CatalogTests.Put(folder, "next.mp3"), id["Q"], afterCurrent: true);
        await library.RemoveAsync([id["p"]]);

        tracks = await library.GetTracksAsync();
        Assert.Equal(["Queen - Bohemian Rhapsody", "next", "Abba - Waterloo"], tracks.Select(t => t.Title));
        Assert.Equal([0, 1, 2], tracks.Select(t => t.Position));
        Assert.Equal(next!.Id, tracks[1].Id);
    }
}
