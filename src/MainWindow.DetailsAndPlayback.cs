/*
 * Drives a title's details pane and the playback of its items. RenderLibraryDetails and
 * DisplayEpisodes rebuild the pane from libraryDetails and the session's Watched, Progress,
 * Durations, Recent and Favorites data, and every toggle changes those session collections, calls
 * Persist, then re-renders. StartPlaybackAsync claims a new playbackRequest number, prepares a
 * live or on-demand recovery plan and asks the engine to play. The player's state, buffering and
 * periodic readings come back through HandlePlaybackState, HandleBuffering and
 * UpdatePlaybackAsync, which ignore any reading whose request number is no longer current.
 * Failures go to PlaybackFailedAsync, which moves to the plan's next source or stops and offers a
 * retry.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BrineNor.Windows.Controls;
using BrineNor.Windows.Services;
using LibVLCSharp.Shared;
using Microsoft.Win32;

namespace BrineNor.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the whole details pane from libraryDetails and the session, and is called again
    /// after each toggle so labels, the watch button and the season list show current state; it
    /// does nothing when no details are open.
    /// </summary>
    private void RenderLibraryDetails()
    {
        var details = libraryDetails;
        if (details is null)
        {
            return;
        }

        var item = details.Item;
        DetailsPoster.SourceUrl = item.PosterUrl;
        // When the provider gave no backdrop, the poster is reused as the backdrop.
        DetailsBackdrop.SourceUrl = item.BackdropUrl.Length > 0 ? item.BackdropUrl : item.PosterUrl;
        LibraryTitle.Text = item.Title;
        // Empty parts are filtered out so separators never double up; for example year "2020",
        // empty genre, duration "1h" and rating "7" give "2020 · 1h · Nota 7".
        LibraryMetadata.Text = string.Join(" · ", new[] { item.Year, item.Genre, item.Duration, item.Rating.Length > 0 ? "Nota " + item.Rating : "" }.Where(static s => s.Length > 0));
        LibraryPlot.Text = detailsLoading ? "Buscando sinopse…" : item.Plot.Length > 0 ? item.Plot : "Sinopse não informada pelo provedor.";
        LibraryCast.Text = detailsLoading ? "Buscando elenco…" : item.Cast.Length > 0 ? item.Cast : "Elenco não informado pelo provedor.";
        LibraryDirector.Text = item.Director.Length > 0 ? "Direção: " + item.Director : "";
        LibraryFavoriteButton.Content = session.Favorites.Contains(item.Key) ? "★ Favoritado" : "☆ Favoritar";
        TrailerButton.Visibility = item.TrailerUrl.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // A movie plays itself; any other kind asks ResumeEpisode which episode to play, and a
        // null result (no episodes) hides and disables the watch button.
        var resume = item.Kind == ContentKind.Movie ? item : ResumeEpisode();
        WatchMovieButton.Visibility = resume is null ? Visibility.Collapsed : Visibility.Visible;
        WatchMovieButton.IsEnabled = resume is not null;
        // "Continuar" appears only past 5000 ms of saved progress, the same threshold used by
        // ResumeEpisode, ToEpisodeDisplay and SaveProgress; for example a position of 125000 shows
        // "▶ Continuar · 02:05".
        WatchMovieButton.Content = resume is not null && session.Progress.TryGetValue(resume.Key, out var position) && position > 5000 ? "▶ Continuar · " + FormatTime(position) : item.Kind == ContentKind.Movie ? "▶ Assistir filme" : "▶ Assistir primeiro episódio";

        EpisodePanel.Visibility = item.Kind == ContentKind.Series ? Visibility.Visible : Visibility.Collapsed;
        // While details are still loading, the season and episode lists are emptied and the method
        // returns before seasons are built from partial data.
        if (detailsLoading)
        {
            SeasonBox.IsEnabled = false;
            SeasonBox.ItemsSource = null;
            EpisodesList.ItemsSource = null;
            EpisodeCountLabel.Text = "Carregando temporadas e episódios…";
            return;
        }
        SeasonBox.IsEnabled = true;

        // buildingSeasons makes SeasonChanged ignore the selection events raised while ItemsSource
        // and SelectedValue are reassigned, so the episodes are drawn once, at the end.
        buildingSeasons = true;
        var previous = SeasonBox.SelectedValue as string;
        // Seasons come from the episodes' category id and name, keeping the first occurrence of
        // each id in episode order.
        var seasons = details.Episodes.Select(static ep => new Category(ep.CategoryId, ep.CategoryName)).DistinctBy(static s => s.Id).ToArray();
        SeasonBox.ItemsSource = seasons;
        // Keeps the season the viewer had selected if it still exists, otherwise selects the
        // resume episode's season, otherwise the first season.
        SeasonBox.SelectedValue = seasons.Any(s => s.Id == previous) ? previous : resume?.CategoryId ?? seasons.FirstOrDefault()?.Id;
        buildingSeasons = false;
        DisplayEpisodes();
    }

    /// <summary>
    /// Picks the unwatched episode with more than 5 s of progress that was played most recently,
    /// else the first unwatched episode, else the first episode; returns null when there are no
    /// episodes. Episodes missing from Recent sort as 0.
    /// </summary>
    private CatalogItem? ResumeEpisode()
    {
        var episodes = libraryDetails?.Episodes ?? Array.Empty<CatalogItem>();
        return episodes.Where(ep => session.Progress.GetValueOrDefault(ep.Key) > 5000 && !session.Watched.Contains(ep.Key))
            .OrderByDescending(ep => session.Recent.GetValueOrDefault(ep.Key))
            .FirstOrDefault()
            ?? episodes.FirstOrDefault(ep => !session.Watched.Contains(ep.Key))
            ?? episodes.FirstOrDefault();
    }

    private void SeasonChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!buildingSeasons)
        {
            DisplayEpisodes();
        }
    }

    /// <summary>
    /// Returns early while EpisodesList is not yet available.
    /// </summary>
    private void DisplayEpisodes()
    {
        if (EpisodesList is null)
        {
            return;
        }
        // Matches episodes against the selected season id as a string, so when no season is
        // selected nothing matches and the empty-season message shows.
        var episodes = (libraryDetails?.Episodes ?? Array.Empty<CatalogItem>()).Where(ep => ep.CategoryId == SeasonBox.SelectedValue as string).ToArray();
        EpisodesList.ItemsSource = episodes.Select(ToEpisodeDisplay).ToArray();
        var watched = episodes.Count(ep => session.Watched.Contains(ep.Key));
        EpisodeCountLabel.Text = episodes.Length == 0 ? "Nenhum episódio disponível nesta temporada." : $"{watched} de {episodes.Length} assistidos";
        // The button offers to unmark only when every episode of the season is watched; an empty
        // season shows the mark text.
        MarkSeasonButton.Content = episodes.Length > 0 && watched == episodes.Length ? "Desmarcar temporada" : "Marcar temporada assistida";
    }

    /// <summary>
    /// The progress percentage is 100 when watched; otherwise it is position over duration, capped
    /// at 99 so an unfinished episode never shows full; for example 1200000 of 2400000 ms gives 50.
    /// With no known duration it is 0.
    /// </summary>
    private EpisodeDisplay ToEpisodeDisplay(CatalogItem episode)
    {
        var watched = session.Watched.Contains(episode.Key);
        var position = session.Progress.GetValueOrDefault(episode.Key);
        var duration = session.Durations.GetValueOrDefault(episode.Key);
        var progress = watched ? 100 : duration > 0 ? (int)Math.Clamp(position * 100 / duration, 0, 99) : 0;
        // The resume point is shown only past 5 s; below that the catalog's duration text is
        // shown.
        var status = watched ? "✓ Assistido" : position > 5000 ? $"{progress}% · continuar em {FormatTime(position)}" : episode.Duration;
        return new EpisodeDisplay(episode, episode.EpisodeLabel, episode.Plot, progress, status, watched ? "Desmarcar" : "Marcar assistido");
    }

    private async void EpisodePlayClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is CatalogItem item)
        {
            await WatchLibraryItemAsync(item);
        }
    }

    /// <summary>
    /// Add returns false when the key is already present, so a second click removes it.
    /// </summary>
    private void ToggleEpisodeWatchedClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: CatalogItem item })
        {
            return;
        }
        if (!session.Watched.Add(item.Key))
        {
            session.Watched.Remove(item.Key);
        }
        // Marking an episode watched also drops its saved progress, so it no longer offers a
        // resume.
        if (session.Watched.Contains(item.Key))
        {
            session.Progress.Remove(item.Key);
        }
        Persist();
        DisplayEpisodes();
        // Re-rendering the details updates the watch button, whose target and label depend on
        // Watched through ResumeEpisode.
        RenderLibraryDetails();
    }

    /// <summary>
    /// If any episode in the selected season is unwatched, all of them are marked watched and their
    /// progress cleared; only when every one is watched are they all unmarked. An empty season
    /// changes nothing.
    /// </summary>
    private void MarkSeasonWatchedClick(object sender, RoutedEventArgs e)
    {
        var episodes = (libraryDetails?.Episodes ?? Array.Empty<CatalogItem>()).Where(ep => ep.CategoryId == SeasonBox.SelectedValue as string).ToArray();
        var markWatched = episodes.Any(ep => !session.Watched.Contains(ep.Key));
        foreach (var episode in episodes)
        {
            if (markWatched)
            {
                session.Watched.Add(episode.Key);
                session.Progress.Remove(episode.Key);
            }
            else
            {
                session.Watched.Remove(episode.Key);
            }
        }
        Persist();
        DisplayEpisodes();
        RenderLibraryDetails();
    }

    private async void WatchMovieClick(object sender, RoutedEventArgs e)
    {
        // For a series the button plays whatever ResumeEpisode chooses at click time, the same
        // episode its label was computed from.
        var item = libraryDetails?.Item.Kind == ContentKind.Series ? ResumeEpisode() : libraryDetails?.Item;
        if (item is not null)
        {
            await WatchLibraryItemAsync(item);
        }
    }

    /// <summary>
    /// In demo mode it only shows a message. Otherwise it switches to the library player view
    /// before starting, and goes fullscreen only if the started item is still the one playing, so a
    /// failed start or a newer start leaves the window as it is.
    /// </summary>
    private async Task WatchLibraryItemAsync(CatalogItem item)
    {
        if (demo)
        {
            DetailsLoadingLabel.Text = "Demonstração: reprodução não é iniciada neste modo.";
            return;
        }
        showingLibraryPlayer = true;
        LibraryPlaybackRetryButton.Visibility = Visibility.Collapsed;
        DetailsLoadingLabel.Text = libraryDetails?.Item.Kind == ContentKind.Series ? "Escolha a temporada e o episódio." : "Escolha Assistir para abrir o player.";
        UpdateContentView();
        await StartPlaybackAsync(item);
        if (playing?.Key == item.Key && !fullscreen)
        {
            ToggleFullscreen();
        }
    }

    /// <summary>
    /// Toggles the favorite and sets libraryFilterDirty so CloseLibraryAsync reapplies the catalog
    /// filter once when the details close.
    /// </summary>
    private void LibraryFavoriteClick(object sender, RoutedEventArgs e)
    {
        if (libraryDetails?.Item is not { } item)
        {
            return;
        }
        if (!session.Favorites.Add(item.Key))
        {
            session.Favorites.Remove(item.Key);
        }
        libraryFilterDirty = true;
        Persist();
        RenderLibraryDetails();
    }

    private void TrailerClick(object sender, RoutedEventArgs e)
    {
        var url = libraryDetails?.Item.TrailerUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }
        // Only absolute http or https addresses are handed to the shell; anything else shows the
        // same message as a failed launch.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            DetailsLoadingLabel.Text = "Não foi possível abrir o trailer neste aparelho.";
            return;
        }
        // UseShellExecute opens the address with the system's default handler; any exception is
        // reported on the label instead of propagating.
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch { DetailsLoadingLabel.Text = "Não foi possível abrir o trailer neste aparelho."; }
    }

    /// <summary>
    /// The cached details for the item are removed before reloading, so ShowLibraryDetailsAsync
    /// cannot reuse the cached entry.
    /// </summary>
    private async void RetryDetailsClick(object sender, RoutedEventArgs e)
    {
        if (libraryDetails?.Item is { } item)
        {
            detailsCache.Remove(item.Key);
            await ShowLibraryDetailsAsync(item);
        }
    }

    private async void CloseDetailsClick(object sender, RoutedEventArgs e) => await CloseLibraryAsync();

    /// <summary>
    /// The order matters: a pending details load is cancelled, fullscreen is left and playback
    /// stopped before the flags and details are cleared, and only then does UpdateContentView
    /// switch back. Focus is restored at Loaded priority so the restored list has been laid out
    /// first.
    /// </summary>
    private async Task CloseLibraryAsync()
    {
        detailsCancellation?.Cancel();
        if (fullscreen)
        {
            ToggleFullscreen();
        }
        if (playing is not null)
        {
            await StopPlaybackAsync();
        }
        showingLibraryDetails = showingLibraryPlayer = false;
        detailsLoading = false;
        libraryDetails = null;
        UpdateContentView();
        if (libraryFilterDirty)
        {
            libraryFilterDirty = false;
            ApplyFilter();
        }
        Dispatcher.BeginInvoke(FocusRememberedPoster, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Clears the details state and artwork synchronously, but unlike CloseLibraryAsync it does not
    /// stop playback, leave fullscreen, refilter or restore focus.
    /// </summary>
    private void ClearLibraryState()
    {
        detailsCancellation?.Cancel();
        showingLibraryDetails = showingLibraryPlayer = false;
        detailsLoading = false;
        libraryDetails = null;
        EpisodesList.ItemsSource = null;
        DetailsPoster.SourceUrl = "";
        DetailsBackdrop.SourceUrl = "";
        UpdateContentView();
    }

    /// <summary>
    /// After the UI goes idle, polls every 500 ms up to 15 times (about 7.5 s) until visible
    /// posters with an address have loaded at least min(10, count) images; for example 4 visible
    /// posters need all 4, and 30 need 10. It gives up quietly at the limit.
    /// </summary>
    private async Task WaitForArtworkAsync()
    {
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        for (var attempt = 0; attempt < 15; attempt++)
        {
            var visible = VisualChildren<PosterImage>(Root).Where(p => p.IsVisible && p.SourceUrl.Length > 0).ToArray();
            if (visible.Length > 0 && visible.Count(p => p.Source is not null) >= Math.Min(10, visible.Length))
            {
                break;
            }
            await Task.Delay(500);
        }
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Forces a layout pass and then renders Root at its current size and 96 dpi into a PNG at
    /// output/name; File.Create overwrites an existing file.
    /// </summary>
    private void RenderLibraryImage(string output, string name)
    {
        Root.UpdateLayout();
        var bitmap = new RenderTargetBitmap((int)Root.ActualWidth, (int)Root.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(Root);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(Path.Combine(output, name));
        encoder.Save(stream);
    }

    /// <summary>
    /// Lazy depth-first, pre-order walk yielding every descendant of type T, including matches
    /// nested under another match; the parent itself is never yielded.
    /// </summary>
    private static IEnumerable<T> VisualChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed)
            {
                yield return typed;
            }
            foreach (var descendant in VisualChildren<T>(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Attaches the next-episode tick handler; each further call would attach it again.
    /// </summary>
    private void InitializePlaybackExperience()
    {
        nextEpisodeTimer.Tick += NextEpisodeTick;
    }

    /// <summary>
    /// Queues the action on the UI thread. closing is checked both when queuing and when running,
    /// because the window may start closing in between.
    /// </summary>
    private void Dispatch(Action action)
    {
        if (!closing && !Dispatcher.HasShutdownStarted)
        {
            Dispatcher.BeginInvoke(() => { if (!closing) { action(); } });
        }
    }

    /// <summary>
    /// request is the playbackRequest value the event belongs to; any other current value means a
    /// newer start or stop superseded it, so the event is dropped.
    /// </summary>
    private async void HandlePlaybackState(int request, VLCState state)
    {
        if (request != playbackRequest || playing is null || closing)
        {
            return;
        }
        if (state == VLCState.Playing)
        {
            playbackConfirmed = true;
            SetPlaybackLoading(false);
            var quality = activeAttempt is null ? "" : QualityLabel(activeAttempt.Source.Title);
            PlayingLabel.Text = "Reproduzindo · " + playing.Title + (quality.Length > 0 ? " · " + quality : "");
            PauseButton.Content = "Pausar";
            PauseButton.IsEnabled = true;
            // Recent stores the last play time in Unix milliseconds, which ResumeEpisode sorts by;
            // beyond 200 entries only the 200 newest are kept.
            session.Recent[playing.Key] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (session.Recent.Count > 200)
            {
                session.Recent = session.Recent.OrderByDescending(static p => p.Value).Take(200).ToDictionary(static p => p.Key, static p => p.Value);
            }
            Persist();
            StatusLabel.Text = playing.Kind == ContentKind.Live ? "Use a lista do player para trocar de canal, inclusive em tela cheia." : "Você pode pausar e continuar de onde parou.";
            ShowPlayerControls();
            await RefreshPlayerTracksAsync();
        }
        else if (state == VLCState.Opening)
        {
            ShowPlaybackLoading("Conectando ao conteúdo…");
        }
        else if (state == VLCState.Paused)
        {
            SetPlaybackLoading(false);
            PauseButton.Content = "Continuar";
            ShowPlayerControls();
        }
        else if (state == VLCState.Error)
        {
            await PlaybackFailedAsync();
        }
        else if (state == VLCState.Ended)
        {
            // A live channel has no real end, so reaching the end goes through recovery like an
            // error.
            if (playing.Kind == ContentKind.Live)
            {
                await PlaybackFailedAsync();
                return;
            }
            // Clearing snapshot makes a later SaveProgress return early, so a finished title
            // cannot get its progress back or be unmarked.
            var completed = playing;
            var key = completed.Key;
            session.Progress.Remove(key);
            session.Watched.Add(key);
            snapshot = null;
            RenderLibraryDetails();
            Persist();
            // With a following episode, the next-episode panel is offered; otherwise playback
            // stops.
            var next = NextEpisode(completed);
            if (next is not null)
            {
                ShowNextEpisode(next);
                StatusLabel.Text = "Episódio concluído. O próximo está pronto.";
            }
            else
            {
                await StopPlaybackAsync();
                StatusLabel.Text = "Reprodução finalizada.";
            }
        }
    }

    /// <summary>
    /// After playback is confirmed, a full buffer only hides the loading surface. Before that the
    /// percent drives the loading text, and values outside 0 to 100 exclusive clear the bar value.
    /// </summary>
    private void HandleBuffering(int request, float percent)
    {
        if (request != playbackRequest || playing is null || closing)
        {
            return;
        }
        if (playbackConfirmed && percent >= 100)
        {
            SetPlaybackLoading(false);
            return;
        }
        playbackBufferPercent = percent > 0 && percent < 100 ? percent : null;
        // The percent is rounded for display; for example 42.6 shows as "43%".
        var status = percent >= 100 ? "Buffer pronto. Iniciando imagem e som…" : percent > 0 ? $"Preparando alguns segundos para reproduzir · {percent:0}%" : "Aguardando os primeiros dados…";
        // On live retries (attempt above 1) the recovery stage is prefixed so the viewer sees
        // which attempt is buffering.
        var message = playing.Kind == ContentKind.Live && playbackAttempt > 1 ? RecoveryStage() + " · " + status.ToLowerInvariant() : status;
        ShowPlaybackLoading(message, playbackBufferPercent);
    }

    /// <summary>
    /// Each call claims a new request number, and each later await checks it so a superseded start
    /// does nothing. recoveringSource continues the existing plan instead of building a new one.
    /// </summary>
    private async Task StartPlaybackAsync(CatalogItem item, bool recoveringSource = false)
    {
        if (string.IsNullOrWhiteSpace(item.StreamUrl))
        {
            return;
        }
        var request = ++playbackRequest;
        playing = item;
        var source = item;
        if (item.Kind == ContentKind.Live)
        {
            // A fresh start builds the plan from the stream that last proved stable and the chosen
            // quality; a recovery start plays the attempt PlaybackFailedAsync moved the plan to.
            if (!recoveringSource)
            {
                recoveryPlan = new LiveRecoveryPlan(item, session.StableStreams.GetValueOrDefault(item.Key), session.PreferredQualityRank);
                vodRecoveryPlan = null;
                playbackAttempt = 1;
                // The player's channel list is the list on screen, which ApplyFilterAsync then keeps
                // it following while the channel plays.
                channelQueue = ItemsList.Items.OfType<CatalogItem>().Where(i => i.Kind == ContentKind.Live).ToArray();
                UpdateChannelControls();
                RefreshQualityOptions(item);
            }
            // On a recovery start recoveryPlan already exists from the fresh start. The source
            // played is the plan's current attempt, with its extension forced to m3u8 for HLS and
            // to ts otherwise.
            activeAttempt = recoveryPlan!.Current;
            source = activeAttempt.Source with { Extension = activeAttempt.Hls ? "m3u8" : "ts" };
        }
        else if (!recoveringSource)
        {
            vodRecoveryPlan = new VodRecoveryPlan(item);
            recoveryPlan = null;
            activeAttempt = null;
            playbackAttempt = 1;
        }
        playbackConfirmed = false;
        loadingStarted = DateTime.UtcNow;
        // Resetting recoveringRequest lets a failure of this new attempt start recovery again.
        recoveringRequest = -1;
        progressSaved = DateTime.UtcNow;
        // Every attempt gets its own health, so the silence of a failed attempt is not counted
        // against the next. On-demand titles may be produced on request (the loading guidance keeps
        // the viewer waiting past 28 s), so they get longer before silence counts as a stall.
        playbackHealth = new PlaybackHealth(DateTime.UtcNow, item.Kind == ContentKind.Live ? null : TimeSpan.FromSeconds(45));
        PlayingLabel.Text = "Abrindo · " + item.Title;
        StatusLabel.Text = "Conectando e recuperando a fonte mais confiável disponível.";
        ShowPlaybackLoading("Conectando ao conteúdo…");
        NextEpisodePanel.Visibility = Visibility.Collapsed;
        queuedEpisode = null;
        StopButton.IsEnabled = true;
        // Only on-demand items resume, from the saved position in milliseconds, or 0 when none is
        // saved.
        var resume = item.Kind == ContentKind.Live ? 0 : session.Progress.GetValueOrDefault(item.Key);
        LibVLCSharp.Shared.MediaPlayer? player;
        try
        {
            // Live gets a few seconds of network cache to ride out the provider's short route
            // changes; on-demand titles keep the engine's default.
            player = await engine.PlayAsync(request, new Uri(source.StreamUrl), (int)VolumeSlider.Value, resume, lifetime.Token, item.Kind == ContentKind.Live ? 3000 : 1500);
        }
        catch (Exception ex) when (ex is VLCException or DllNotFoundException or BadImageFormatException or ArgumentException or InvalidOperationException)
        {
            // A missing native player or a start it refuses goes through recovery and then the
            // retry offer, like an error reported by the player, unless a newer start took over.
            if (request == playbackRequest)
            {
                await PlaybackFailedAsync();
            }
            return;
        }
        catch (OperationCanceledException)
        {
            // The window is closing.
            return;
        }
        // No player, or a newer start or stop since, means this request went stale.
        if (player is null || request != playbackRequest)
        {
            return;
        }
        // The player is attached to the video surface only after the staleness check, so a
        // superseded start never takes over the surface.
        Video.MediaPlayer = player;
        Video.Visibility = Visibility.Visible;
        PlayerPlaceholder.Visibility = Visibility.Collapsed;
        UpdateLoadingSurface();
        PlacePlayerControls();
        playerTimer.Start();
    }

    /// <summary>
    /// Both the state handler and the health check in UpdatePlaybackAsync call this, so
    /// recoveringRequest allows one recovery run per request.
    /// </summary>
    private async Task PlaybackFailedAsync()
    {
        var request = playbackRequest;
        var item = playing;
        if (item is null || provider is null || closing || recoveringRequest == request)
        {
            return;
        }
        recoveringRequest = request;
        try
        {
            // MoveNext advances the live plan to its next attempt; after a 1 s pause the restart
            // happens only if no newer request appeared meanwhile.
            if (item.Kind == ContentKind.Live && recoveryPlan?.MoveNext() == true)
            {
                playbackAttempt++;
                loadingStarted = DateTime.UtcNow;
                PlayingLabel.Text = "Reconectando · " + item.Title;
                StatusLabel.Text = "O sinal foi interrompido. Estamos tentando recuperar automaticamente.";
                ShowPlaybackLoading(RecoveryStage());
                ShowPlayerControls();
                await Task.Delay(1000, lifetime.Token);
                if (request == playbackRequest && !closing)
                {
                    await StartPlaybackAsync(item, true);
                }
                return;
            }
            if ((item.Kind == ContentKind.Movie || item.Kind == ContentKind.Episode) && vodRecoveryPlan?.MoveNext() == true)
            {
                playbackAttempt++;
                loadingStarted = DateTime.UtcNow;
                PlayingLabel.Text = "Tentando outra fonte · " + item.Title;
                StatusLabel.Text = "A fonte informada pelo catálogo não respondeu. Estamos tentando uma alternativa automaticamente.";
                // For example, the second of three sources shows "Tentativa 2 de 3…".
                ShowPlaybackLoading($"Tentativa {vodRecoveryPlan.CurrentTry} de {vodRecoveryPlan.TotalTries}…");
                ShowPlayerControls();
                await Task.Delay(500, lifetime.Token);
                if (request == playbackRequest && !closing)
                {
                    await StartPlaybackAsync(vodRecoveryPlan.Current, true);
                }
                return;
            }
            // With the plans used up, playback stops. The retry is offered only when the request
            // counter moved by exactly one since the failure, meaning nothing but that stop has
            // happened since.
            await StopPlaybackAsync();
            if (playbackRequest != request + 1 || closing)
            {
                return;
            }
            OfferPlaybackRetry(item);
            StatusLabel.Text = "Este conteúdo está indisponível agora. Tente novamente ou escolha outro.";
        }
        catch (OperationCanceledException) { return; }
        finally
        {
            // The guard is cleared only if it still belongs to this request and was not reset by a
            // restart.
            if (recoveringRequest == request)
            {
                recoveringRequest = -1;
            }
        }
    }

    /// <summary>
    /// Refreshes the seek bar and time label from an engine reading, lets the health check trigger
    /// recovery, and then saves either the live stable source or on-demand progress.
    /// </summary>
    private async Task UpdatePlaybackAsync()
    {
        if (playing is null)
        {
            return;
        }
        UpdatePlaybackLoadingTime();
        var request = playbackRequest;
        // A null reading is a skipped tick: the engine was busy with a start or a command.
        if (await engine.ReadAsync() is not { } current || request != playbackRequest || playing is null || closing)
        {
            return;
        }
        snapshot = current;
        var live = playing.Kind == ContentKind.Live;
        SeekSlider.IsEnabled = current.Seekable && !live;
        // The slider is left where the viewer is dragging it.
        if (!SeekSlider.IsMouseCaptureWithin)
        {
            // The reading's position is scaled by 1000 to the slider's range.
            SeekSlider.Value = current.Position * 1000;
        }
        TimeLabel.Text = FormatTime(current.Time) + " / " + FormatTime(current.Length);
        var now = DateTime.UtcNow;
        // Observe returns true when the attempt is judged stalled, which sends playback into
        // recovery.
        if (playbackHealth.Observe(now, current.Time, current.Playing, current.State == VLCState.Paused, current.State is VLCState.Opening or VLCState.Buffering))
        {
            await PlaybackFailedAsync();
            return;
        }
        if (live)
        {
            // The attempt that proved stable is where the channel's next start begins; it is
            // saved when it changes, not on every tick.
            var stable = activeAttempt is { } attempt && playbackHealth.IsStable(now) ? new PlaybackPreference(attempt.Source.Id, attempt.Hls) : null;
            if (stable is not null && session.StableStreams.GetValueOrDefault(playing.Key) != stable)
            {
                session.StableStreams[playing.Key] = stable;
                Persist();
            }
            return;
        }
        // On-demand progress is saved at most once every 5 s, and only while playing.
        if (current.State == VLCState.Playing && now - progressSaved > TimeSpan.FromSeconds(5))
        {
            SaveProgress();
            Persist();
            progressSaved = now;
        }
    }

    /// <summary>
    /// Negative values count as 0; under an hour it gives "mm:ss" (125000 gives "02:05"), otherwise
    /// "h:mm:ss" (3725000 gives "1:02:05").
    /// </summary>
    private static string FormatTime(long milliseconds)
    {
        var time = TimeSpan.FromMilliseconds(Math.Max(0, milliseconds));
        return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"mm\:ss");
    }

    /// <summary>
    /// Maps LiveCatalog's quality ranks 1 to 4 to short labels; any other rank gives an empty
    /// string, so no quality suffix is shown.
    /// </summary>
    private static string QualityLabel(string title) => LiveCatalog.Quality(title) switch
    {
        4 => "4K",
        3 => "FHD",
        2 => "HD",
        1 => "SD",
        _ => ""
    };

    /// <summary>
    /// Lists the distinct ranks of the channel's variants (or of the channel itself when it has
    /// none), from highest to lowest, after an automatic option of rank 0. A preferred rank this
    /// channel lacks is reset to automatic in the session. syncingQuality makes VideoQualityChanged
    /// ignore these updates.
    /// </summary>
    private void RefreshQualityOptions(CatalogItem channel)
    {
        syncingQuality = true;
        var options = (channel.Variants.Length == 0 ? new[] { channel } : channel.Variants)
            .Select(static value => LiveCatalog.Quality(value.Title))
            .Where(static rank => rank > 0)
            .Distinct()
            .OrderDescending()
            .Select(static rank => new VideoQualityOption(rank, rank switch { 4 => "4K", 3 => "Full HD", 2 => "HD", _ => "SD" }))
            .ToList();
        options.Insert(0, new VideoQualityOption(0, "Automática · melhor"));
        if (session.PreferredQualityRank > 0 && options.All(option => option.Rank != session.PreferredQualityRank))
        {
            session.PreferredQualityRank = 0;
        }
        VideoQualityBox.ItemsSource = options;
        VideoQualityBox.SelectedValue = session.PreferredQualityRank;
        VideoQualityBox.Visibility = Visibility.Visible;
        syncingQuality = false;
    }

    /// <summary>
    /// A new choice restarts the channel as a fresh start, so the new LiveRecoveryPlan is built
    /// with the newly preferred rank.
    /// </summary>
    private async void VideoQualityChanged(object sender, SelectionChangedEventArgs e)
    {
        if (syncingQuality || VideoQualityBox.SelectedValue is not int rank || playing is not { Kind: ContentKind.Live } channel)
        {
            return;
        }
        session.PreferredQualityRank = rank;
        Persist();
        StatusLabel.Text = rank == 0
            ? "Qualidade automática ativada. Sempre tentaremos a melhor resolução disponível."
            : "Qualidade " + QualityLabelForRank(rank) + " selecionada. Se ela falhar, outra fonte será usada automaticamente.";
        await StartPlaybackAsync(channel);
    }

    /// <summary>
    /// Unlike QualityLabel, this uses "Full HD" for rank 3 and "automática" for rank 0 and any
    /// unknown rank.
    /// </summary>
    private static string QualityLabelForRank(int rank) => rank switch
    {
        4 => "4K",
        3 => "Full HD",
        2 => "HD",
        1 => "SD",
        _ => "automática"
    };

    /// <summary>
    /// Applies only to on-demand items with more than 5 s played. At 95% or more of a known length
    /// the item counts as watched; for example 2280000 of 2400000 ms is exactly 95%. Below that it
    /// is unmarked and its position stored, so a watched title stopped partway through is back in
    /// progress.
    /// </summary>
    private void SaveProgress()
    {
        if (playing is not { Kind: not ContentKind.Live } currentPlaying || snapshot is not { Time: > 5000 } currentSnapshot)
        {
            return;
        }
        var key = currentPlaying.Key;
        if (currentSnapshot.Length > 0)
        {
            session.Durations[key] = currentSnapshot.Length;
        }
        if (currentSnapshot.Length > 0 && currentSnapshot.Time >= currentSnapshot.Length * 0.95)
        {
            session.Watched.Add(key);
            session.Progress.Remove(key);
        }
        else
        {
            session.Watched.Remove(key);
            session.Progress[key] = currentSnapshot.Time;
        }
    }
}
