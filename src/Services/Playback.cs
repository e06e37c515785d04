/*
 * Wraps one LibVLC media player so that every operation on it runs one at a time on the thread
 * pool behind a single-permit semaphore. Callers tag each call with a request number. PlayAsync,
 * StopAsync and DisposeAsync publish that number in latestRequest before they wait, so a call
 * already queued behind them finds it no longer matches and does nothing. activeRequest records
 * whose media was started, and the state and buffering events carry it so listeners can ignore
 * events from superseded playback. ReadAsync is polled for snapshots and applies a pending resume
 * position once the media length is known.
 */
using System.Threading;
using LibVLCSharp.Shared;

namespace BrineNor.Windows.Services;

public sealed record PlaybackSnapshot(long Time, long Length, float Position, bool Seekable, bool Playing, VLCState State);

public sealed class PlaybackEngine
{
    /// <summary>
    /// One permit: initialization, play, stop, reads, commands and disposal never touch the player
    /// concurrently.
    /// </summary>
    readonly SemaphoreSlim gate = new(1, 1);
    LibVLC? vlc;
    MediaPlayer? player;
    /// <summary>
    /// Written with Interlocked before waiting on the gate and read with Volatile inside it, so a
    /// newer request is visible to work that is already queued.
    /// </summary>
    int latestRequest;
    /// <summary>
    /// Set only under the gate, immediately before media starts. Event handlers read it so that
    /// each event names the request it belongs to.
    /// </summary>
    int activeRequest;
    /// <summary>
    /// Resume position in milliseconds. It is consumed by the first ReadAsync that sees seekable
    /// media with a known length.
    /// </summary>
    long resumeAt;
    bool disposed;
    public event Action<int, VLCState>? StateChanged;
    public event Action<int, float>? BufferingChanged;

    public async Task<MediaPlayer?> InitializeAsync(CancellationToken ct)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try { return await Task.Run(Initialize).ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Idempotent: it returns the existing player, or null after disposal. Handlers are attached
    /// once, when the player is created.
    /// </summary>
    MediaPlayer? Initialize()
    {
        if (disposed) return null;
        if (player != null) return player;
        Core.Initialize();
        vlc = new LibVLC("--no-video-title-show", "--quiet");
        player = new MediaPlayer(vlc) { EnableHardwareDecoding = true, EnableKeyInput = false, EnableMouseInput = false };
        player.Opening += (_, _) => Signal(VLCState.Opening);
        // The buffering cache value is clamped to 0–100 before it is forwarded.
        player.Buffering += (_, args) => BufferingChanged?.Invoke(Volatile.Read(ref activeRequest), Math.Clamp(args.Cache, 0f, 100f));
        player.Playing += (_, _) => Signal(VLCState.Playing);
        player.Paused += (_, _) => Signal(VLCState.Paused);
        player.EncounteredError += (_, _) => Signal(VLCState.Error);
        player.EndReached += (_, _) => Signal(VLCState.Ended);
        return player;
    }

    public async Task<MediaPlayer?> PlayAsync(int request, Uri uri, int volume, long resume, CancellationToken ct, int networkCachingMs = 1500)
    {
        // Published before waiting, so an earlier PlayAsync still queued on the gate sees the
        // change and returns null.
        Interlocked.Exchange(ref latestRequest, request);
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                if (disposed || request != Volatile.Read(ref latestRequest) || ct.IsCancellationRequested) return null;
                Initialize();
                // The request is checked again after Stop, because a newer request may arrive
                // while the previous media is stopping.
                player!.Stop();
                if (request != Volatile.Read(ref latestRequest) || ct.IsCancellationRequested) return null;
                // Set before Play, so the Opening and Playing events raised by this media carry
                // this request number.
                activeRequest = request; resumeAt = resume;
                player.Volume = volume;
                using var media = new Media(vlc!, uri);
                // Caching is clamped to the 500–10000 range. For example, 200 becomes 500 and
                // 20000 becomes 10000.
                media.AddOption($":network-caching={Math.Clamp(networkCachingMs, 500, 10000)}");
                media.AddOption($":http-user-agent={AppInfo.UserAgent}");
                // A failed start is reported through the same StateChanged path as a player error.
                if (!player.Play(media)) Signal(VLCState.Error);
                return player;
            }).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }

    void Signal(VLCState state) => StateChanged?.Invoke(Volatile.Read(ref activeRequest), state);
    /// <summary>
    /// Takes no cancellation token. It stops the player only if no newer request has been published
    /// since this call.
    /// </summary>
    public async Task StopAsync(int request)
    {
        Interlocked.Exchange(ref latestRequest, request);
        await gate.WaitAsync().ConfigureAwait(false);
        try { await Task.Run(() => { if (!disposed && request == Volatile.Read(ref latestRequest)) player?.Stop(); }).ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    public async Task<PlaybackSnapshot?> ReadAsync()
    {
        // A zero timeout makes a poll return null at once when the gate is busy, instead of
        // queueing behind a slow play.
        if (!await gate.WaitAsync(0).ConfigureAwait(false)) return null;
        try
        {
            return await Task.Run(() =>
            {
                if (disposed || player == null) return null;
                var length = player.Length;
                var seekable = player.IsSeekable;
                if (resumeAt > 0 && seekable && length > 0)
                {
                    // Resume applies only if it lands more than 10 s before the end. With a length
                    // of 600000, a resume at 595000 is skipped. It is cleared either way, so it is
                    // tried only once.
                    if (resumeAt < length - 10_000) player.Time = resumeAt;
                    resumeAt = 0;
                }
                return new PlaybackSnapshot(player.Time, length, player.Position, seekable, player.IsPlaying, player.State);
            }).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }

    public Task PauseAsync(int request) => CommandAsync(request, p => p.Pause());
    public Task VolumeAsync(int request, int volume) => CommandAsync(request, p => p.Volume = volume);
    public Task SeekAsync(int request, float position) => CommandAsync(request, p => { if (p.IsSeekable) p.Position = Math.Clamp(position, 0, 1); });
    public Task VideoSizingAsync(int request, VideoSizingMode mode, int width, int height) => CommandAsync(request, player =>
    {
        // The value is "width:height" only when both are positive. Null clears the aspect or crop
        // setting.
        var geometry = width > 0 && height > 0 ? $"{width}:{height}" : null;
        // A scale of 1 shows the video at its native size. A scale of 0 lets LibVLC fit it to the
        // window.
        player.Scale = mode == VideoSizingMode.Original ? 1 : 0;
        player.AspectRatio = mode == VideoSizingMode.Stretch ? geometry : null;
        player.CropGeometry = mode == VideoSizingMode.Fill ? geometry : null;
    });

    public async Task<PlayerTracks> ReadTracksAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                // With no player, the result is empty lists and -1 as the selected track ids.
                if (disposed || player == null) return new PlayerTracks([], -1, [], -1, 0);
                var audio = (player.AudioTrackDescription ?? []).Select(t => new PlayerTrack(t.Id, t.Name)).ToArray();
                var subtitles = (player.SpuDescription ?? []).Select(t => new PlayerTrack(t.Id, t.Name)).ToArray();
                return new PlayerTracks(audio, player.AudioTrack, subtitles, player.Spu, player.SpuDelay);
            }).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }
    public Task SelectAudioTrackAsync(int request, int id) => CommandAsync(request, p => p.SetAudioTrack(id));
    public Task SelectSubtitleTrackAsync(int request, int id) => CommandAsync(request, p => p.SetSpu(id));
    public Task SubtitleDelayAsync(int request, long microseconds) => CommandAsync(request, p => p.SetSpuDelay(microseconds));
    async Task CommandAsync(int request, Action<MediaPlayer> command)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        // The command runs only when the request is both the latest published and the one whose
        // media started. Commands for superseded or not-yet-started playback are dropped.
        try { await Task.Run(() => { if (!disposed && player != null && request == Volatile.Read(ref latestRequest) && request == activeRequest) command(player); }).ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    public async Task DisposeAsync()
    {
        // int.MaxValue makes every queued request compare unequal. The disposed flag makes a
        // second call a no-op.
        Interlocked.Exchange(ref latestRequest, int.MaxValue);
        await gate.WaitAsync().ConfigureAwait(false);
        try { await Task.Run(() => { if (disposed) return; disposed = true; player?.Stop(); player?.Dispose(); vlc?.Dispose(); }).ConfigureAwait(false); }
        finally { gate.Release(); }
    }
}
