using System.Collections.Concurrent;
using BrineNor.Windows.Services;
using LibVLCSharp.Shared;
using Xunit;

namespace BrineNor.Windows.Tests;

/// <summary>
/// The real PlaybackEngine on the system's libvlc, playing a WAV the test writes. One class, so its
/// tests never drive two players at once.
/// </summary>
public sealed class PlaybackEngineTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("playback-").FullName;
    readonly PlaybackEngine engine = new();
    readonly ConcurrentQueue<(int Request, VLCState State)> states = new();

    public PlaybackEngineTests() => engine.StateChanged += (request, state) => states.Enqueue((request, state));

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>20 s of 8 kHz 8-bit mono silence: long enough for a resume point before the last 10 s.</summary>
    Uri Wav()
    {
        const int size = 8000 * 20;
        var path = Path.Combine(folder, "silence.wav");
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8); writer.Write(36 + size); writer.Write("WAVEfmt "u8);
        writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(8000); writer.Write(8000); writer.Write((short)1); writer.Write((short)8);
        writer.Write("data"u8); writer.Write(size); writer.Write(Enumerable.Repeat((byte)128, size).ToArray());
        return new Uri(path);
    }

    async Task<PlaybackSnapshot> Until(Func<PlaybackSnapshot, bool> done)
    {
        PlaybackSnapshot? last = null;
        for (var deadline = DateTime.UtcNow.AddSeconds(3); DateTime.UtcNow < deadline; await Task.Delay(50))
        {
            if ((last = await engine.ReadAsync() ?? last) is { } snapshot && done(snapshot)) return snapshot;
        }
        throw new TimeoutException($"Último estado: {last}");
    }

    [Fact]
    public async Task PlaysToPlayingAppliesResumeThenStopsAndDisposes()
    {
        var uri = Wav();
        Assert.NotNull(await engine.PlayAsync(1, uri, 50, 6000, CancellationToken.None));
        // Three seconds of real playing could not reach 6 s: only the resume gets there.
        var resumed = await Until(s => s.Playing && s.Time >= 6000);
        Assert.Equal(20_000, resumed.Length, 100d);
        Assert.True(resumed.Seekable);
        Assert.Contains((1, VLCState.Playing), states);

        // A resume within the last 10 s is dropped: playback starts from the beginning.
        await engine.PlayAsync(2, uri, 50, 12_000, CancellationToken.None);
        await Until(s => s.Playing && s.Length > 0);
        Assert.InRange((await Until(_ => true)).Time, 0, 5000);

        await engine.StopAsync(3);
        Assert.Equal(VLCState.Stopped, (await Until(s => !s.Playing)).State);
        await engine.DisposeAsync();
        Assert.Null(await engine.ReadAsync());
        Assert.Null(await engine.PlayAsync(4, uri, 50, 0, CancellationToken.None));
    }

    [Fact]
    public async Task StaleRequestAndCommandsAimedAtItAreIgnored()
    {
        var uri = Wav();
        await engine.PlayAsync(1, uri, 50, 0, CancellationToken.None);
        await Until(s => s.Playing);
        // Request 2 is overtaken by 3 while it waits for (or stops) the player, so it must load nothing.
        var older = engine.PlayAsync(2, uri, 50, 0, CancellationToken.None);
        var newer = engine.PlayAsync(3, uri, 50, 0, CancellationToken.None);
        Assert.Null(await older);
        Assert.NotNull(await newer);
        await Until(s => s.Playing && states.Contains((3, VLCState.Playing)));

        await engine.PauseAsync(2);
        await Task.Delay(300);
        Assert.True((await Until(_ => true)).Playing);
        await engine.PauseAsync(3);
        Assert.Equal(VLCState.Paused, (await Until(s => !s.Playing)).State);
        Assert.DoesNotContain(states, e => e.Request == 2);
        await engine.DisposeAsync();
    }
}

public sealed class PlaybackRecoveryTests
{
    static CatalogItem Live(string id, string title) => new(id, title, ContentKind.Live, "1", "Esportes", "ts", "");

    static string Walk(LiveRecoveryPlan plan)
    {
        var steps = new List<string>();
        do steps.Add(plan.Current.Source.Id + (plan.Current.Hls ? "h" : "t"));
        while (plan.MoveNext());
        return string.Join(" ", steps);
    }

    [Theory]
    // Preferred rank (HD) first, the remembered stream before its equal, in its last format (HLS).
    [InlineData(2, "4", true, "4h 4h 4t 3t 3h 5t 5h")]
    // No rank: best quality first, only three variants; the remembered HD stream keeps HLS first.
    [InlineData(0, "3", true, "5t 5t 5h 2t 2h 3h 3t")]
    public void LiveRecoveryPlanOrdersVariantsAndReconnectsOnce(int rank, string stream, bool hls, string expected)
    {
        var channel = Live("c", "Canal") with
        {
            Variants = [Live("1", "Canal SD"), Live("2", "Canal FHD"), Live("3", "Canal HD"), Live("4", "Canal HD²"), Live("5", "Canal 4K"), Live("5", "Canal 4K")]
        };
        var plan = new LiveRecoveryPlan(channel, new PlaybackPreference(stream, hls), rank);
        Assert.Equal(7, plan.TotalTries);
        Assert.Equal(expected, Walk(plan));
        // A channel without variants is its own single variant.
        Assert.Equal("9t 9t 9h", Walk(new LiveRecoveryPlan(Live("9", "Canal"))));
    }

    [Theory]
    [InlineData("mkv", "mkv mkv mp4 ts")]
    [InlineData("MP4", "MP4 MP4 mkv ts")]
    [InlineData("", "mp4 mp4 mkv ts")]
    public void VodRecoveryPlanTriesOwnExtensionThenTwoOthers(string extension, string expected)
    {
        var movie = new CatalogItem("7", "Filme", ContentKind.Movie, "1", "Ação", extension, "") { StreamBase = "http://painel.test/movie/u/p/7" };
        var plan = new VodRecoveryPlan(movie);
        var urls = new List<string>();
        do urls.Add(plan.Current.StreamUrl);
        while (plan.MoveNext());
        Assert.Equal(expected.Split(' ').Select(e => "http://painel.test/movie/u/p/7." + e), urls);
        Assert.Equal((4, 4), (plan.CurrentTry, plan.TotalTries));
        Assert.Throws<ArgumentException>(() => new VodRecoveryPlan(Live("1", "Canal")));
    }

    [Fact]
    public void PlaybackHealthTellsStallsFromPausesAndProvesStability()
    {
        var start = new DateTime(2025, 1, 1);
        DateTime At(int seconds) => start.AddSeconds(seconds);
        var health = new PlaybackHealth(start);
        Assert.False(health.Observe(At(1), 1000, true, false, false));
        // A long pause is no stall, and resuming from it starts the count again.
        Assert.False(health.Observe(At(60), 1000, false, true, false));
        Assert.False(health.Observe(At(70), 1000, true, false, false));
        // Endless buffering without progress is one.
        Assert.True(health.Observe(At(76), 1000, false, false, true));
        // Playing that never leaves time 0 is one too.
        Assert.True(new PlaybackHealth(start).Observe(At(15), 0, true, false, false));

        var stable = new PlaybackHealth(start);
        for (var second = 1; second <= 29; second++) stable.Observe(At(second), second * 1000, true, false, false);
        Assert.False(stable.IsStable(At(29)));
        stable.Observe(At(31), 31_000, true, false, false);
        Assert.True(stable.IsStable(At(31)));
        // Stable means still decoding: three seconds without progress end it.
        Assert.False(stable.IsStable(At(34)));
    }

    [Theory]
    [InlineData(ContentKind.Live, 3, 42f, "Conectando ao conteúdo…", "Conectando ao conteúdo…\nPreenchendo o buffer medido pelo player · 42%")]
    [InlineData(ContentKind.Movie, 20, null, "Conectando ao conteúdo…", "O tempo de abertura depende da resposta do provedor…")]
    [InlineData(ContentKind.Episode, 300, 100f, "Conectando ao conteúdo…", "A fonte está demorando mais que o normal; continuamos acompanhando…")]
    [InlineData(ContentKind.Live, 8, 0f, "Reconectando o sinal · tentativa 2 de 7", "Reconectando o sinal · tentativa 2 de 7\nAguardando os primeiros dados da transmissão…")]
    [InlineData(ContentKind.Movie, 0, null, "Tentativa 2 de 4…", "Tentativa 2 de 4…\nConectando ao servidor do conteúdo…")]
    public void LoadingGuidanceShowsBufferOrRotatesEverySevenSeconds(ContentKind kind, int seconds, float? buffer, string stage, string expected)
        => Assert.Equal(expected, PlaybackLoadingGuidance.Message(kind, TimeSpan.FromSeconds(seconds), buffer, stage));
}
