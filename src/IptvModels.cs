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
