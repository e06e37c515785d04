namespace BrineNor.Windows.Services;

public sealed record PlaybackAttempt(CatalogItem Source, bool Hls);

/// <summary>Turns a health callback into a failover ladder. Live tries up to three provider variants,
/// each over both ordinary media and HLS.</summary>
public sealed class LiveRecoveryPlan
{
    readonly PlaybackAttempt[] attempts;
    int position;
    bool reconnected;

    public PlaybackAttempt Current => attempts[position];
    /// <summary>
    /// The extra try is the reconnect to the first attempt.
    /// </summary>
    public int TotalTries => attempts.Length + 1;

    public LiveRecoveryPlan(CatalogItem channel, PlaybackPreference? preferred = null, int preferredQualityRank = 0)
    {
        // A channel without variants is treated as its own single variant.
        var distinct = channel.Variants.Length == 0 ? [channel] : channel.Variants;
        // Variants matching the preferred quality rank come first, then higher quality, then the
        // preferred stream id; at most three are kept, giving up to six attempts.
        attempts = distinct.DistinctBy(v => v.Id)
            .OrderBy(v => preferredQualityRank > 0 && LiveCatalog.Quality(v.Title) != preferredQualityRank)
            .ThenByDescending(v => LiveCatalog.Quality(v.Title))
            .ThenBy(v => v.Id != preferred?.StreamId)
            .Take(3)
            .SelectMany(v =>
            {
                // The preferred variant starts with the format it last used; others try ordinary
                // media before HLS.
                var preferHls = v.Id == preferred?.StreamId && preferred.Hls;
                return new[] { new PlaybackAttempt(v, preferHls), new PlaybackAttempt(v, !preferHls) };
            })
            .ToArray();
    }

    public bool MoveNext()
    {
        // A bounded buffering window often hides a recoverable route change. Try the same
        // variant once more before descending to an equivalent source or lower quality.
        if (!reconnected) { reconnected = true; return true; }
        // Returns false once every attempt is used, ending recovery.
        if (position + 1 >= attempts.Length) return false;
        position++;
        return true;
    }
}
