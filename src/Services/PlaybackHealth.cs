/*
 * Decides from periodic observations whether playback has stalled. Pauses reset the clock, and
 * only a change in position while playing counts as progress.
 */
namespace BrineNor.Windows.Services;

/// <summary>Detecta silêncio da decodificação sem confundir buffering ou pausa com travamento.</summary>
public sealed class PlaybackHealth(DateTime now, TimeSpan? stallAfter = null)
{
    /// <summary>
    /// The default is 15 seconds when no threshold is given.
    /// </summary>
    readonly TimeSpan stallThreshold = stallAfter ?? TimeSpan.FromSeconds(15);
    long? lastTime;
    DateTime lastProgress = now;
    DateTime? stableSince;

    public bool Observe(DateTime now, long time, bool playing, bool paused, bool buffering)
    {
        if (paused)
        {
            lastProgress = now;
            lastTime = time;
            stableSince = null;
            return false;
        }
        if (playing && time > 0 && time != lastTime)
        {
            lastProgress = now;
            stableSince ??= now;
        }
        if (!playing) stableSince = null;
        lastTime = time;
        // Buffering without progress also counts toward a stall. For example, if time sticks at
        // 42000 while playing, this returns true 15 s after the last change.
        return (playing || buffering) && now - lastProgress >= stallThreshold;
    }

    /// <summary>Thirty seconds of continuous decoding proves the current variant.</summary>
    public bool IsStable(DateTime now)
        => stableSince is { } since && now - since >= TimeSpan.FromSeconds(30) && now - lastProgress < TimeSpan.FromSeconds(3);
}
