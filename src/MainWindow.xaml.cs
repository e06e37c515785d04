/*
 * Partial of the main window that holds an idle "ambient" showcase, the connection badge, the
 * Início home dashboard and a scripted self-check. Keyboard and mouse input keeps restarting a
 * 4-second idle timer. When that timer fires while the catalogue is shown, nothing is playing and
 * the update panel is hidden, the ambient panel appears and a 7-second timer rotates through the
 * posters that LoadHomeAsync supplied. LoadHomeAsync takes over the shared catalogue request,
 * loads the live, movie and series catalogues in parallel and builds the rails. VerifyWindowAsync
 * drives fullscreen, filters and playback, writes pass/fail results to JSON and always closes the
 * window.
 */
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using BrineNor.Windows.Controls;
using BrineNor.Windows.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace BrineNor.Windows
{
    public partial class MainWindow : Window
    {
// Ambient mode bounds cost, resets quickly, and stops rotation during playback.
        private readonly DispatcherTimer ambientIdleTimer = new() { Interval = TimeSpan.FromSeconds(4) };
        /// <summary>
        /// Runs only while the ambient panel is visible: ShowAmbient starts it and ResetAmbient
        /// stops it.
        /// </summary>
        private readonly DispatcherTimer ambientRotationTimer = new() { Interval = TimeSpan.FromSeconds(7) };
        /// <summary>
        /// Replaced wholesale by SetAmbientItems; while it is empty, RotateAmbient shows generic
        /// text instead of a poster.
        /// </summary>
        private CatalogItem[] ambientItems = Array.Empty<CatalogItem>();
        /// <summary>
        /// Only ever incremented; the modulo at the point of use maps it into the current array.
        /// </summary>
        private int ambientIndex;
        private void InitializeAmbientMode()
        {
            // Preview events tunnel from the window before any child control handles them, so
            // every key, move or click anywhere restarts the idle countdown.
            ambientIdleTimer.Tick += (_, _) => ShowAmbient();
            ambientRotationTimer.Tick += (_, _) => RotateAmbient();
            PreviewKeyDown += (_, _) => ResetAmbient();
            PreviewMouseMove += (_, _) => ResetAmbient();
            PreviewMouseDown += (_, _) => ResetAmbient();
            // Arms the idle timer for the first time.
            ResetAmbient();
        }

        private void SetAmbientItems(IEnumerable<CatalogItem> items)
        {
            // Keeps only items with a non-empty poster, the first item for each Key, and at most
            // 40 in the caller's order, so the caller decides which posters win. The index
            // restarts so rotation begins at the first kept item.
            ambientItems = [.. items.Where(i => i.PosterUrl.Length > 0).DistinctBy(i => i.Key).Take(40)];
            ambientIndex = 0;
        }

        private void ResetAmbient()
        {
            // Returns while the named panel is still unset, since the input handlers can fire
            // before the element exists.
            if (AmbientPanel is null) return;
            AmbientPanel.Visibility = Visibility.Collapsed;
            ambientRotationTimer.Stop();
            ambientIdleTimer.Stop();
            // Stopping and then starting the timer restarts the 4-second interval from zero on
            // every input, rather than letting an earlier countdown run on.
            ambientIdleTimer.Start();
        }

        private void ShowAmbient()
        {
            // Stopped so the idle tick cannot fire again while the panel is up. If the conditions
            // fail, ResetAmbient rearms the timer, so the check repeats 4 seconds later.
            ambientIdleTimer.Stop();
            if (CatalogPanel.Visibility != Visibility.Visible || playing is not null || UpdatePanel.Visibility == Visibility.Visible) { ResetAmbient(); return; }
            AmbientPanel.Visibility = Visibility.Visible;
            // Shows the first poster at once instead of leaving the panel blank until the first
            // 7-second tick.
            RotateAmbient();
            ambientRotationTimer.Start();
        }

        private void RotateAmbient()
        {
            if (ambientItems.Length == 0)
            {
                AmbientArtwork.SourceUrl = "";
                AmbientBadge.Text = "TODO O ENTRETENIMENTO";
                AmbientTitle.Text = "Filmes, séries, esportes e TV ao vivo";
                return;
            }
            // With three items, successive calls read indices 0, 1, 2 and then 0 again.
            var item = ambientItems[ambientIndex++ % ambientItems.Length];
            AmbientArtwork.SourceUrl = item.PosterUrl;
            // Any kind other than Live or Series gets the film badge.
            AmbientBadge.Text = item.Kind == ContentKind.Live ? "AGORA NA TV" : item.Kind == ContentKind.Series ? "SÉRIE EM DESTAQUE" : "FILME EM DESTAQUE";
            AmbientTitle.Text = item.Title;
        }

        private void AmbientDismiss(object sender, MouseButtonEventArgs e)
        {
            ResetAmbient();
            // Marking the click handled keeps the dismissing click from also reaching the controls
            // under the panel.
            e.Handled = true;
        }

        private void SetConnectionState(string text, bool healthy)
        {
            // Guards calls made before the named elements exist.
            if (ConnectionText is null) return;
            ConnectionText.Text = "● " + text;
            // Healthy means green text on a dark teal badge; otherwise amber text on a dark brown
            // badge.
            ConnectionText.Foreground = new SolidColorBrush(healthy
                ? Color.FromRgb(44, 214, 126) : Color.FromRgb(255, 176, 72));
            ConnectionBadge.Background = new SolidColorBrush(healthy
                ? Color.FromRgb(16, 42, 39) : Color.FromRgb(49, 34, 22));
        }

        public async Task VerifyWindowAsync(string output)
        {
            // The marker is written before any check, so a caller can tell the run started even if
            // it later fails.
            Directory.CreateDirectory(output);
            var marker = Path.Combine(output, "window-checks-started.txt");
            File.WriteAllText(marker, "Started");
            var checks = new List<object>();
            // Records each result instead of throwing, so every check runs; only an exception ends
            // the run early.
            void Assert(string name, bool passed) => checks.Add(new { name, passed });
            try
            {
                // The demo opens on Início; the checks below run on its live section.
                await LoadSectionAsync(ContentKind.Live, false);
                // Waits for the pending filter so that list counts read below reflect the loaded
                // section.
                await filtering;
                // Yielding at ApplicationIdle lets layout and rendering finish, so ActualWidth,
                // ActualHeight and bounds are current.
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                Assert("opens-maximized", WindowState == WindowState.Maximized);
                var monitor = presentation.MonitorBounds();
                ToggleFullscreen();
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                var fullscreen = presentation.CurrentBounds();
                Assert("fullscreen-fills-monitor", fullscreen.Equals(monitor));
                // The size checks allow under 2 pixels of difference, to absorb rounding in
                // layout.
                Assert("video-fills-client-width", Math.Abs(PlayerFrame.ActualWidth - Root.ActualWidth) < 2);
                Assert("video-fills-client-height", Math.Abs(PlayerFrame.ActualHeight - Root.ActualHeight) < 2);
                Assert("controls-overlay-video", controlsHost == PlaceholderControlsHost && NormalControlsHost.ActualHeight == 0);
                ToggleFullscreen();
                Assert("restores-maximized-window", WindowState == WindowState.Maximized);

                // Second pass starting from a normal 900×600 window: two toggles in a row must
                // return exactly the original bounds.
                WindowState = WindowState.Normal;
                Width = 900; Height = 600;
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                var original = presentation.CurrentBounds();
                ToggleFullscreen(); ToggleFullscreen();
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                var restored = presentation.CurrentBounds();
                Assert("restores-normal-bounds", restored.Equals(original));
                // Baseline count from the filtered section, reused by the clear-filters and
                // channel-picker checks.
                var filteredCount = ItemsList.Items.Count;
                RecentClick(this, new RoutedEventArgs());
                Assert("recent-empty-state-has-clear-action", ItemsList.Items.Count == 0 && ClearFiltersButton.Visibility == Visibility.Visible);
                ClearFiltersClick(this, new RoutedEventArgs());
                Assert("clear-filters-restores-catalog", ItemsList.Items.Count == filteredCount);
                PreparePlaybackPreview();
                Assert("channel-picker-keeps-current-list", PlaybackChannelBox.Items.Count == filteredCount && PlaybackChannelBox.SelectedIndex == 0);
                Assert("quality-picker-defaults-to-best-automatic",
                    VideoQualityBox.IsVisible && VideoQualityBox.SelectedValue is int quality && quality == 0);
                ShowPlaybackLoading("Aguardando os primeiros dados…");
                Assert("loading-feedback-is-immediate",
                    PlayerLoadingPanel.IsVisible && PlayerBufferProgress.IsIndeterminate &&
                    PlayerCancelLoadingButton.IsVisible);
                // Feeds a measured 42% for the current request; the bar must turn determinate and
                // show that figure.
                HandleBuffering(playbackRequest, 42);
                Assert("measured-buffer-is-honest",
                    !PlayerBufferProgress.IsIndeterminate &&
                    Math.Abs(PlayerBufferProgress.Value - 42) < 0.1 &&
                    PlayerLoadingStage.Text.Contains("42%"));
                SetPlaybackLoading(false);
                Assert("loading-feedback-can-close",
                    !PlayerLoadingPanel.IsVisible && !NativeLoadingPanel.IsVisible);

                // Draws a 160×90 solid image and saves it as a PNG, used as local media for the
                // real player.
                var image = new RenderTargetBitmap(160, 90, 96, 96, PixelFormats.Pbgra32);
                var drawing = new DrawingVisual();
                using (var context = drawing.RenderOpen()) context.DrawRectangle(Brushes.DarkCyan, null, new Rect(0, 0, 160, 90));
                image.Render(drawing);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                var fixture = Path.Combine(output, "local-player.png");
                using (var stream = File.Create(fixture)) encoder.Save(stream);
                // A fresh request id for this playback; StopAsync below takes a newer one again.
                var request = ++playbackRequest;
                var dispatchTicks = 0;
                // A 20 ms timer counts ticks while the player initialises and plays. More than 2
                // ticks shows the dispatcher was not blocked during that time.
                var responsiveness = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
                responsiveness.Tick += (_, _) => dispatchTicks++;
                responsiveness.Start();
                var player = await engine.InitializeAsync(lifetime.Token);
                Video.MediaPlayer = player;
                Video.Visibility = Visibility.Visible;
                Video.UpdateLayout();
                await engine.PlayAsync(request, new Uri(Path.GetFullPath(fixture)), 0, 0, lifetime.Token, 1500);
                ToggleFullscreen();
                await Task.Delay(500);
                responsiveness.Stop();
                Assert("dispatcher-responsive-during-player-load", dispatchTicks > 2);
                Assert("native-video-controls-host", controlsHost == NativeControlsHost);
                Assert("channel-picker-available-in-fullscreen", ChannelControls.IsVisible && PlaybackChannelBox.ActualWidth > 100 && NextChannelButton.IsEnabled);
                Assert("native-video-surface-fills-window",
                    Math.Abs(Video.ActualWidth - Root.ActualWidth) < 2 &&
                    Math.Abs(Video.ActualHeight - Root.ActualHeight) < 2);
                ToggleFullscreen();
                Assert("restores-controls-after-native-video", controlsHost == NormalControlsHost);
                await engine.StopAsync(++playbackRequest);
                // Results are written here only on success. The catch writes the checks gathered
                // so far plus the exception type and message and sets exit code 1, and the finally
                // closes the window in both cases.
                File.WriteAllText(Path.Combine(output, "window-checks.json"), JsonSerializer.Serialize(checks, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(output, "window-checks.json"), JsonSerializer.Serialize(new { checks, error = ex.GetType().Name, ex.Message }, new JsonSerializerOptions { WriteIndented = true }));
                Environment.ExitCode = 1;
            }
            finally { Close(); }
        }

        /// <summary>
        /// Set by LoadHomeAsync when the dashboard is shown, and cleared by HomeCardClick before it
        /// opens a section.
        /// </summary>
        private bool homeVisible;

        private async void HomeClick(object sender, RoutedEventArgs e)
        {
            await LoadHomeAsync();
        }

        private void HomeMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each rail's horizontal ScrollViewer would take the wheel; the dashboard scrolls
            // first and marks it handled, so the wheel over a rail moves Início up and down.
            HomeDashboard.ScrollToVerticalOffset(HomeDashboard.VerticalOffset - e.Delta);
            // A wheel-up Delta of 120 lowers the offset by 120, moving the dashboard up.
            e.Handled = true;
        }

        private async Task<Catalog> HomeCatalogAsync(ContentKind kind, bool refresh)
        {
            // Demo mode returns fixed demo data without touching the network or the cache.
            if (demo) return DemoCatalog(kind);
            // Without refresh, a catalogue already cached for this kind is reused. A missing
            // provider yields an empty catalogue, which is not cached.
            if (!refresh && cache.TryGetValue(kind, out var existing)) return existing;
            if (provider is null) return new Catalog(Array.Empty<Category>(), Array.Empty<CatalogItem>());
            var value = await provider.LoadAsync(kind, lifetime.Token);
            cache[kind] = value;
            return value;
        }

        private async Task LoadHomeAsync(bool refresh = false)
        {
            if (closing) return;
            // The home load takes over the catalogue request, so a section still loading cannot
            // overwrite the dashboard, and opening a section cancels this load in turn.
            var request = BeginCatalogRequest();
            var token = request.Token;
            // Leaving a section stops what it was playing, as LoadSectionAsync does.
            if (playing != null) await StopPlaybackAsync();
            // Re-checked after each await, because a newer request or the window closing may have
            // taken over meanwhile.
            if (request.IsCancellationRequested || closing) return;
            homeVisible = true;
            UpdateContentView();
            UpdateNavigation();
            SectionTitle.Text = "Início";
            SetLoading(true); RetryCatalogButton.Visibility = Visibility.Collapsed; StatusLabel.Text = "Carregando o início…";
            try
            {
                // Runs the three loads in parallel; the results come back in argument order: live,
                // movie, series.
                var loaded = await Task.WhenAll(HomeCatalogAsync(ContentKind.Live, refresh), HomeCatalogAsync(ContentKind.Movie, refresh), HomeCatalogAsync(ContentKind.Series, refresh));
                if (request.IsCancellationRequested || closing) return;
                // Channels are grouped as in the live section, so their keys are the ones that
                // history and the section use.
                var live = (await BuildLiveAsync(loaded[0], token)).Items;
                if (request.IsCancellationRequested || closing) return;
                var movies = loaded[1].Items;
                var series = loaded[2].Items;
                var all = live.Concat(movies).Concat(series).ToArray();
                // Channel matches against these terms decide the Esportes rail.
                string[] sports = ["esporte", "futebol", "sport", "espn"];
                var rails = new List<HomeRail>();
                // Rails are added in a fixed order, so this order sets their order on the
                // dashboard.
                AddRail("Continuar assistindo", TakeDistinct(all.Where(IsInProgress).OrderByDescending(ContinueWatchingOrder)), rails);
                AddRail("Vistos recentemente", TakeDistinct(all.Where(i => session.Recent.ContainsKey(i.Key)).OrderByDescending(RecentlyWatchedOrder)), rails);
                AddRail("Esportes", TakeDistinct(live.Where(i => MatchesAnyTerm(i, sports))), rails);
                AddRail("Canais ao vivo", TakeDistinct(live), rails);
                AddRail("Filmes", TakeDistinct(movies), rails);
                AddRail("Séries", TakeDistinct(series), rails);
                AddRail("Seu histórico", TakeDistinct(all.Where(HasViewingHistory).OrderByDescending(HistoryOrder)), rails);
                HomeRails.ItemsSource = rails;
                // Posters of films and series come first, so they fill the ambient list before
                // channel logos.
                SetAmbientItems(movies.Concat(series).Concat(live));
                // Demo mode leaves the connection badge unchanged.
                StatusLabel.Text = demo ? "Demonstração visual · conteúdo fictício · reprodução indisponível." : "Catálogo atualizado. Escolha um título para assistir.";
                if (!demo) SetConnectionState("Catálogo online", true);
            }
            catch (OperationCanceledException) when (request.IsCancellationRequested)
            {
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidDataException or OperationCanceledException)
            {
                // Other cancellations and load failures show the retry button, unless this request
                // was superseded or the window is closing.
                if (request.IsCancellationRequested || closing) return;
                StatusLabel.Text = "Não conseguimos carregar o início. Confira a conexão e tente novamente.";
                // Tells a missing network apart from a catalogue that is unreachable while the
                // network is up.
                SetConnectionState(NetworkInterface.GetIsNetworkAvailable() ? "Catálogo indisponível" : "Sem conexão com a internet", false);
                RetryCatalogButton.Visibility = Visibility.Visible;
            }
            finally
            {
                // As in LoadSectionAsync, only the request that still owns catalogCancellation
                // clears the loading state.
                if (ReferenceEquals(catalogCancellation, request) && !closing) SetLoading(false);
            }
        }

        private async void HomeCardClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: CatalogItem item }) return;
            // Cleared first so that the section load shows the section view rather than the
            // dashboard.
            homeVisible = false;
            await LoadSectionAsync(item.Kind, false);
            // Prefers the matching item from the freshly loaded section, by Key or Id, and falls
            // back to the card's own item if none matches.
            var target = catalog.Items.FirstOrDefault(i => i.Key == item.Key || i.Id == item.Id) ?? item;
            // Live channels start playing at once; films and series open their details.
            if (target.Kind == ContentKind.Live) await StartPlaybackAsync(target);
            else await ShowLibraryDetailsAsync(target);
        }

        private void RootSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Passes the new client size to the layout logic on every resize.
            UpdateLayoutForSize(e.NewSize.Width, e.NewSize.Height);
        }
    }
}
