/*
 * Adapts the main window's catalog and player layout to the window size and the fullscreen state,
 * and drives poster-grid keyboard focus and the loading of title details. UpdateLayoutForSize sets
 * sizes and labels from width and height thresholds. It then calls ApplyVideoSizing,
 * UpdateNavigation and UpdateContentView, which picks the visible panels from the homeVisible,
 * section, fullscreen and library flags. ToggleFullscreen flips the shared fullscreen flag, asks
 * the presentation object to enter or exit, and re-runs layout through ApplyFullscreenLayout,
 * which also moves the playback controls to the right host. Poster focus is remembered by item key
 * in focusedPosterKey so it can be restored after the grid is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Buffers;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Net.NetworkInformation;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using BrineNor.Windows.Services;

namespace BrineNor.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns early before the named elements exist or for a zero width. Three independent
    /// thresholds apply: below 1150 wide the sidebar turns compact, below 1000 wide the activation
    /// hero column collapses, and below 760 high padding and fonts shrink and secondary text is
    /// hidden. It reads the fullscreen flag, so ApplyFullscreenLayout calls it again after every
    /// toggle.
    /// </summary>
    public void UpdateLayoutForSize(double width, double height)
    {
        if (CatalogBody is null || width <= 0) return;
        // Kept in a field rather than a local, so the compact state set here persists between
        // calls.
        compact = width < 1150;
        bool shortWindow = height < 760;
        PlayerPlaceholder.Margin = new Thickness(shortWindow ? 10 : 20);
        PlaceholderIcon.FontSize = shortWindow ? TitleFontSize : 46;
        PlaceholderTitle.FontSize = shortWindow ? 14 : 17;
        PlaceholderHint.Visibility = shortWindow ? Visibility.Collapsed : Visibility.Visible;
        bool narrowActivation = width < 1000;
        ActivationHero.Visibility = narrowActivation ? Visibility.Collapsed : Visibility.Visible;
        // In a narrow window the hero column gets zero star weight and the form column weight 1,
        // so the form takes the whole width; otherwise the split is 1.15 to 0.85.
        ActivationLayout.ColumnDefinitions[0].Width = new GridLength(narrowActivation ? 0 : 1.15, GridUnitType.Star);
        ActivationLayout.ColumnDefinitions[1].Width = new GridLength(narrowActivation ? 1 : .85, GridUnitType.Star);
        ActivationLayout.Margin = new Thickness(narrowActivation ? 24 : 48, 24, narrowActivation ? 24 : 48, 24);
        SidebarBrand.Text = compact ? "A" : "NORROVIO IPTV";
        SidebarPlatform.Visibility = SidebarCode.Visibility = SidebarVersion.Visibility = ExploreLabel.Visibility = FavoritesHint.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        Sidebar.Padding = new Thickness(compact ? 10 : 18, 24, compact ? 10 : 18, 16);
        LiveButton.Content = compact ? "●" : "●   TV ao vivo";
        MovieButton.Content = compact ? "▶" : "▶   Filmes";
        SeriesButton.Content = compact ? "▤" : "▤   Séries";
        RecentButton.Content = compact ? "↶" : "↶   Recentes";
        // Tooltips and automation names are set whatever the compact state, so when a button shows
        // only its symbol, hover text and assistive tools still get the full section name.
        LiveButton.ToolTip = "TV ao vivo";
        MovieButton.ToolTip = "Filmes";
        SeriesButton.ToolTip = "Séries";
        FavoritesButton.ToolTip = "Favoritos da seção atual";
        AutomationProperties.SetName(LiveButton, "TV ao vivo");
        AutomationProperties.SetName(MovieButton, "Filmes");
        AutomationProperties.SetName(SeriesButton, "Séries");
        AutomationProperties.SetName(FavoritesButton, "Favoritos");
        RefreshButton.Content = compact ? "↻" : "Atualizar catálogo";
        // Compact mode shows only the arrow; otherwise the label depends on whether
        // availableUpdate holds an update.
        UpdateButton.Content = compact ? "↑" : availableUpdate is null ? "Atualizações" : "Nova versão disponível";
        int sidebarWidth = compact ? 72 : 194;
        CatalogPanel.ColumnDefinitions[0].Width = new GridLength(fullscreen ? 0 : sidebarWidth);
        // The list column takes 28% of the width left after the sidebar, held between 236 and 390.
        // At 1400 wide with the 194 sidebar that is (1400 − 194) × 0.28 = 337.68; at 1000 wide
        // with the compact 72 sidebar it is 259.84. In fullscreen both columns are zero.
        ListColumn.Width = new GridLength(fullscreen ? 0 : Math.Clamp((width - sidebarWidth) * .28, 236, 390));
        CatalogBody.Margin = fullscreen ? new Thickness(0) : new Thickness(shortWindow ? 12 : 20, shortWindow ? 10 : 18, shortWindow ? 12 : 20, 12);
        WelcomeLabel.Visibility = shortWindow ? Visibility.Collapsed : Visibility.Visible;
        SectionTitle.FontSize = shortWindow ? 23 : 28;
        SelectedPlot.Visibility = shortWindow ? Visibility.Collapsed : Visibility.Visible;
        SelectedBadge.Visibility = shortWindow ? Visibility.Collapsed : Visibility.Visible;
        DetailPanel.Padding = new Thickness(shortWindow ? 12 : 18);
        SelectedTitle.FontSize = shortWindow ? 18 : 21;
        PlayerFrame.BorderThickness = new Thickness(fullscreen ? 0 : 1);
        PlayerFrame.CornerRadius = new CornerRadius(fullscreen ? 0 : 12);
        // Passes the current mode and the player surface's measured size on to the engine whenever
        // layout changes.
        ApplyVideoSizing();
        UpdateNavigation();
        DetailsPosterColumn.Width = new GridLength(compact ? 170 : 230);
        LibraryTitle.FontSize = compact ? 24 : TitleFontSize;
        SearchPanel.ColumnDefinitions[1].Width = new GridLength(compact ? 210 : 260);
        // Runs last so its per-section visibility, and the zero list width outside the live
        // section, override what was set above.
        UpdateContentView();
    }

    /// <summary>
    /// Only acts while the catalog panel is visible.
    /// </summary>
    public void ToggleFullscreen()
    {
        if (CatalogPanel.Visibility != Visibility.Visible) return;
        // Entering fullscreen is allowed only when a player is shown (live section or library
        // player, never Início); leaving is always allowed so the user can never be stuck in
        // fullscreen.
        if (!fullscreen && (homeVisible || (section != ContentKind.Live && !showingLibraryPlayer))) return;
        // The flag is flipped before the presentation call so the failure handler below can reset
        // it.
        fullscreen = !fullscreen;
        if (!preview)
        {
            try
            {
                if (fullscreen) presentation.Enter();
                else presentation.Exit();
            }
            catch (Win32Exception)
            {
                // On a Win32 error in either direction the state falls back to windowed and Exit
                // is called again, so the flag and the presentation agree; an error thrown by this
                // Exit call is not caught here.
                fullscreen = false;
                presentation.Exit();
                StatusLabel.Text = "Não foi possível alternar o monitor. Tente novamente.";
            }
        }
        ApplyFullscreenLayout();
        // Keyboard focus goes to the video overlay when video is shown, otherwise to the
        // placeholder surface, so key input lands in the player area after the switch.
        if (!preview) (Video.Visibility == Visibility.Visible ? VideoOverlay : (UIElement)PlayerSurface).Focus();
    }

    private void ApplyFullscreenLayout()
    {
        // In fullscreen every browsing part of the workspace is collapsed and only the player area
        // and its status remain.
        Visibility workspace = fullscreen ? Visibility.Collapsed : Visibility.Visible;
        Sidebar.Visibility = CatalogHeader.Visibility = SearchPanel.Visibility = CatalogListPanel.Visibility = StatusPanel.Visibility = DetailPanel.Visibility = workspace;
        FullscreenStatus.Visibility = fullscreen ? Visibility.Visible : Visibility.Collapsed;
        FullscreenButton.Content = fullscreen ? "Sair da tela cheia · Esc" : "Tela cheia · F11";
        PlaybackControls.Padding = fullscreen ? new Thickness(24, 18, 24, 22) : new Thickness(0, 10, 0, 0);
        PlaybackControls.Background = new SolidColorBrush(fullscreen ? Color.FromArgb(230, 4, 8, 15) : Color.FromRgb(4, 8, 15));
        // Prefers the root's measured size, falling back to the window's Width and Height before
        // the first layout pass, when ActualWidth is still 0.
        UpdateLayoutForSize(Root.ActualWidth > 0 ? Root.ActualWidth : Width, Root.ActualHeight > 0 ? Root.ActualHeight : Height);
        // Order matters: layout first, then the controls move to their new host, then they are
        // shown, which starts the idle timer in fullscreen.
        PlacePlayerControls();
        ShowPlayerControls();
    }

    /// <summary>
    /// PlaybackControls is a single element and can have only one parent, so it moves between three
    /// hosts: the normal host when windowed, and in fullscreen the native host over visible video
    /// or the placeholder host otherwise. controlsHost tracks the current one, and the old host's
    /// Content is cleared before the element is assigned to the new host.
    /// </summary>
    private void PlacePlayerControls()
    {
        if (NormalControlsHost is null) return;
        var target = !fullscreen ? NormalControlsHost : Video.Visibility == Visibility.Visible ? NativeControlsHost : PlaceholderControlsHost;
        if (ReferenceEquals(target, controlsHost)) return;
        if (controlsHost is not null) controlsHost.Content = null;
        target.Content = PlaybackControls;
        controlsHost = target;
    }

    /// <summary>
    /// Every call restarts the timer, so in fullscreen the controls stay up until controlsTimer
    /// runs a full interval with no further activity. Windowed, or while closing, the timer is left
    /// stopped.
    /// </summary>
    private void ShowPlayerControls()
    {
        controlsTimer.Stop();
        PlaybackControls.Visibility = Visibility.Visible;
        PlayerSurface.Cursor = VideoOverlay.Cursor = Cursors.Arrow;
        if (fullscreen && !closing) controlsTimer.Start();
    }

    private void HideIdleControls()
    {
        // Controls hide only in fullscreen while a stream is playing and not loading; a null
        // snapshot counts as not playing. They stay while the pointer is over them, keyboard focus
        // is inside them or they hold mouse capture. Hidden rather than Collapsed keeps their
        // layout slot, and the cursor is hidden with them.
        if (!fullscreen || playbackLoading || snapshot?.Playing != true || PlaybackControls.IsMouseOver ||
            PlaybackControls.IsKeyboardFocusWithin || PlaybackControls.IsMouseCaptureWithin) return;
        controlsTimer.Stop();
        PlaybackControls.Visibility = Visibility.Hidden;
        PlayerSurface.Cursor = VideoOverlay.Cursor = Cursors.None;
    }

    private void PlayerMouseMove(object sender, MouseEventArgs e)
    {
        if (!fullscreen) return;
        var point = e.GetPosition(sender as IInputElement ?? this);
        // Moves under 2 units from the last accepted point are ignored, so jitter does not keep
        // re-showing the controls. lastMousePoint updates only on accepted moves, so slow drift
        // adds up until it passes the threshold.
        if ((point - lastMousePoint).Length < 2) return;
        lastMousePoint = point;
        ShowPlayerControls();
    }

    private void PlayerSurfaceClick(object sender, MouseButtonEventArgs e)
    {
        // Clicks that land on the controls are left to the controls.
        if (PlaybackControls.IsMouseOver) return;
        // A double click toggles fullscreen and marks the event handled so it stops routing; a
        // single click focuses the surface and re-shows the controls.
        if (e.ClickCount == 2)
        {
            ToggleFullscreen();
            e.Handled = true;
        }
        else
        {
            (sender as UIElement)?.Focus();
            ShowPlayerControls();
        }
    }

    private void FullscreenClick(object sender, RoutedEventArgs e) => ToggleFullscreen();
    private void VideoSizingClick(object sender, RoutedEventArgs e)
    {
        // Cycles Fit → Fill → Stretch → Original → Fit; the default arm also maps any other value
        // to Fit.
        videoSizingMode = videoSizingMode switch
        {
            VideoSizingMode.Fit => VideoSizingMode.Fill,
            VideoSizingMode.Fill => VideoSizingMode.Stretch,
            VideoSizingMode.Stretch => VideoSizingMode.Original,
            _ => VideoSizingMode.Fit
        };
        ApplyVideoSizing();
        ShowPlayerControls();
    }

    /// <summary>
    /// Button text and tooltip are updated even with nothing playing; only when playing is set are
    /// the mode and surface size sent to the engine.
    /// </summary>
    private void ApplyVideoSizing()
    {
        if (VideoSizingButton is null) return;
        VideoSizingButton.Content = videoSizingMode switch
        {
            VideoSizingMode.Fill => "Imagem · Preencher",
            VideoSizingMode.Stretch => "Imagem · Esticar",
            VideoSizingMode.Original => "Imagem · Original",
            _ => "Imagem · Ajustar"
        };
        VideoSizingButton.ToolTip = videoSizingMode switch
        {
            VideoSizingMode.Fill => "Preenche a tela e pode cortar as bordas",
            VideoSizingMode.Stretch => "Estica a imagem até ocupar toda a tela",
            VideoSizingMode.Original => "Exibe a imagem no tamanho original",
            _ => "Mostra a imagem inteira sem deformar"
        };
        if (playing is null) return;
        // Sizes are truncated to int and floored at 1, so a surface not yet laid out reports 1×1
        // rather than 0×0.
        int width = Math.Max(1, (int)PlayerSurface.ActualWidth);
        int height = Math.Max(1, (int)PlayerSurface.ActualHeight);
        // The engine call is not awaited here but handed to ObservePlayerTask.
        ObservePlayerTask(engine.VideoSizingAsync(playbackRequest, videoSizingMode, width, height));
    }

    /// <summary>
    /// For either of two message codes while fullscreen, the refit is posted to the dispatcher
    /// instead of running inside the hook. It rechecks state when it runs, because the window may
    /// have closed or left fullscreen by then. A Win32 error while refitting toggles fullscreen
    /// off. The hook never sets handled and returns zero, so normal processing of the message
    /// continues.
    /// </summary>
    private nint WindowMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (fullscreen && message is 0x007E or 0x02E0)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (closing || !fullscreen) return;
                try { presentation.Refit(); }
                catch (Win32Exception) { ToggleFullscreen(); }
            });
        }
        return nint.Zero;
    }

    /// <summary>
    /// On the home view everything but the dashboard is hidden, header buttons included. Otherwise
    /// the live section puts the player in column 1 beside the channel list and detail panel. Movie
    /// and series sections show exactly one of poster browser, details panel or player, spanning
    /// both columns. Fullscreen forces the player visible and hides the browsing panels.
    /// </summary>
    private void UpdateContentView()
    {
        if (PosterBrowser is null) return;
        if (homeVisible)
        {
            HomeDashboard.Visibility = Visibility.Visible;
            PosterBrowser.Visibility = Visibility.Collapsed;
            VodDetailsPanel.Visibility = Visibility.Collapsed;
            PlayerPanel.Visibility = Visibility.Collapsed;
            CatalogListPanel.Visibility = Visibility.Collapsed;
            DetailPanel.Visibility = Visibility.Collapsed;
            SearchPanel.Visibility = LibraryFilters.Visibility = Visibility.Collapsed;
            BackButton.Visibility = HeaderFullscreenButton.Visibility = Visibility.Collapsed;
            return;
        }

        HomeDashboard.Visibility = Visibility.Collapsed;
        bool livePlayer = section == ContentKind.Live;
        bool playerVisible = fullscreen || livePlayer || showingLibraryPlayer;
        PosterBrowser.Visibility = !fullscreen && !livePlayer && !showingLibraryDetails && !showingLibraryPlayer ? Visibility.Visible : Visibility.Collapsed;
        VodDetailsPanel.Visibility = !fullscreen && !livePlayer && showingLibraryDetails && !showingLibraryPlayer ? Visibility.Visible : Visibility.Collapsed;
        PlayerPanel.Visibility = playerVisible ? Visibility.Visible : Visibility.Collapsed;
        CatalogListPanel.Visibility = !fullscreen && livePlayer ? Visibility.Visible : Visibility.Collapsed;
        DetailPanel.Visibility = !fullscreen && livePlayer ? Visibility.Visible : Visibility.Collapsed;
        // The search panel is hidden in fullscreen and on a details page, and visible in the
        // poster grid, the library player and the live section.
        SearchPanel.Visibility = fullscreen || (showingLibraryDetails && !showingLibraryPlayer && !livePlayer) ? Visibility.Collapsed : Visibility.Visible;
        LibraryFilters.Visibility = !fullscreen && !livePlayer && !showingLibraryDetails && !showingLibraryPlayer ? Visibility.Visible : Visibility.Collapsed;
        HeaderFullscreenButton.Visibility = livePlayer || showingLibraryPlayer ? Visibility.Visible : Visibility.Collapsed;
        BackButton.Visibility = !livePlayer && showingLibraryPlayer ? Visibility.Visible : Visibility.Collapsed;
        Grid.SetColumn(PlayerPanel, fullscreen || !livePlayer ? 0 : 1);
        Grid.SetColumnSpan(PlayerPanel, fullscreen || !livePlayer ? 2 : 1);
        // Outside the live section the list column is zeroed; the next UpdateLayoutForSize sets
        // its width again before calling back here.
        if (!livePlayer) ListColumn.Width = new GridLength(0);
    }

    private void DisplayPosterPage()
    {
        if (PosterItems is null) return;
        // Columns come from the list width at 188 per poster, with 940 (five columns) assumed
        // before the first layout. A 1000-wide list gives 5 columns and 1128 gives 6. All items
        // are then chunked into rows of that size.
        posterColumns = Math.Max(1, (int)((PosterItems.ActualWidth > 0 ? PosterItems.ActualWidth : 940) / 188));
        posterRows = libraryItems.Chunk(posterColumns).Select(items => new PosterRow(items)).ToArray();
        PosterItems.ItemsSource = posterRows;
        PageLabel.Text = "";
        PreviousPageButton.IsEnabled = NextPageButton.IsEnabled = false;
        PosterEmpty.Visibility = libraryItems.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        PosterEmptyMessage.Text = loading ? "Carregando seu catálogo…" : "Nenhum título encontrado com estes filtros.";
        // Refocusing is queued at Loaded priority so it runs after the new rows have been
        // generated.
        if (focusedPosterKey is not null) Dispatcher.BeginInvoke(FocusRememberedPoster, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Rebuilds the grid only when the new width changes the column count, so resizing within the
    /// same count does no work. Skipped in the live section and while details are shown.
    /// </summary>
    private void PosterListSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (section is ContentKind.Live || showingLibraryDetails) return;
        int columns = Math.Max(1, (int)(e.NewSize.Width / 188));
        if (columns != posterColumns) DisplayPosterPage();
    }

    private void PreviousPageClick(object sender, RoutedEventArgs e) { posterPage--; DisplayPosterPage(); }
    private void NextPageClick(object sender, RoutedEventArgs e) { posterPage++; DisplayPosterPage(); }
    private async void PosterClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: CatalogItem item })
        {
            focusedPosterKey = item.Key;
            await ShowLibraryDetailsAsync(item);
        }
    }

    private void PosterFocused(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: CatalogItem item }) focusedPosterKey = item.Key;
    }

    /// <summary>
    /// Arrow keys move through the flat item list: left and right step by one, up and down by
    /// posterColumns, so left and right wrap across row ends. The target is clamped to the list.
    /// With 5 columns, index 7 Up gives 2, and index 12 Down in a 14-item list gives 17, clamped to
    /// 13. When the clamp returns the same index the key is left unhandled.
    /// </summary>
    private void PosterKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not Button { Tag: CatalogItem item }) return;
        if (e.Key is not (Key.Left or Key.Right or Key.Up or Key.Down)) return;
        int index = Array.FindIndex(libraryItems, value => value.Key == item.Key);
        if (index < 0) return;
        int next = e.Key switch
        {
            Key.Left => index - 1,
            Key.Right => index + 1,
            Key.Up => index - posterColumns,
            _ => index + posterColumns
        };
        next = Math.Clamp(next, 0, libraryItems.Length - 1);
        if (next == index) return;
        e.Handled = true;
        focusedPosterKey = libraryItems[next].Key;
        // Focus is deferred through FocusPosterAt because the target row may not exist in the
        // visual tree yet.
        FocusPosterAt(next);
    }
    /// <summary>
    /// Scrolls the row holding the remembered item into view and forces a layout pass so that row's
    /// buttons are in the visual tree, then searches it for the button tagged with that key. If the
    /// key is no longer in the list, nothing scrolls and only the buttons already present are
    /// searched.
    /// </summary>
    private void FocusRememberedPoster()
    {
        if (focusedPosterKey is null) return;
        int index = Array.FindIndex(libraryItems, item => item.Key == focusedPosterKey);
        if (index >= 0 && posterRows.Length > 0)
        {
            // Row index is item index divided by columns, capped at the last row; item 12 with 5
            // columns is in row 2.
            PosterItems.ScrollIntoView(posterRows[Math.Min(index / posterColumns, posterRows.Length - 1)]);
            PosterItems.UpdateLayout();
        }
        foreach (var button in FindVisualChildren<Button>(PosterItems))
        {
            if (button.Tag is CatalogItem item && item.Key == focusedPosterKey)
            {
                button.Focus();
                button.BringIntoView();
                return;
            }
        }
    }

    private void FocusPosterAt(int index)
    {
        if (index < 0 || index >= libraryItems.Length) return;
        focusedPosterKey = libraryItems[index].Key;
        Dispatcher.BeginInvoke(FocusRememberedPoster, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Lazy depth-first walk in pre-order; a match's own descendants are still searched, so nested
    /// matches are returned too.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject root) where T : DependencyObject
    {
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T match) yield return match;
            foreach (var descendant in FindVisualChildren<T>(child)) yield return descendant;
        }
    }

    /// <summary>
    /// Replaces any earlier details request: the old source is cancelled and disposed, and a new
    /// one linked to the window lifetime is stored, so a later call or shutdown cancels this one.
    /// After each await the method returns without touching the UI if its own request was cancelled
    /// or the window is closing, so only the newest request renders.
    /// </summary>
    private async Task ShowLibraryDetailsAsync(CatalogItem item)
    {
        focusedPosterKey = item.Key;
        detailsCancellation?.Cancel();
        detailsCancellation?.Dispose();
        var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        var token = request.Token;
        detailsCancellation = request;
        if (playing is not null) await StopPlaybackAsync();
        if (request.IsCancellationRequested || closing) return;

        showingLibraryDetails = true;
        showingLibraryPlayer = false;
        detailsLoading = true;
        // A placeholder with the item and no episodes is rendered at once, so the page shows while
        // the full details load.
        libraryDetails = new CatalogDetails(item, []);
        RenderLibraryDetails();
        WatchMovieButton.IsEnabled = false;
        DetailsLoadingLabel.Text = "Carregando detalhes…";
        DetailsLoadingBar.Visibility = Visibility.Visible;
        RetryDetailsButton.Visibility = Visibility.Collapsed;
        LibraryPlaybackRetryButton.Visibility = Visibility.Collapsed;
        UpdateContentView();
        DetailsScroll.ScrollToTop();
        try
        {
            CatalogDetails details;
            // Cached details come first, then demo data when demo mode is on without library
            // verification, and otherwise the provider.
            if (detailsCache.TryGetValue(item.Key, out var cached)) details = cached;
            else if (demo && !libraryVerification)
            {
                // Demo series get 12 episodes, 1–6 in season 1 and 7–12 in season 2, with
                // EpisodeNumber restarting each season: n = 8 gives season 2, episode (8 − 1) % 6
                // + 1 = 2.
                var episodes = item.Kind == ContentKind.Series ? Enumerable.Range(1, 12).Select(n => new CatalogItem(n.ToString(), $"Capítulo {n}", ContentKind.Episode, n <= 6 ? "1" : "2", n <= 6 ? "Temporada 1" : "Temporada 2", "mp4", "Descrição de exemplo do episódio.") { EpisodeNumber = (n - 1) % 6 + 1 }).ToArray() : [];
                details = new CatalogDetails(item with { Cast = "Elenco de demonstração", Director = "Direção de demonstração", Year = "2026", Genre = item.CategoryName }, episodes);
            }
            else
            {
                if (provider is null) return;
                // Copied to a local so the background call uses the provider current at this
                // moment even if the field changes.
                var currentProvider = provider;
                details = await Task.Run(() => currentProvider.DetailsAsync(item, token), token);
                // The cache is capped by clearing it completely once it reaches 32 entries, and a
                // result is stored only if its request was not cancelled.
                if (detailsCache.Count >= 32) detailsCache.Clear();
                if (!request.IsCancellationRequested) detailsCache[item.Key] = details;
            }
            if (request.IsCancellationRequested || closing) return;
            libraryDetails = details;
            detailsLoading = false;
            RenderLibraryDetails();
            DetailsLoadingBar.Visibility = Visibility.Collapsed;
            DetailsLoadingLabel.Text = item.Kind == ContentKind.Series ? "Escolha a temporada e o episódio." : "Escolha Assistir para abrir o player.";
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidDataException or OperationCanceledException)
        {
            // Reached for network, JSON and data errors, and for cancellations this request did
            // not cause; its own cancellations end silently in the empty handler above. Watch is
            // enabled again only for movies, since a series has no episode list to choose from.
            if (request.IsCancellationRequested || closing) return;
            detailsLoading = false;
            DetailsLoadingBar.Visibility = Visibility.Collapsed;
            DetailsLoadingLabel.Text = "Não conseguimos carregar todos os detalhes. Tente novamente.";
            RetryDetailsButton.Visibility = Visibility.Visible;
            WatchMovieButton.IsEnabled = item.Kind == ContentKind.Movie;
        }
    }
}
