using System.Text; using System.Text.Json;
namespace BrineNor.Windows.Services;
/// <summary>
/// The provider's Xtream Codes player API ({server}/player_api.php?username=…&amp;password=…&amp;action=…).
/// Field types vary by panel (ids and ratings come as numbers or strings), so every field is read through Text.
/// </summary>
public sealed class XtreamClient(HttpClient http, Account account)
{
    private readonly string server = NormalizeServer(account.Server).AbsoluteUri.TrimEnd('/');

    /// <summary>
    /// The property as text whether the JSON holds a string or a number; "" when it is absent or
    /// null, or when the element is not an object (panels send [] for an empty info block).
    /// </summary>
    public static string Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var value)
            ? value.ValueKind switch { JsonValueKind.String => value.GetString()!, JsonValueKind.Number => value.GetRawText(), _ => "" }
            : "";

    /// <summary>
    /// A bare host such as "painel.example:8080" gets http://; anything that is then not an
    /// absolute http(s) address with a host throws ArgumentException.
    /// </summary>
    public static Uri NormalizeServer(string server)
    {
        var text = server.Trim();
        if (!text.Contains("://", StringComparison.Ordinal)) text = "http://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) || uri.Host.Length == 0)
            throw new ArgumentException("Endereço de servidor inválido.", nameof(server));
        return uri;
    }

    public async Task<Catalog> LoadAsync(ContentKind kind, CancellationToken ct)
    {
        var (categoriesAction, itemsAction, path) = kind switch
        {
            ContentKind.Live => ("get_live_categories", "get_live_streams", "live"),
            ContentKind.Movie => ("get_vod_categories", "get_vod_streams", "movie"),
            ContentKind.Series => ("get_series_categories", "get_series", "series"),
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };
        var documents = await Task.WhenAll(GetAsync(categoriesAction, "", ct), GetAsync(itemsAction, "", ct));
        using var categoriesDocument = documents[0]; using var itemsDocument = documents[1];
        var categories = List(categoriesDocument).Select(c => new Category(Text(c, "category_id"), Text(c, "category_name"))).ToArray();
        var names = categories.DistinctBy(c => c.Id).ToDictionary(c => c.Id, c => c.Name);
        var items = new List<CatalogItem>();
        foreach (var e in List(itemsDocument))
        {
            var id = Text(e, kind == ContentKind.Series ? "series_id" : "stream_id");
            var categoryId = Text(e, "category_id");
            var categoryName = names.GetValueOrDefault(categoryId, "");
            var title = Text(e, "name");
            // Adult items never leave the client; CatalogCache filters again on read.
            if (id.Length == 0 || ContentPolicy.IsAdult(categoryName, title)) continue;
            items.Add(new CatalogItem(id, title, kind, categoryId, categoryName, kind == ContentKind.Live ? "ts" : Text(e, "container_extension"), Text(e, "plot"))
            {
                Groups = [categoryId],
                // A series is no stream of its own: its episodes play, from DetailsAsync.
                StreamBase = kind == ContentKind.Series ? "" : Stream(path, id),
                PosterUrl = Or(Text(e, "stream_icon"), Text(e, "cover")),
                BackdropUrl = Image(e),
                Year = Year(e), Genre = Text(e, "genre"), Rating = Text(e, "rating"), Cast = Text(e, "cast"), Director = Text(e, "director")
            });
        }
        return new Catalog(categories.Where(c => !ContentPolicy.IsAdult(c.Name, "")).ToArray(), items);
    }

    public async Task<CatalogDetails> DetailsAsync(CatalogItem item, CancellationToken ct)
    {
        if (item.Kind == ContentKind.Movie)
        {
            using var movie = await GetAsync("get_vod_info", "&vod_id=" + Uri.EscapeDataString(item.Id), ct);
            var info = Member(Root(movie), "info");
            return new CatalogDetails(Describe(item, info) with { Duration = Text(info, "duration"), Extension = Or(Text(Member(Root(movie), "movie_data"), "container_extension"), item.Extension) }, []);
        }
        if (item.Kind != ContentKind.Series) return new CatalogDetails(item, []);
        using var series = await GetAsync("get_series_info", "&series_id=" + Uri.EscapeDataString(item.Id), ct);
        var groups = Member(Root(series), "episodes");
        // Panels send the episodes as an object keyed by season number, or as an array of arrays
        // ([] when there are none); the episode's own "season" wins over the key.
        var seasons = groups.ValueKind == JsonValueKind.Object ? groups.EnumerateObject().Select(p => (p.Name, p.Value))
            : groups.ValueKind == JsonValueKind.Array ? groups.EnumerateArray().Select(v => (Name: "", Value: v)) : [];
        var episodes = new List<CatalogItem>();
        foreach (var (key, list) in seasons.Where(s => s.Value.ValueKind == JsonValueKind.Array))
            foreach (var e in list.EnumerateArray())
            {
                var id = Text(e, "id"); var season = Or(Text(e, "season"), key); var info = Member(e, "info");
                episodes.Add(new CatalogItem(id, Text(e, "title"), ContentKind.Episode, season, "Temporada " + season, Text(e, "container_extension"), Text(info, "plot"))
                {
                    EpisodeNumber = int.TryParse(Text(e, "episode_num"), out var number) ? number : 0,
                    Duration = Text(info, "duration"), PosterUrl = Text(info, "movie_image"), StreamBase = Stream("series", id)
                });
            }
        return new CatalogDetails(Describe(item, Member(Root(series), "info")),
            episodes.OrderBy(e => int.TryParse(e.CategoryId, out var n) ? n : int.MaxValue).ThenBy(e => e.EpisodeNumber).ToArray());
    }

    /// <summary>
    /// Titles and descriptions come base64-encoded; the list is returned in start order, which
    /// ItemSelected's "next programme" relies on.
    /// </summary>
    public async Task<IReadOnlyList<EpgProgramme>> ShortEpgAsync(CatalogItem channel, CancellationToken ct)
    {
        using var document = await GetAsync("get_short_epg", "&stream_id=" + Uri.EscapeDataString(channel.Id), ct);
        var listings = Member(Root(document), "epg_listings");
        if (listings.ValueKind != JsonValueKind.Array) return [];
        var programmes = new List<EpgProgramme>();
        // The unix timestamps are read rather than "start"/"end", which are in the panel's own time zone.
        foreach (var e in listings.EnumerateArray())
            if (long.TryParse(Text(e, "start_timestamp"), out var start) && long.TryParse(Text(e, "stop_timestamp"), out var stop))
                programmes.Add(new(Decode(Text(e, "title")), Decode(Text(e, "description")), DateTimeOffset.FromUnixTimeSeconds(start), DateTimeOffset.FromUnixTimeSeconds(stop)));
        return programmes.OrderBy(p => p.Start).ToArray();
    }

    private async Task<JsonDocument> GetAsync(string action, string query, CancellationToken ct)
    {
        using var response = await http.GetAsync($"{server}/player_api.php?username={Uri.EscapeDataString(account.Username)}&password={Uri.EscapeDataString(account.Password)}&action={action}{query}", ct);
        // The status travels in the exception, so LoadSectionAsync tells a refused account (401/403) apart.
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(ct);
        return await JsonDocument.ParseAsync(body, default, ct);
    }
    private string Stream(string path, string id) => $"{server}/{path}/{Uri.EscapeDataString(account.Username)}/{Uri.EscapeDataString(account.Password)}/{id}";
    /// <summary>
    /// A panel that answers a list action with anything but an array (an account notice, an
    /// error object) has sent no catalog.
    /// </summary>
    private static JsonElement.ArrayEnumerator List(JsonDocument document) => document.RootElement.ValueKind == JsonValueKind.Array ? document.RootElement.EnumerateArray() : throw new InvalidDataException("O provedor não enviou uma lista.");
    private static JsonElement Root(JsonDocument document) => document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement : throw new InvalidDataException("O provedor enviou uma resposta inesperada.");
    private static JsonElement Member(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var value) ? value : default;
    private static string Or(string value, string fallback) => value.Length > 0 ? value : fallback;
    private static CatalogItem Describe(CatalogItem item, JsonElement info) => item with
    {
        Plot = Or(Text(info, "plot"), item.Plot), Cast = Or(Text(info, "cast"), item.Cast), Director = Or(Text(info, "director"), item.Director),
        Genre = Or(Text(info, "genre"), item.Genre), Year = Or(Year(info), item.Year), Rating = Or(Text(info, "rating"), item.Rating),
        PosterUrl = Or(item.PosterUrl, Or(Text(info, "movie_image"), Text(info, "cover"))), BackdropUrl = Or(Image(info), item.BackdropUrl),
        TrailerUrl = Trailer(Text(info, "youtube_trailer"))
    };
    /// <summary>
    /// The list's "year" when given, else the year of the release date (vod info spells it
    /// "releasedate", series "releaseDate").
    /// </summary>
    private static string Year(JsonElement e)
    {
        var date = Or(Text(e, "year"), Or(Text(e, "releaseDate"), Text(e, "releasedate")));
        return date.Length >= 4 && int.TryParse(date[..4], out _) ? date[..4] : "";
    }
    /// <summary>
    /// "backdrop_path" is a list of addresses on most panels and a single one on some.
    /// </summary>
    private static string Image(JsonElement e)
    {
        var value = Member(e, "backdrop_path");
        return value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().Select(v => v.ValueKind == JsonValueKind.String ? v.GetString()! : "").FirstOrDefault(s => s.Length > 0) ?? "" : Text(e, "backdrop_path");
    }
    /// <summary>
    /// Panels send a YouTube video id or a whole link; TrailerClick opens only absolute http(s) links.
    /// </summary>
    private static string Trailer(string value) => value.Length == 0 ? ""
        : Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) ? uri.AbsoluteUri
        : "https://www.youtube.com/watch?v=" + Uri.EscapeDataString(value);
    /// <summary>
    /// Text that is not valid base64 is kept as sent, so one odd panel entry can't break the guide.
    /// </summary>
    private static string Decode(string text)
    {
        var bytes = new byte[text.Length];
        return Convert.TryFromBase64String(text, bytes, out var length) ? Encoding.UTF8.GetString(bytes, 0, length) : text;
    }
}
