/*
 * Event handlers for the main window. Selecting an item fills the detail pane and, for a live
 * channel, fetches a short programme guide in the background. Every play gesture goes through
 * OpenSelectionAsync, and the favorite and filter controls change the shared fields favoritesOnly,
 * section and homeVisible before calling ApplyFilter. Persist takes a copy of the session and
 * chains each save onto the last, so writes happen in call order. Closing cancels all pending
 * work, saves, and waits up to three seconds for the player and the pending save before shutting
 * the application down.
 */
using BrineNor.Windows.Services;
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media;
using LibVLCSharp.Shared;

namespace BrineNor.Windows;

public partial class MainWindow : Window
{
    private async void ItemSelected(object sender, SelectionChangedEventArgs e)
    {
        if (ItemsList.SelectedItem is not CatalogItem item)
        {
            return;
        }
        // With variants, the badge lists the distinct, non-empty quality labels. For example,
        // labels "FHD", "HD", "FHD" and "" give "AO VIVO · FHD / HD".
        SelectedBadge.Text = item.Variants.Length == 0 ? item.Badge : "AO VIVO · " + string.Join(" / ", item.Variants.Select(v => QualityLabel(v.Title)).Where(s => s.Length > 0).Distinct());
        SelectedTitle.Text = item.Title;
        SelectedPlot.Text = string.IsNullOrWhiteSpace(item.Plot) ? item.CategoryName : item.Plot;
        // Series always offer the episode list. For other kinds, a saved position above 5000 shows
        // "Continuar" with that position formatted; no entry, or 5000 or less, shows plain
        // "Assistir".
        PlayButton.Content = item.Kind == ContentKind.Series ? "Ver episódios" : session.Progress.TryGetValue(item.Key, out var saved) && saved > 5000 ? "Continuar · " + FormatTime(saved) : "▶  Assistir";
        PlayButton.IsEnabled = true;
        FavoriteButton.IsEnabled = true;
        FavoriteButton.Content = session.Favorites.Contains(item.Key) ? "★  Favoritado" : "☆  Favoritar";
        if (item.Kind == ContentKind.Live && provider is not null && !demo)
        {
            // Only the latest selection's guide request stays alive. Linking it to lifetime means
            // closing the window cancels it too.
            epgCancellation?.Cancel();
            epgCancellation?.Dispose();
            var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            epgCancellation = request;
            // A network, parse, data or cancellation failure is swallowed, so the plain plot or
            // category set above stays on screen.
            try
            {
                // The guide is asked for the first variant when there are any, otherwise for the
                // item itself.
                var epgItem = item.Variants.FirstOrDefault() ?? item;
                var programmes = await provider.ShortEpgAsync(epgItem, request.Token);
                // The await may finish after the user has moved on, so the result is dropped if it
                // was cancelled or a different key is now selected.
                if (request.IsCancellationRequested || ItemsList.SelectedItem is not CatalogItem selected || selected.Key != item.Key) return;
                var now = DateTimeOffset.Now;
                var current = programmes.FirstOrDefault(p => p.IsCurrent(now));
                // "Next" is the first programme, in the order returned, that starts at or after
                // the current one ends, or at or after now when nothing is on.
                var next = programmes.FirstOrDefault(p => p.Start >= (current?.End ?? now));
                if (current is not null)
                {
                    SelectedPlot.Text = $"Agora · {current.Title} · até {current.End.LocalDateTime:HH:mm}" + (next is null ? "" : $"\nDepois · {next.Title} · {next.Start.LocalDateTime:HH:mm}");
                }
            }
            catch (Exception exception) when (exception is HttpRequestException or JsonException or InvalidDataException or OperationCanceledException) { }
        }
    }

    /// <summary>
    /// Shared by the play button, double-click and Enter. Demo mode explains why nothing plays;
    /// with no provider the gesture is ignored.
    /// </summary>
    private async Task OpenSelectionAsync()
    {
        if (ItemsList.SelectedItem is not CatalogItem item) return;
        if (demo)
        {
            StatusLabel.Text = "Modo demonstração: os títulos são fictícios e não possuem transmissão.";
            return;
        }
        if (provider is null)
        {
            return;
        }
        await StartPlaybackAsync(item, false);
    }

    private void Persist()
    {
        if (demo || preview) return;
        // The collections are rebuilt into new instances, so later edits to the live session do
        // not change what the background save writes.
        var copy = new DeviceSession
        {
            InstallationId = session.InstallationId,
            Secret = session.Secret,
            Token = session.Token,
            AccountFingerprint = session.AccountFingerprint,
            Favorites = session.Favorites.ToHashSet(),
            Progress = new(session.Progress),
            Recent = new(session.Recent),
            Durations = new(session.Durations),
            Watched = session.Watched.ToHashSet(),
            StableStreams = new(session.StableStreams),
            PreferredQualityRank = session.PreferredQualityRank,
            Volume = session.Volume
        };
        // Each save awaits the one before it, so snapshots reach the store in the order Persist
        // was called. WindowClosing awaits this chain.
        persistence = SaveSnapshotAsync(persistence, copy);
    }

    private async Task SaveSnapshotAsync(Task previous, DeviceSession copy)
    {
        try
        {
            await previous;
            // Writing to the store runs on the thread pool, keeping the UI thread free.
            await Task.Run(() => store.Save(copy));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // The current session remains usable in memory; the next successful change retries persistence.
            if (!closing) StatusLabel.Text = "Não foi possível salvar as preferências deste computador.";
        }
    }

    private async void RetryClick(object sender, RoutedEventArgs e)
    {
        await CheckAccessAsync();
    }

    private void DemoClick(object sender, RoutedEventArgs e)
    {
        // Enters the mode --demo starts: fictitious titles only. The demo flag keeps the access
        // check, playback and saving off, and, as with --demo, network changes are not watched.
        demo = true;
        accessTimer.Stop();
        NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;
        PreparePreview(true);
    }

    /// <summary>
    /// Any failure, whether parsing the feed address or launching it, shows the message.
    /// GetLeftPart(Authority) keeps only the scheme, host and port, so a feed path is cut off.
    /// </summary>
    private void SiteClick(object sender, RoutedEventArgs e)
    {
        // The site is the host the update feed is served from.
        try { Process.Start(new ProcessStartInfo(new Uri(WindowsUpdates.Feed).GetLeftPart(UriPartial.Authority)) { UseShellExecute = true }); }
        catch { ActivationMessage.Text = "Não foi possível abrir o site neste aparelho."; }
    }

    private async void SwitchAccountClick(object sender, RoutedEventArgs e)
    {
        // The demo has no account, and nothing stored belongs to it.
        if (demo) return;
        // The message passed in is shown to the user once the account is dropped.
        await DropAccountAsync("Você saiu da conta. Para entrar de novo, informe o código deste aparelho ao responsável pelo seu acesso.");
    }

    /// <summary>
    /// Closing the window goes through WindowClosing, which does the saving and cleanup.
    /// </summary>
    private void LogoutClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Raised on a background thread, so the window is only touched through Dispatch.
    /// </summary>
    private void NetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        Dispatch(async () =>
        {
            if (!e.IsAvailable)
            {
                // Going offline only updates the indicator; nothing is cancelled.
                SetConnectionState("Sem conexão com a internet", false);
                return;
            }
            SetConnectionState("Conexão restabelecida", true);
            // Without an account the access check runs again. With one, only a view whose load
            // failed is reloaded, so playback and open details are left alone.
            if (account is null) await CheckAccessAsync();
            else if (RetryCatalogButton.Visibility == Visibility.Visible)
            {
                // The retry button is hidden first, so a new failure can show it again. The reload
                // passes true, as RefreshClick does.
                RetryCatalogButton.Visibility = Visibility.Collapsed;
                if (homeVisible) await LoadHomeAsync(true);
                else await LoadSectionAsync(section, true);
            }
        });
    }

    private void CopyCodeClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The installation code is what gets shared. The clipboard can be held by another
            // process, which raises COMException.
            Clipboard.SetText(session.InstallationId);
            ActivationMessage.Text = "Código copiado. Envie ao responsável pelo seu acesso.";
        }
        catch (COMException)
        {
            ActivationMessage.Text = "Não foi possível copiar. Você pode anotar o código exibido acima.";
        }
    }

    private async void NavigateClick(object sender, RoutedEventArgs e)
    {
        // Section buttons carry a ContentKind name in Tag. Any other sender or tag is ignored.
        if (sender is Button { Tag: string tag } && Enum.TryParse(tag, out ContentKind kind))
        {
            homeVisible = false;
            HomeDashboard.Visibility = Visibility.Collapsed;
            await LoadSectionAsync(kind, false);
        }
    }

    private async void RefreshClick(object sender, RoutedEventArgs e)
    {
        if (homeVisible) await LoadHomeAsync(true);
        else await LoadSectionAsync(section, true);
    }

    /// <summary>
    /// Same reload as RefreshClick, but it also hides the retry button.
    /// </summary>
    private async void RetryCatalogClick(object sender, RoutedEventArgs e)
    {
        RetryCatalogButton.Visibility = Visibility.Collapsed;
        if (homeVisible) await LoadHomeAsync(true);
        else await LoadSectionAsync(section, true);
    }

    /// <summary>
    /// Resets every filter to its neutral value and sorts A–Z, then refreshes the list and the
    /// navigation state.
    /// </summary>
    private void ClearFiltersClick(object sender, RoutedEventArgs e)
    {
        favoritesOnly = false;
        SearchBox.Text = "";
        CategoryBox.SelectedValue = "";
        GenreBox.SelectedValue = "";
        YearBox.SelectedValue = "";
        SortBox.SelectedValue = "az";
        ApplyFilter();
        UpdateNavigation();
    }

    private async void RecentClick(object sender, RoutedEventArgs e)
    {
        // From Início the current section opens first, then shows its list.
        if (homeVisible) await LoadSectionAsync(section);
        favoritesOnly = false;
        SearchBox.Text = "";
        CategoryBox.SelectedValue = "@recent";
    }

    private async void BackClick(object sender, RoutedEventArgs e)
    {
        await CloseLibraryAsync();
    }

    private void SearchChanged(object sender, TextChangedEventArgs e)
    {
        // The null check lets the handler run before SearchHint exists.
        if (SearchHint is not null) SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Each keystroke cancels any filtering in progress and restarts the timer's countdown, so
        // the timer fires only after an interval with no typing.
        filterCancellation?.Cancel();
        searchTimer.Stop();
        searchTimer.Start();
    }

    private void CategoryChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyFilter();
        // FavoritesButton may not exist yet when this first fires.
        if (FavoritesButton is not null) UpdateNavigation();
    }

    private void LibraryFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        // While changingFilters is set, selection changes do not re-filter.
        if (!changingFilters) ApplyFilter();
    }

    private async void FavoritesClick(object sender, RoutedEventArgs e)
    {
        // From Início the current section opens first and then shows its favorites, whatever
        // filter it kept.
        var fromHome = homeVisible;
        // Leaving Início loads the current section before its favorites are shown.
        if (fromHome) await LoadSectionAsync(section);
        // In a non-live section, open library details are closed first so the filtered list is
        // visible.
        if (section is not ContentKind.Live && showingLibraryDetails) await CloseLibraryAsync();
        if (section is ContentKind.Live)
        {
            favoritesOnly = false;
            // Live favorites are a category. From Início this always selects "@favorites";
            // otherwise a second press returns to "" (all).
            CategoryBox.SelectedValue = !fromHome && CategoryBox.SelectedValue as string == "@favorites" ? "" : "@favorites";
        }
        else
        {
            // Other sections use the favoritesOnly flag. From Início it is forced on; otherwise
            // each press flips it, and the category is cleared.
            favoritesOnly = fromHome || !favoritesOnly;
            CategoryBox.SelectedValue = "";
        }
        UpdateNavigation();
        ApplyFilter();
    }

    private void FavoriteClick(object sender, RoutedEventArgs e)
    {
        if (ItemsList.SelectedItem is not CatalogItem item)
        {
            return;
        }
        // Add returns false when the key is already present, so removing it then makes the button
        // a toggle.
        if (!session.Favorites.Add(item.Key))
        {
            session.Favorites.Remove(item.Key);
        }
        Persist();
        FavoriteButton.Content = session.Favorites.Contains(item.Key) ? "★  Favoritado" : "☆  Favoritar";
        // The visible list is re-filtered when it is limited to favorites, so an unfavorited item
        // leaves the view at once; otherwise it is redrawn, so the star follows.
        if (favoritesOnly || CategoryBox.SelectedValue as string == "@favorites")
        {
            ApplyFilter();
        }
        else
        {
            ItemsList.Items.Refresh();
        }
    }

    private async void PlayClick(object sender, RoutedEventArgs e)
    {
        await OpenSelectionAsync();
    }

    private async void PlayDoubleClick(object sender, MouseButtonEventArgs e)
    {
        await OpenSelectionAsync();
    }

    private async void ListKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await OpenSelectionAsync();
        }
    }

    /// <summary>
    /// The player shortcuts the "Reproduzir" tooltip promises: F11 fullscreen, P/N previous/next
    /// channel, Space pause, Esc leaves fullscreen or else stops, M mute. Only while the catalogue
    /// is shown and usable, never while typing a search, and never with a modifier held.
    /// </summary>
    private async void PlayerShortcutKeyDown(object sender, KeyEventArgs e)
    {
        // Ignores keys while the catalogue is hidden or disabled, while the search box has focus,
        // or when any modifier is held.
        if (CatalogPanel.Visibility != Visibility.Visible || !CatalogPanel.IsEnabled || SearchBox.IsKeyboardFocusWithin || Keyboard.Modifiers != ModifierKeys.None) return;
        // Handled is set before any await, while the key is still being routed.
        switch (e.Key)
        {
            case Key.F11:
                e.Handled = true;
                ToggleFullscreen();
                break;
            case Key.P or Key.N:
                e.Handled = true;
                // N moves +1 channel and P moves −1.
                await StepChannelAsync(e.Key == Key.N ? 1 : -1);
                break;
            // Without something to pause, Space still presses the focused button.
            case Key.Space when PauseButton.IsEnabled:
                e.Handled = true;
                PauseClick(sender, e);
                break;
            // The case order matters: Esc first leaves fullscreen, and only a later Esc, outside
            // fullscreen, stops playback. If neither applies, Esc is not handled.
            case Key.Escape when fullscreen:
                e.Handled = true;
                ToggleFullscreen();
                break;
            case Key.Escape when playing is not null:
                e.Handled = true;
                StopClick(sender, e);
                break;
            case Key.M:
                e.Handled = true;
                MuteClick(sender, e);
                break;
        }
    }

    private async void WindowClosing(object? sender, CancelEventArgs e)
    {
        // The first close is cancelled so the async cleanup can run. The closing flag stops a
        // second close from repeating it. Once closeReady is set, the Shutdown at the end lets the
        // close through.
        if (closeReady) return;
        e.Cancel = true;
        if (closing) return;
        closing = true;
        NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;
        lifetime.Cancel();
        updateCancellation?.Cancel();
        detailsCancellation?.Cancel();
        epgCancellation?.Cancel();
        catalogCancellation?.Cancel();
        filterCancellation?.Cancel();
        accessTimer.Stop();
        playerTimer.Stop();
        searchTimer.Stop();
        controlsTimer.Stop();
        // SaveProgress runs before Persist, which copies the session at call time.
        SaveProgress();
        Persist();
        // The video view is detached from the player before the engine is disposed.
        Video.MediaPlayer = null;
        var playerShutdown = engine.DisposeAsync();
        ObservePlayerTask(playerShutdown);
        // Closing goes ahead after 3000 ms even if the player shutdown or the pending save has not
        // finished.
        await Task.WhenAny(Task.WhenAll(playerShutdown, persistence), Task.Delay(3000));
        // The HTTP clients and token sources are disposed only after the wait, since pending work
        // could still be using them.
        activationHttp.Dispose();
        catalogHttp.Dispose();
        catalogCancellation?.Dispose();
        filterCancellation?.Dispose();
        detailsCancellation?.Dispose();
        lifetime.Dispose();
        closeReady = true;
        // Shutdown is queued rather than called, so it runs after this handler has returned.
        Dispatcher.BeginInvoke(() => Application.Current.Shutdown());
    }

    /// <summary>
    /// Builds fictitious catalogues. For live, 14 sample channels are returned with an empty
    /// category array; each channel's group label is its category id, and its name is that label
    /// prefixed with "CANAIS | ". For other kinds the titles cycle over three categories by index %
    /// 3, so the fourth title (index 3) lands back in category "1". Keys are 1-based strings. Kinds
    /// other than movie and series get the eight-name list.
    /// </summary>
    private static Catalog DemoCatalog(ContentKind kind)
    {
        string[] movies = ["Horizontes distantes", "Uma viagem inesperada", "Além do oceano", "O último verão"];
        string[] series = ["Novos caminhos", "Entre montanhas", "Planeta azul", "Histórias da cidade"];
        Category[] categories = [new("1", kind == ContentKind.Live ? "Entretenimento" : "Aventura"), new("2", "Esportes"), new("3", "Documentários")];
        if (kind == ContentKind.Live)
        {
            var channels = new[]
            {
        ("Globo RJ FHD", "ABERTOS"), ("Globo RJ HD", "ABERTOS"), ("TV Anhanguera FHD", "ABERTOS"),
        ("SBT SP HD", "ABERTOS"), ("Record Goiás HD", "ABERTOS"), ("SporTV FHD", "SPORTV"),
        ("SporTV HD", "SPORTV"), ("ESPN HD", "ESPN"), ("HBO FHD", "REDE HBO"),
        ("Discovery Kids HD", "DISCOVERY"), ("Record Minas Gerais HD", "ABERTOS"), ("NBA 01 HD", "NBA & NFL"),
        ("GloboNews HD", "NOTICIAS"), ("History HD", "DOCUMENTARIOS")
    };
            return new Catalog([], channels.Select((example, index) => new CatalogItem(
                (index + 1).ToString(), example.Item1, ContentKind.Live, example.Item2, "CANAIS | " + example.Item2, "ts",
                "Exemplo de catálogo. O modo demonstração não transmite canais.")).ToArray());
        }
        string[] names = kind == ContentKind.Movie ? movies : (kind == ContentKind.Series ? series : ["NORROVIO Showcase", "Arena Esportes", "Mundo Documentários", "Sessão Cinema", "Cultura e Arte", "Esportes ao vivo", "Natureza em foco", "Entretenimento HD"]);
        return new Catalog(categories, names.Select((name, index) => new CatalogItem(
            (index + 1).ToString(), name, kind, categories[index % 3].Id, categories[index % 3].Name, "mp4",
            "Conteúdo fictício para demonstrar a interface do NORROVIO IPTV para Windows.")).ToArray());
    }

}
