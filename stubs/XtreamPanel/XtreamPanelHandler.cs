// Stand-in for the IPTV provider's Xtream Codes panel, which can't be had here. An in-process
// HttpMessageHandler: it answers the player_api.php actions XtreamClient calls from a catalog data
// file, in the player API's field shapes, and refuses any other username or password with 401.
// It serves no video; stream addresses built from its ids lead nowhere.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace XtreamPanel;

/// <summary>
/// The data file holds the panel's one account ("username", "password"), the category and item
/// lists as the panel stores them ("live_categories", "live_streams", "vod_categories",
/// "vod_streams", "series_categories", "series"), the movie details by stream id ("vod_info"),
/// the episodes by series id and season ("series_episodes") and the guide by stream id ("epg",
/// plain text and ISO times). The handler shapes the info, series and guide answers from them.
/// </summary>
public sealed class XtreamPanelHandler(string catalogPath) : HttpMessageHandler
{
    private readonly JsonObject data = JsonNode.Parse(File.ReadAllText(catalogPath))!.AsObject();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var uri = request.RequestUri!;
        if (uri.AbsolutePath != "/player_api.php") return Reply(HttpStatusCode.NotFound, null);
        var query = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(pair => pair.Split('=', 2))
            .ToDictionary(pair => Unescape(pair[0]), pair => pair.Length > 1 ? Unescape(pair[1]) : "");
        if (query.GetValueOrDefault("username") != Id(data["username"]) || query.GetValueOrDefault("password") != Id(data["password"]))
            return Reply(HttpStatusCode.Unauthorized, new JsonObject { ["user_info"] = new JsonObject { ["auth"] = 0 } });
        var category = query.GetValueOrDefault("category_id");
        JsonNode? body = query.GetValueOrDefault("action") switch
        {
            "get_live_categories" => List("live_categories", null),
            "get_vod_categories" => List("vod_categories", null),
            "get_series_categories" => List("series_categories", null),
            "get_live_streams" => List("live_streams", category),
            "get_vod_streams" => List("vod_streams", category),
            "get_series" => List("series", category),
            "get_vod_info" => VodInfo(query.GetValueOrDefault("vod_id") ?? ""),
            "get_series_info" => SeriesInfo(query.GetValueOrDefault("series_id") ?? ""),
            "get_short_epg" => ShortEpg(query.GetValueOrDefault("stream_id") ?? ""),
            _ => null
        };
        return Reply(body is null ? HttpStatusCode.BadRequest : HttpStatusCode.OK, body);
    }

    private static Task<HttpResponseMessage> Reply(HttpStatusCode status, JsonNode? body) => Task.FromResult(new HttpResponseMessage(status)
    {
        Content = new StringContent(body?.ToJsonString() ?? "", Encoding.UTF8, "application/json")
    });
    private static string Unescape(string text) => Uri.UnescapeDataString(text.Replace('+', ' '));
    /// <summary>
    /// Ids are stored as numbers or strings, as panels send them; both compare as their text.
    /// </summary>
    private static string? Id(JsonNode? node) => node?.ToString();
    private IEnumerable<JsonNode> Stored(string name) => (data[name] as JsonArray ?? []).OfType<JsonNode>();
    private JsonArray List(string name, string? categoryId) =>
        new([.. Stored(name).Where(e => categoryId is null || Id(e["category_id"]) == categoryId).Select(e => e.DeepClone())]);

    /// <summary>
    /// An unknown id gets empty blocks, as panels answer it, not an error status.
    /// </summary>
    private JsonObject VodInfo(string id)
    {
        var stream = Stored("vod_streams").FirstOrDefault(e => Id(e["stream_id"]) == id);
        if (stream is null) return new() { ["info"] = new JsonArray(), ["movie_data"] = new JsonArray() };
        var info = data["vod_info"]?[id]?.DeepClone() as JsonObject ?? [];
        info["name"] ??= stream["name"]?.DeepClone();
        info["movie_image"] ??= stream["stream_icon"]?.DeepClone();
        return new()
        {
            ["info"] = info,
            ["movie_data"] = new JsonObject
            {
                ["stream_id"] = stream["stream_id"]?.DeepClone(), ["name"] = stream["name"]?.DeepClone(), ["category_id"] = stream["category_id"]?.DeepClone(),
                ["container_extension"] = stream["container_extension"]?.DeepClone(), ["custom_sid"] = "", ["direct_source"] = ""
            }
        };
    }

    /// <summary>
    /// The series' list entry is its "info"; "seasons" and each episode's "season" come from the
    /// season numbers the episodes are stored under.
    /// </summary>
    private JsonObject SeriesInfo(string id)
    {
        var series = Stored("series").FirstOrDefault(e => Id(e["series_id"]) == id);
        if (series is null) return new() { ["seasons"] = new JsonArray(), ["info"] = new JsonArray(), ["episodes"] = new JsonArray() };
        var stored = data["series_episodes"]?[id] as JsonObject ?? [];
        var seasons = new JsonArray();
        var episodes = new JsonObject();
        foreach (var (season, list) in stored)
        {
            var number = int.Parse(season);
            var copies = new JsonArray([.. (list as JsonArray ?? []).OfType<JsonNode>().Select(e => e.DeepClone())]);
            foreach (var episode in copies) episode!["season"] = number;
            seasons.Add(new JsonObject { ["season_number"] = number, ["name"] = $"Season {number}", ["episode_count"] = copies.Count });
            episodes[season] = copies;
        }
        return new() { ["seasons"] = seasons, ["info"] = series.DeepClone(), ["episodes"] = episodes };
    }

    /// <summary>
    /// Titles and descriptions are base64 (UTF-8) and times come both as the panel's text and as
    /// unix timestamps in strings, as the protocol sends them. Listings keep the order the data
    /// holds them in: a panel promises no start order.
    /// </summary>
    private JsonObject ShortEpg(string streamId)
    {
        var stream = Stored("live_streams").FirstOrDefault(e => Id(e["stream_id"]) == streamId);
        var listings = new JsonArray();
        foreach (var entry in (data["epg"]?[streamId] as JsonArray ?? []).OfType<JsonNode>())
        {
            var start = DateTimeOffset.Parse(entry["start"]!.ToString(), CultureInfo.InvariantCulture).ToUniversalTime();
            var end = DateTimeOffset.Parse(entry["end"]!.ToString(), CultureInfo.InvariantCulture).ToUniversalTime();
            listings.Add(new JsonObject
            {
                ["epg_id"] = stream?["epg_channel_id"]?.DeepClone(), ["channel_id"] = stream?["epg_channel_id"]?.DeepClone(), ["lang"] = "",
                ["title"] = Base64(entry["title"]), ["description"] = Base64(entry["description"]),
                ["start"] = start.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), ["end"] = end.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                ["start_timestamp"] = start.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture), ["stop_timestamp"] = end.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)
            });
        }
        return new() { ["epg_listings"] = listings };
    }
    private static string Base64(JsonNode? text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text?.ToString() ?? ""));
}
