/*
 * Caches one gzip-compressed JSON file per content kind, tagged with a schema number, account key
 * and save time. A single semaphore serializes reads, writes and clears within one instance. A
 * read returns null for a file that is missing, stale, from another account or unreadable, so the
 * caller falls back to fetching. Writes go to a temp file that then replaces the target.
 */
using System.IO.Compression;
using System.Text.Json;

namespace BrineNor.Windows.Services;

public sealed class CatalogCache
{
    private sealed record Entry(int Schema, string AccountKey, DateTimeOffset SavedAt, Category[] Categories, CatalogItem[] Items);

    private readonly string folder;
    private readonly SemaphoreSlim gate;
    public CatalogCache(string? directory = null) { folder = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORROVIO IPTV", "catalogs"); gate = new(1, 1); }

    public async Task<Catalog?> ReadAsync(ContentKind kind, string accountKey, CancellationToken ct)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        // IO, format, JSON and access errors count as a miss. Other exceptions, including
        // cancellation, propagate after the gate is released.
        try
        {
            var path = Path.Combine(folder, kind + ".json.gz"); if (!File.Exists(path)) return null;
            await using var file = File.OpenRead(path); await using var gzip = new GZipStream(file, CompressionMode.Decompress);
            var entry = await JsonSerializer.DeserializeAsync<Entry>(gzip, cancellationToken: ct).ConfigureAwait(false);
            // For example, a file saved 7 hours ago exceeds the 6-hour limit and yields null. The
            // schema must be 2, the value WriteAsync stores.
            if (entry is null || entry.Schema != 2 || entry.AccountKey != accountKey || DateTimeOffset.UtcNow - entry.SavedAt > TimeSpan.FromHours(6) || entry.Categories is null || entry.Items is null) return null;
            // Adult items are filtered out on every read, while categories are returned
            // unfiltered.
            return new Catalog(entry.Categories, entry.Items.Where(i => !ContentPolicy.IsAdult(i.CategoryName, i.Title)).ToArray());
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException or UnauthorizedAccessException) { return null; }
        finally { gate.Release(); }
    }
    public async Task WriteAsync(ContentKind kind, string accountKey, Catalog catalog, CancellationToken ct)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(folder); var path = Path.Combine(folder, kind + ".json.gz"); var temp = path + ".tmp";
            await using (var file = File.Create(temp)) await using (var gzip = new GZipStream(file, CompressionLevel.Fastest))
            {
                var entry = new Entry(2, accountKey, DateTimeOffset.UtcNow, catalog.Categories.ToArray(), catalog.Items.ToArray());
                await JsonSerializer.SerializeAsync(gzip, entry, cancellationToken: ct).ConfigureAwait(false);
            }
            // The check runs after the gzip stream is closed and flushed, so a cancelled write
            // never replaces the cached file. The leftover .tmp file is removed by ClearAsync.
            ct.ThrowIfCancellationRequested(); File.Move(temp, path, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return; }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Deletes the final and temp file for each of the three kinds. An IO or access error stops the
    /// loop and leaves later files in place.
    /// </summary>
    public async Task ClearAsync() { await gate.WaitAsync().ConfigureAwait(false); try { foreach (var kind in new[] { ContentKind.Live, ContentKind.Movie, ContentKind.Series })
            foreach (var extension in new[] { ".json.gz", ".json.gz.tmp" }) File.Delete(Path.Combine(folder, kind + extension)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return; } finally { gate.Release(); } }
}
