/*
 * Drives XtreamClient through an in-process HttpClient handler that answers from a JSON catalog
 * file copied beside the tests. It checks that stream URLs are built from the normalized server,
 * the user and the password. It also checks loading of each content kind, filling in of details,
 * decoding of the short guide and the surfacing of HTTP failures. Text and NormalizeServer are
 * tested as plain static functions.
 */
using System.Net;
using System.Text.Json;
using BrineNor.Windows.Services;
using XtreamPanel;
using Xunit;

namespace BrineNor.Windows.Tests;

public class XtreamClientTests
{
    /// <summary>
    /// Every stream URL must start with this base: the account's bare host with the http scheme
    /// added.
    /// </summary>
    const string Base = "http://painel.example:8080";

    // The account's server is a bare host, as panels hand it out; the stand-in panel answers in process.
    static XtreamClient Client(string password = "senha123") => new(
        new HttpClient(new XtreamPanelHandler(Path.Combine(AppContext.BaseDirectory, "Data", "xtream-catalog.json"))),
        new Account("painel.example:8080", "cliente", password));

    [Fact]
    public async Task EachKindLoadsItsCategoriesAndPlayableItemsWithoutAdult()
    {
        var client = Client();
        // Live items come from two categories. Each URL is base/live/user/password/id.ts, and the
        // category name keeps the panel's prefix.
        var live = await client.LoadAsync(ContentKind.Live, default);
        Assert.Equal(["1", "2"], live.Categories.Select(c => c.Id));
        Assert.Equal(["ESPN HD", "SporTV FHD", "GloboNews HD"], live.Items.Select(i => i.Title));
        Assert.Equal(($"{Base}/live/cliente/senha123/101.ts", "CANAIS | ESPORTES"), (live.Items[0].StreamUrl, live.Items[0].CategoryName));

        var movies = await client.LoadAsync(ContentKind.Movie, default);
        Assert.Equal(["Ação", "Comédia"], movies.Categories.Select(c => c.Name));
        // Movie URLs keep each item's own container extension, mkv for one and mp4 for the other.
        Assert.Equal([$"{Base}/movie/cliente/senha123/201.mkv", $"{Base}/movie/cliente/senha123/202.mp4"], movies.Items.Select(i => i.StreamUrl));
        // Groups hold category ids as strings, and the rating keeps the panel's text.
        Assert.Equal(("11", "6.5"), (string.Join(",", movies.Items[1].Groups), movies.Items[1].Rating));

        var series = await client.LoadAsync(ContentKind.Series, default);
        var first = series.Items[0];
        // Series items carry a year, rating and poster, plus a category name resolved from their
        // category id.
        Assert.Equal((2, "Entre Marés", "2021", "8", "http://img.example/301.jpg", "Drama"), (series.Items.Count, first.Title, first.Year, first.Rating, first.PosterUrl, first.CategoryName));
        Assert.Equal(["20"], first.Groups);
    }

    [Fact]
    public async Task DetailsCompleteTheMovieAndListTheSeriesEpisodesBySeason()
    {
        var client = Client();
        var movie = (await client.LoadAsync(ContentKind.Movie, default)).Items[0];
        // Details keep the item's Key, so it still matches the listed movie, and fill in cast,
        // director, year, duration and backdrop. The trailer comes back as a full watch URL.
        var details = (await client.DetailsAsync(movie, default)).Item;
        Assert.Equal((movie.Key, "Ana Lima, Bruno Rocha", "Carla Dias", "2019", "01:52:00", "http://img.example/201-fundo.jpg"),
            (details.Key, details.Cast, details.Director, details.Year, details.Duration, details.BackdropUrl));
        Assert.Equal("https://www.youtube.com/watch?v=abc123XYZ", details.TrailerUrl);

        var series = (await client.LoadAsync(ContentKind.Series, default)).Items[0];
        var episodes = (await client.DetailsAsync(series, default)).Episodes;
        // Episodes are flattened in season order, each taking its season as category id and a
        // season label as category name. Episode numbers restart at 1 per season, and each URL
        // keeps its own container extension.
        Assert.Equal(["Temporada 1", "Temporada 1", "Temporada 2"], episodes.Select(e => e.CategoryName));
        Assert.Equal(["1", "1", "2"], episodes.Select(e => e.CategoryId));
        Assert.Equal([1, 2, 1], episodes.Select(e => e.EpisodeNumber));
        Assert.Equal([$"{Base}/series/cliente/senha123/3001.mkv", $"{Base}/series/cliente/senha123/3002.mp4", $"{Base}/series/cliente/senha123/3003.mkv"],
            episodes.Select(e => e.StreamUrl));
        Assert.All(episodes, e => Assert.Equal(ContentKind.Episode, e.Kind));
    }

    [Fact]
    public async Task ShortEpgIsDecodedAndInStartOrder()
    {
        var client = Client();
        var channel = (await client.LoadAsync(ContentKind.Live, default)).Items[0];
        // Programmes come back in start order with decoded text, and their start and end are
        // absolute times.
        var guide = await client.ShortEpgAsync(channel, default);
        Assert.Equal(["Pré-jogo", "Futebol ao Vivo", "Mesa Redonda"], guide.Select(p => p.Title));
        Assert.Equal(("Escalações e análise.", DateTimeOffset.Parse("2025-03-01T20:00:00Z"), DateTimeOffset.Parse("2025-03-01T21:00:00Z")),
            (guide[0].Description, guide[0].Start, guide[0].End));
    }

    [Fact]
    public async Task WrongCredentialsFailWithTheStatus401()
    {
        // A wrong password draws a 401 from the handler, and the client lets the
        // HttpRequestException out with that status rather than returning an empty result.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => Client("errada").LoadAsync(ContentKind.Movie, default));
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
    }

    /// <summary>
    /// Numbers and strings both come back as their text. Null, a missing property or a non-object
    /// root give an empty string instead of throwing.
    /// </summary>
    [Theory]
    [InlineData("""{"v":42}""", "42")]
    [InlineData("""{"v":"42"}""", "42")]
    [InlineData("""{"v":null}""", "")]
    [InlineData("""{}""", "")]
    [InlineData("""[]""", "")]
    public void TextReadsNumbersAndStringsAndBlanksTheRest(string json, string expected)
    {
        using var document = JsonDocument.Parse(json);
        Assert.Equal(expected, XtreamClient.Text(document.RootElement, "v"));
    }

    /// <summary>
    /// A bare host gains http and a trailing slash, surrounding spaces are trimmed, and https is
    /// kept. Empty input, other schemes and a host containing a space throw ArgumentException.
    /// </summary>
    [Theory]
    [InlineData("painel.example:8080", "http://painel.example:8080/")]
    [InlineData(" https://painel.example/ ", "https://painel.example/")]
    [InlineData("", null)]
    [InlineData("ftp://painel.example", null)]
    [InlineData("http://painel exemplo", null)]
    public void NormalizeServerGivesAnHttpBaseOrRefuses(string server, string? expected)
    {
        if (expected is null) Assert.Throws<ArgumentException>(() => XtreamClient.NormalizeServer(server));
        else Assert.Equal(expected, XtreamClient.NormalizeServer(server).AbsoluteUri);
    }
}
