namespace BrineNor.Windows.Services;

/// <summary>
/// Sizes the update download's reads and spaces its retries. The size only ever shrinks: each
/// attempt allocates its buffer once at the size it begins with and keeps reading into it.
/// </summary>
public sealed class StableDownloadScheduler(int bufferBytes)
{
    const int MinimumBufferBytes = 16 * 1024;

    public int RecommendedBufferBytes { get; private set; } = bufferBytes;

    /// <summary>
    /// A slow line gets reads of about a quarter second of its measured rate, so a single read
    /// never waits long for bytes. How far the download is does not change the size.
    /// </summary>
    public void Observe(long bytesPerSecond, double fractionComplete) => Shrink(bytesPerSecond / 4);

    public void OnStall() => Shrink(RecommendedBufferBytes / 2);

    /// <summary>One more second per failed attempt, at most ten.</summary>
    public int RetryDelayMilliseconds(int attempt) => Math.Min(10_000, 1_000 * attempt);

    void Shrink(long wanted) => RecommendedBufferBytes = (int)Math.Min(RecommendedBufferBytes, Math.Max(MinimumBufferBytes, wanted));
}
