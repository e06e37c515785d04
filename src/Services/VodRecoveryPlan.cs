namespace BrineNor.Windows.Services;

/// <summary>On-demand titles occasionally close upstream while keeping the same URL valid. A bounded
/// rotation through the explicit extension first, then the common containers, gives recovery real options
/// without turning an unsupported title into an infinite player spinner.</summary>
public sealed class VodRecoveryPlan
{
    readonly CatalogItem[] attempts;
    int position;
    bool reconnected;

    public CatalogItem Current => attempts[position];
    /// <summary>
    /// One more than the formats because the first MoveNext only reconnects to the same URL.
    /// </summary>
    public int TotalTries => attempts.Length + 1;
    public int CurrentTry { get; private set; } = 1;

    public VodRecoveryPlan(CatalogItem item)
    {
        if (item.Kind is not (ContentKind.Movie or ContentKind.Episode)) throw new ArgumentException("A recuperação VOD aceita apenas filmes e episódios.", nameof(item));
        // The title's own extension comes first, blanks and duplicates in any case are dropped,
        // and at most three formats are kept; for example "mkv" gives mkv, mp4, ts.
        attempts = new[] { item.Extension, "mp4", "mkv", "ts" }
            .Where(extension => !string.IsNullOrWhiteSpace(extension))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(3)
            .Select(extension => item with { Extension = extension })
            .ToArray();
    }

    public bool MoveNext()
    {
        // The first failure retries the same format once before switching.
        if (!reconnected) { reconnected = true; CurrentTry++; return true; }
        // Returns false when formats run out, so the spinner ends instead of looping.
        if (position + 1 >= attempts.Length) return false;
        position++; CurrentTry++;
        return true;
    }
}
