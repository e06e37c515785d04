/*
 * Checks the catalog rules in CatalogCache, CatalogSearch, CatalogFilters and ContentPolicy
 * against small hand-built items. The cache tests each write to a fresh temporary folder, so no
 * test sees another's file. The other tests are calls on in-memory arrays.
 */
using System.IO.Compression;
using System.Text.Json;
using BrineNor.Windows.Services;
using Xunit;

namespace BrineNor.Windows.Tests;

public class CatalogRulesTests
{
    /// <summary>
    /// StreamBase ends in the id. The cache test expects StreamUrl to append the extension, so
    /// ".../movie/u/s/1" with "mp4" reads back as ".../movie/u/s/1.mp4".
    /// </summary>
    static CatalogItem Movie(string id, string title, string categoryId = "10", string categoryName = "Filmes", string genre = "", string year = "", string rating = "") =>
        new(id, title, ContentKind.Movie, categoryId, categoryName, "mp4", "") { Groups = [categoryId], Genre = genre, Year = year, Rating = rating, StreamBase = "http://p.example/movie/u/s/" + id };
    /// <summary>
    /// The favorites test names channels by "channel:" plus this ChannelKey, e.g. "channel:C2".
    /// </summary>
    static CatalogItem Channel(string id, bool suppressed = false) =>
        new(id, "Canal " + id, ContentKind.Live, "Abertos", "Abertos", "ts", "") { ChannelKey = "C" + id, Groups = ["Abertos"], SuppressedRegion = suppressed };
    static string Titles(IEnumerable<CatalogItem> items) => string.Join(",", items.Select(i => i.Title));

    [Fact]
    public async Task CacheRoundTripsForItsAccountAndDropsAdultOnRead()
    {
        var cache = new CatalogCache(Directory.CreateTempSubdirectory().FullName);
        // "Playboy Especial" is expected to be dropped on read. A read under "conta-b" returns
        // null because the file was saved for "conta-a".
        await cache.WriteAsync(ContentKind.Movie, "conta-a", new Catalog([new("10", "Ação")], [Movie("1", "Voo Noturno"), Movie("2", "Playboy Especial")]), default);
        var read = await cache.ReadAsync(ContentKind.Movie, "conta-a", default);
        Assert.Equal((new Category("10", "Ação"), "Voo Noturno", "http://p.example/movie/u/s/1.mp4", "10"),
            (read!.Categories.Single(), Titles(read.Items), read.Items[0].StreamUrl, string.Join(",", read.Items[0].Groups)));
        Assert.Null(await cache.ReadAsync(ContentKind.Movie, "conta-b", default));
    }

    [Theory]
    [InlineData(5, true)]
    [InlineData(7, false)]
    public async Task CacheOlderThanSixHoursIsAMiss(int hours, bool hit)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The cache file is written by hand as gzipped JSON so the test sets SavedAt. Five hours
        // old is read and seven is not, which brackets the six-hour limit.
        await using (var gzip = new GZipStream(File.Create(Path.Combine(folder, "Live.json.gz")), CompressionLevel.Fastest))
            await JsonSerializer.SerializeAsync(gzip, new { Schema = 2, AccountKey = "a", SavedAt = DateTimeOffset.UtcNow.AddHours(-hours), Categories = Array.Empty<Category>(), Items = new[] { Channel("1") } });
        Assert.Equal(hit, await new CatalogCache(folder).ReadAsync(ContentKind.Live, "a", default) is not null);
    }

    [Fact]
    public void FavoritesShelfNeedsTheSetAndTheSetNarrowsEveryCategory()
    {
        CatalogItem[] channels = [Channel("1"), Channel("2")], movies = [Movie("1", "A"), Movie("2", "B"), Movie("3", "C", "11")];
        // Movies are named by kind and id, e.g. "Movie:2". A null set leaves the favorites shelf
        // empty. Under category "10" the set narrows the list to "B": "Movie:3" belongs to
        // category 11, and "A" is not in the set.
        Assert.Equal("Canal 2", Titles(CatalogSearch.Filter(channels, "@favorites", "", ["channel:C2"], default)));
        Assert.Empty(CatalogSearch.Filter(channels, "@favorites", "", null, default));
        Assert.Equal("B", Titles(CatalogSearch.Filter(movies, "10", "", ["Movie:2", "Movie:3"], default)));
    }

    [Fact]
    public void RecentKeepsTheTwentyLatestNewestFirst()
    {
        var channels = Enumerable.Range(1, 30).Select(n => Channel(n.ToString())).ToArray();
        // Only channels 1 to 25 have a recent entry, valued by their id. Newest first and capped
        // at twenty, that leaves ids 25 down to 6, and channels 26 to 30 never appear.
        var recent = channels.Take(25).ToDictionary(c => c.Key, c => long.Parse(c.Id));
        var found = CatalogSearch.Filter(channels, "@recent", "", null, default, recent);
        Assert.Equal(Enumerable.Range(6, 20).Reverse().Select(n => n.ToString()), found.Select(c => c.Id));
    }

    [Theory]
    [InlineData("", "", "Canal 1")]
    [InlineData("Abertos", "", "Canal 1")]
    [InlineData("@regions", "", "Canal 2")]
    [InlineData("@all", "", "Canal 1,Canal 2")]
    [InlineData("", "canal 2", "Canal 2")]
    public void SuppressedRegionsShowOnlyUnderTheirShelfAllOrASearch(string category, string query, string titles)
        => Assert.Equal(titles, Titles(CatalogSearch.Filter([Channel("1"), Channel("2", suppressed: true)], category, query, null, default)));

    [Theory]
    [InlineData("jornal globo", "Jornal da Globo")]
    [InlineData("jornal acao", "")]
    [InlineData("NOTICIAS", "Jornal da Globo")]
    [InlineData("missao acao", "Missão Final")]
    public void EverySearchTermMustMatchIgnoringAccentsAndCase(string query, string titles)
    {
        // "noticias" matches through the category name "Notícias", and "missao acao" matches title
        // and genre together. "jornal acao" finds nothing because no field of the first item holds
        // "acao".
        CatalogItem[] items = [Movie("1", "Jornal da Globo", categoryName: "Notícias"), Movie("2", "Missão Final", genre: "Ação")];
        Assert.Equal(titles, Titles(CatalogSearch.Filter(items, "", query, null, default)));
    }

    [Theory]
    [InlineData("acao", "", "az", "Ébano,Zeta")]
    [InlineData("", "2020", "az", "beta,Ébano")]
    [InlineData("", "", "az", "Alfa,beta,Ébano,Zeta")]
    [InlineData("", "", "za", "Zeta,Ébano,beta,Alfa")]
    [InlineData("", "", "year", "beta,Ébano,Zeta,Alfa")]
    [InlineData("", "", "year_asc", "Zeta,beta,Ébano,Alfa")]
    [InlineData("", "", "rating", "Zeta,Ébano,beta,Alfa")]
    [InlineData("", "", "provider", "Ébano,Zeta,Alfa,beta")]
    public void FiltersMatchGenreOrCategoryAndYearThenOrder(string genre, string year, string order, string titles)
    {
        // Ratings use both "7,5" and "8.1", and the rating order (8.1, 7.5, 6, none) shows that
        // both parse. Alfa has no year and comes last in both year orders. "provider" keeps this
        // array order.
        CatalogItem[] items = [Movie("1", "Ébano", genre: "Ação", year: "2020", rating: "7,5"), Movie("2", "Zeta", categoryName: "Ação e Aventura", genre: "Drama", year: "2018", rating: "8.1"),
            Movie("3", "Alfa", genre: "Comédia"), Movie("4", "beta", genre: "Drama", year: "2020", rating: "6")];
        Assert.Equal(titles, Titles(CatalogFilters.Apply(items, genre, year, order)));
    }

    [Theory]
    [InlineData("CANAIS | ADULTOS", "Canal 1", true)]
    [InlineData("Filmes +18", "Noite", true)]
    [InlineData("Eróticos", "Noite", true)]
    [InlineData("Filmes", "Playboy TV", true)]
    [InlineData("Drama", "Adultério", false)]
    [InlineData("Esportes", "Copa 2018", false)]
    public void ContentPolicyFlagsAdultByCategoryOrTitleAlone(string category, string title, bool adult)
        => Assert.Equal(adult, ContentPolicy.IsAdult(category, title));
}
