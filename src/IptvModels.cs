namespace BrineNor.Windows;

using System.Collections.Generic;

public sealed record Catalog(IReadOnlyList<Category> Categories, IReadOnlyList<CatalogItem> Items);
public sealed record CatalogDetails(CatalogItem Item, IReadOnlyList<CatalogItem> Episodes);
public sealed record AccessResult(AccessState State, string Message, Account? Account = null, string? Token = null);
public sealed record PlaybackPreference(string StreamId, bool Hls);

public sealed class DeviceSession
{
    public string InstallationId { get; set; } = "";
    public string Secret { get; set; } = "";
    public string? Token { get; set; }
    public string? AccountFingerprint { get; set; }
    public int PreferredQualityRank { get; set; }
    public HashSet<string> Favorites { get; set; } = [];
    /// <summary>
    /// Progress, Durations and Recent map a string key to a long value; Watched is kept as a
    /// separate set beside them.
    /// </summary>
    public Dictionary<string, long> Progress { get; set; } = [];
    public Dictionary<string, long> Durations { get; set; } = [];
    public HashSet<string> Watched { get; set; } = [];
    public Dictionary<string, long> Recent { get; set; } = [];
    /// <summary>
    /// Holds one stream id and HLS flag per key.
    /// </summary>
    public Dictionary<string, PlaybackPreference> StableStreams { get; set; } = [];
    /// <summary>
    /// New sessions start at a volume of 80 until a saved value replaces it.
    /// </summary>
    public int Volume { get; set; } = 80;
}

public enum ContentKind { Live, Movie, Series, Episode }
public enum AccessState { Waiting, Denied, Ready }
public enum VideoSizingMode { Fit, Fill, Stretch, Original }

public sealed record Account(string Server, string Username, string Password);
public sealed record Category(string Id, string Name);

public sealed record CatalogItem(string Id, string Title, ContentKind Kind, string CategoryId, string CategoryName, string Extension, string Plot)
{
    /// <summary>
    /// Set by LiveCatalog.Build on a grouped channel; its Key then differs from every variant's key.
    /// </summary>
    public string? ChannelKey { get; init; }
    public string[] Groups { get; init; } = [];
    public CatalogItem[] Variants { get; init; } = [];
    public bool SuppressedRegion { get; init; }
    /// <summary>
    /// The provider's stream address without the container; StreamUrl adds the current Extension,
    /// so "item with { Extension = … }" plays another container. Empty for demo items.
    /// </summary>
    public string StreamBase { get; init; } = "";
    public string PosterUrl { get; init; } = "";
    public string BackdropUrl { get; init; } = "";
    public string Year { get; init; } = "";
    public string Genre { get; init; } = "";
    public string Duration { get; init; } = "";
    public string Rating { get; init; } = "";
    public string Cast { get; init; } = "";
    public string Director { get; init; } = "";
    public string TrailerUrl { get; init; } = "";
    public int EpisodeNumber { get; init; }

    public string Key => ChannelKey is null ? $"{Kind}:{Id}" : "channel:" + ChannelKey;
    public string StreamUrl => StreamBase.Length == 0 ? "" : $"{StreamBase}.{Extension}";
    public string EpisodeLabel => EpisodeNumber > 0 ? $"Episódio {EpisodeNumber} · {Title}" : Title;
    public string Badge => Kind switch
    {
        ContentKind.Live => "AO VIVO",
        ContentKind.Movie => "FILME",
        ContentKind.Series => "SÉRIE",
        _ => "EPISÓDIO"
    };
    public string Caption => string.Join(" · ", new[] { CategoryName, Year }.Where(s => s.Length > 0));
    /// <summary>
    /// Whether a key is a favourite; the window points it at its session's favourites.
    /// </summary>
    public static Func<string, bool> IsFavorite { get; set; } = _ => false;
    /// <summary>
    /// Bound by the star of the channel list; WPF converts the text to a Visibility.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string FavoriteVisibility => IsFavorite(Key) ? "Visible" : "Collapsed";
}

public sealed record HomeRail(string Name, CatalogItem[] Items);
public sealed record PosterRow(CatalogItem[] Items);
public sealed record EpisodeDisplay(CatalogItem Item, string Label, string Plot, int Progress, string Status, string Action);
