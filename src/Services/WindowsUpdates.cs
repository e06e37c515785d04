/*
 * Fetches a signed update manifest, checks its RSA signature against an embedded public key, and
 * validates its fields before an update is offered. CheckAsync downloads the envelope with up to
 * three attempts and passes it to Verify. PrepareAsync re-checks the package URL, downloads the
 * archive with range resumption in DownloadResilientAsync, and compares its SHA-256 with the
 * signed hash. ExtractValidated then unpacks it into a fresh version folder. Both HTTP clients
 * disable redirects, so AllowedUrl's rules apply to the URL actually fetched, and the temporary
 * download is deleted when preparation ends.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrineNor.Windows.Services;
public sealed class WindowsUpdates
{
    public const string Feed = "https://www.norrovio.example/downloads/windows/update.json";
    /// <summary>
    /// Lets JSON property names differ in case from the record properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Payload is base64 of the update JSON bytes, and Signature is base64 of an RSA PKCS#1 v1.5
    /// SHA-256 signature over exactly those bytes.
    /// </summary>
    private sealed record Envelope(string Payload, string Signature);
    /// <summary>
    /// Returns null for every rejection instead of throwing, so callers only need a null check.
    /// </summary>
    public static WindowsUpdate? Verify(string envelopeJson, string publicKey, int installedVersion)
    {
        try
        {
            // A JSON literal null deserializes to null, and reading its Payload then throws
            // NullReferenceException, which the filter below turns into null.
            var envelope = JsonSerializer.Deserialize<Envelope>(envelopeJson, Json)!;
            var payload = Convert.FromBase64String(envelope.Payload);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKey);
            // The signature is checked on the raw decoded bytes before parsing, so the update
            // fields are only ever read from signed content.
            if (!rsa.VerifyData(payload, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return null;
            var update = JsonSerializer.Deserialize<WindowsUpdate>(payload, Json)!;
            // Example: installed 41, VersionCode 42, VersionName "1.4.2", 64 hex digits and 80 MB
            // pass. VersionCode 41 gives null, so the installed version is never offered again.
            // The size cap is 536,870,912 bytes.
            return update.Platform == "windows-x64" && update.VersionCode > installedVersion && Regex.IsMatch(update.VersionName, @"^\d+\.\d+\.\d+$") && Regex.IsMatch(update.Sha256, @"^[a-fA-F0-9]{64}$") && update.SizeBytes is > 0 and <= 512L * 1024 * 1024 && AllowedUrl(update.PackageUrl) ? update : null;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or CryptographicException or ArgumentException or NullReferenceException) { return null; }
    }
    /// <summary>
    /// Requires https on port 443, no user info, one of the two hosts, and a path under
    /// /downloads/windows/ ending in .zip with any case. A URL with port 8443 fails.
    /// </summary>
    public static bool AllowedUrl(string url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.Port == 443 && uri.UserInfo.Length == 0 && uri.Host is "www.norrovio.example" or "norrovio.example" && uri.AbsolutePath.StartsWith("/downloads/windows/", StringComparison.Ordinal) && uri.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
    public async Task<WindowsUpdate?> CheckAsync(CancellationToken ct)
    {
        // Only 5xx statuses and the caught exception types are retried, after 500 ms and then 1000
        // ms.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                // With redirects off, a 3xx is not a success status, so it returns null at once.
                using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(12) };
                using var response = await http.GetAsync(Feed, ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) { if (attempt < 3 && (int)response.StatusCode >= 500) { await Task.Delay(500 * attempt, ct).ConfigureAwait(false); continue; } return null; }
                var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // Length counts characters, checked after the whole body is read. Anything over
                // 65,536 is rejected.
                if (json.Length > 64 * 1024) return null;
                using var stream = typeof(WindowsUpdates).Assembly.GetManifestResourceStream("BrineNor.Windows.Assets.windows-update-public.pem")!;
                using var reader = new StreamReader(stream);
                return Verify(json, await reader.ReadToEndAsync(ct).ConfigureAwait(false), AppInfo.VersionCode);
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
            {
                // A client Timeout surfaces as an OperationCanceledException and is retried. A
                // cancelled caller token returns null instead of throwing.
                if (ct.IsCancellationRequested || attempt == 3) return null;
                await Task.Delay(500 * attempt, ct).ConfigureAwait(false);
            }
        }
        return null;
    }
    /// <summary>
    /// Returns the full path of the application executable found inside the extracted package.
    /// </summary>
    public async Task<string> PrepareAsync(WindowsUpdate update, IProgress<int>? progress, CancellationToken ct)
    {
        // Checks the URL again so this method does not depend on Verify having been called.
        if (!AllowedUrl(update.PackageUrl)) throw new InvalidDataException("Origem inválida.");
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORROVIO IPTV", "versions");
        Directory.CreateDirectory(folder);
        // A fresh GUID name keeps concurrent preparations apart, and it means the first download
        // attempt starts from zero bytes.
        var temporary = Path.Combine(folder, $"download-{Guid.NewGuid():N}.tmp");
        try
        {
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(2) };
            // Reassigning ct applies the 25-minute cap to the download, hashing and extraction.
            // Once this token is cancelled, the retry filter in DownloadResilientAsync no longer
            // matches, so the exception propagates.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromMinutes(25)); ct = timeout.Token;
            await DownloadResilientAsync(http, update, temporary, progress, ct).ConfigureAwait(false);
            await using (var input = File.OpenRead(temporary))
            {
                // FixedTimeEquals also returns false when the lengths differ. FromHexString
                // accepts upper and lower case.
                if (!CryptographicOperations.FixedTimeEquals(await SHA256.HashDataAsync(input, ct).ConfigureAwait(false), Convert.FromHexString(update.Sha256))) throw new InvalidDataException("Verificação do arquivo falhou.");
            }
            // Version code plus a new GUID gives a new folder each time, which ExtractToFile with
            // overwrite false relies on.
            var destination = Path.Combine(folder, update.VersionCode + "-" + Guid.NewGuid().ToString("N"));
            await Task.Run(() => ExtractValidated(temporary, destination, ct), ct).ConfigureAwait(false);
            // The first executable name is preferred and the second is a fallback. SingleOrDefault
            // throws if either name occurs more than once in the tree.
            return Directory.EnumerateFiles(destination, "NORROVIO IPTV.exe", SearchOption.AllDirectories).SingleOrDefault() ?? Directory.EnumerateFiles(destination, "BRINENOR.exe", SearchOption.AllDirectories).SingleOrDefault() ?? throw new InvalidDataException("Aplicativo NORROVIO IPTV ausente no pacote.");
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Appends to the destination file across up to 20 attempts, resuming with a Range request from
    /// the current file length. The scheduler supplies buffer size and retry delays and is fed
    /// throughput samples.
    /// </summary>
    private static async Task DownloadResilientAsync(HttpClient http, WindowsUpdate update, string destination, IProgress<int>? progress, CancellationToken ct)
    {
        const int bufferBytes = 512 * 1024;
        const int maximumAttempts = 20;
        long existing = 0;
        if (File.Exists(destination)) existing = new FileInfo(destination).Length;
        // A file longer than the expected size cannot be a prefix of the package, so it is
        // discarded.
        if (existing > update.SizeBytes) { File.Delete(destination); existing = 0; }
        var scheduler = new StableDownloadScheduler(bufferBytes);
        for (var attempt = 1; attempt <= maximumAttempts; attempt++)
        {
            HttpRequestMessage? request = null; HttpResponseMessage? response = null; Stream? source = null; FileStream? output = null;
            try
            {
                request = new HttpRequestMessage(HttpMethod.Get, update.PackageUrl);
                if (existing > 0) request.Headers.Range = new RangeHeaderValue(existing, null);
                response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                // A server that ignores Range answers 200 with the whole body, and appending that
                // would corrupt the file. The file is deleted and the next attempt starts from
                // zero.
                if (existing > 0 && response.StatusCode != HttpStatusCode.PartialContent) { File.Delete(destination); existing = 0; throw new HttpRequestException("Servidor recusou a continuação."); }
                // 5xx and any other failure status from EnsureSuccessStatusCode surface as
                // HttpRequestException, which is retried.
                if ((int)response.StatusCode is >= 500) throw new HttpRequestException("Servidor temporariamente indisponível.");
                response.EnsureSuccessStatusCode();
                if (update.SizeBytes <= existing) return;
                source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                // Example: SizeBytes 100 MB, 40 MB on disk and no Content-Length give declared =
                // 60 MB.
                long declared = (response.Content.Headers.ContentLength ?? 0) > 0 ? response.Content.Headers.ContentLength!.Value : update.SizeBytes - existing;
                if (source.CanSeek) declared = Math.Min(declared, source.Length - source.Position);
                // An InvalidDataException here is not retried, because the catch rethrows that
                // type at once.
                if (declared <= 0 || declared > update.SizeBytes - existing) throw new InvalidDataException("Tamanho da resposta inválido.");
                output = new FileStream(destination, FileMode.Append, FileAccess.Write, FileShare.Read, 128 * 1024, FileOptions.Asynchronous);
                var buffer = new byte[scheduler.RecommendedBufferBytes]; long total = 0; long lastNotify = 0; var lastPercent = -1;
                var started = Environment.TickCount64; long measuredBytes = 0; var measurementStarted = started;
                while (total < declared)
                {
                    var requestedSegment = (int)Math.Min(scheduler.RecommendedBufferBytes, declared - total);
                    // A read stalled for two minutes cancels only through this limit. The caller
                    // token is not cancelled, so the retry filter matches and the next attempt
                    // resumes.
                    using var limit = new CancellationTokenSource(TimeSpan.FromMinutes(2));
                    using var cancel = CancellationTokenSource.CreateLinkedTokenSource(ct, limit.Token);
                    var count = await source.ReadAsync(buffer.AsMemory(0, requestedSegment), cancel.Token).ConfigureAwait(false);
                    // A stream that ends early raises InvalidDataException, which ends the
                    // download without further attempts.
                    if (count <= 0) throw new InvalidDataException("Download interrompido antes da conclusão.");
                    await output.WriteAsync(buffer.AsMemory(0, count), ct).ConfigureAwait(false); total += count; measuredBytes += count;
                    // Reports at most every 262,144 bytes and at segment end, capped at 99.
                    // Example: 500,000 of 1,000,000 bytes reports 50, and completion reports 99.
                    if (total - lastNotify >= 262144 || total == declared) { lastNotify = total; var percent = (int)Math.Min(100, existing + total >= update.SizeBytes ? 99 : (existing + total) * 100 / update.SizeBytes); if (percent != lastPercent) { progress?.Report(percent); lastPercent = percent; } }
                    var now = Environment.TickCount64;
                    // Samples throughput at least every 750 ms, alongside the share of the package
                    // appended during this attempt.
                    if (now - measurementStarted >= 750)
                    {
                        var milliseconds = Math.Max(1L, now - measurementStarted);
                        // Example: 3,000,000 bytes over 1,500 ms gives 2,000,000 bytes per second.
                        var bytesPerSecond = (long)Math.Min(long.MaxValue, measuredBytes * 1000 / milliseconds);
                        scheduler.Observe(bytesPerSecond, Math.Min(1d, (double)(output.Length - existing) / update.SizeBytes));
                        measurementStarted = now; measuredBytes = 0;
                    }
                }
                // A short 206 range is accepted here, and missing bytes are caught later by the
                // hash check. A short 200 body is an error.
                if ((declared < (update.SizeBytes - existing)) && response.StatusCode != HttpStatusCode.PartialContent) throw new InvalidDataException("Resposta incompleta.");
                return;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && ex is HttpRequestException or IOException or InvalidDataException or OperationCanceledException)
            {
                // Recomputes the resume point from the file length before the next attempt.
                existing = File.Exists(destination) ? new FileInfo(destination).Length : 0;
                if (existing > update.SizeBytes) { File.Delete(destination); existing = 0; }
                scheduler.OnStall();
                // Exhausted attempts and invalid data both end here, wrapping the cause.
                if (attempt == maximumAttempts || ex is InvalidDataException) throw new InvalidDataException("Download incompleto após tentativas seguras.", ex);
                await Task.Delay(scheduler.RetryDelayMilliseconds(attempt), ct).ConfigureAwait(false);
            }
            finally { output?.Dispose(); source?.Dispose(); response?.Dispose(); request?.Dispose(); }
        }
    }
    /// <summary>
    /// Validates every entry before writing anything, then extracts in a second pass.
    /// </summary>
    public static void ExtractValidated(string archivePath, string destination, CancellationToken ct)
    {
        // The trailing separator stops the prefix check from accepting a sibling folder such as
        // one named with a "2" suffix.
        var root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(archivePath);
        // Limits entry count to 10,000 and the summed uncompressed sizes declared by the archive
        // to 2,147,483,648 bytes.
        if (archive.Entries.Count > 10000 || archive.Entries.Sum(e => e.Length) > 2147483648L) throw new InvalidDataException("Pacote excedeu o limite.");
        var planned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested(); var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
            // Rejects paths outside the root, names with a colon, Unix symlink entries (mode
            // 0xA000 in the high attribute bits) and names that collide ignoring case.
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase) || entry.FullName.Contains(':') || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000 || !planned.Add(target)) throw new InvalidDataException("Caminho inválido no pacote.");
        }
        Directory.CreateDirectory(root);
        foreach (var entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested(); var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
            // Names ending in a separator are directory entries and produce no file.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\')) Directory.CreateDirectory(target);
            else { Directory.CreateDirectory(Path.GetDirectoryName(target)!); entry.ExtractToFile(target, false); }
        }
    }
}
