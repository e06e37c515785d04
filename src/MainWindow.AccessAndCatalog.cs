/*
 * Holds the main window's state and drives access checking and catalogue loading. The constructor
 * loads or builds a session and wires timers, player events and the window hook. On load, a real
 * window starts an update check and the access timer, then runs CheckAccessAsync. An approval
 * installs the account and provider and loads the home view. A denial goes through
 * DropAccountAsync. LoadSectionAsync takes a catalogue from memory, the disk cache or the
 * provider, one request at a time, then hands it to SetCatalog, which rebuilds the filter boxes
 * and runs ApplyFilter; the closing, changingFilters and loading flags gate these steps.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Threading;
using System.Text.Json.Serialization;
using BrineNor.Windows.Services;

namespace BrineNor.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Filtered non-live titles that DisplayPosterPage pages through; live channels go to ItemsList
    /// instead.
    /// </summary>
    CatalogItem[] libraryItems = [];
    bool detailsRequested;
    /// <summary>
    /// Emptied by ClearAccountAsync, so details fetched for one account are never shown for
    /// another.
    /// </summary>
    readonly Dictionary<string, CatalogDetails> detailsCache = new();
    PosterRow[] posterRows = [];
    int posterColumns = 1;
    /// <summary>
    /// Reset to 0 on every filter pass, so any new search or filter starts the posters on the first
    /// page.
    /// </summary>
    int posterPage;
    /// <summary>
    /// A font size: the short window's placeholder icon and the library title share it.
    /// </summary>
    const double TitleFontSize = 34;
    bool demo;
    readonly bool preview;
    readonly SessionStore store = new();
    readonly DeviceSession session;
    readonly PlaybackEngine engine = new();
    /// <summary>
    /// Cancelled once when the window starts closing; every request of the window is linked to it.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    readonly WindowPresentation presentation;
    readonly CatalogCache diskCache = new();
    readonly WindowsUpdates updates = new();
    /// <summary>
    /// Raw catalogue per kind as loaded. Live catalogues are stored ungrouped and grouped again on
    /// each display, so a cache hit still goes through BuildLiveAsync.
    /// </summary>
    readonly Dictionary<ContentKind, Catalog> cache = new();
    readonly HttpClient catalogHttp = new();
    readonly HttpClient activationHttp = new();
    /// <summary>
    /// Re-checks access every 30 seconds until an approval, then every 5 minutes; failures and
    /// denials set it back to 30 seconds.
    /// </summary>
    readonly DispatcherTimer accessTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    readonly DispatcherTimer playerTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Its tick handler stops it before filtering, so each start yields at most one filter pass.
    /// </summary>
    readonly DispatcherTimer searchTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
    /// <summary>
    /// Hides the fullscreen controls after 3 seconds without movement.
    /// </summary>
    readonly DispatcherTimer controlsTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Counts the next episode down one second at a time.
    /// </summary>
    readonly DispatcherTimer nextEpisodeTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    ContentControl? controlsHost;
    ContentKind section;
    /// <summary>
    /// The catalogue on screen, grouped when live; SetCatalog replaces it and ApplyFilterAsync
    /// reads its items.
    /// </summary>
    Catalog catalog = new([], []);
    XtreamClient? provider;
    Account? account;
    CatalogItem? playing;
    PlaybackSnapshot? snapshot;
    bool fullscreen;
    bool compact;
    bool closing;
    bool closeReady;
    bool checking;
    bool checkingUpdate;
    bool loading;
    bool changingFilters;
    bool favoritesOnly;
    bool showingLibraryDetails;
    bool showingLibraryPlayer;
    bool detailsLoading;
    CatalogDetails? libraryDetails;
    bool libraryVerification;
    bool libraryFilterDirty;
    string? focusedPosterKey;
    CatalogItem[] channelQueue = [];
    int playbackRequest;
    int playbackAttempt;
    bool playbackConfirmed;
    bool playbackLoading;
    string playbackLoadingStage = "";
    float? playbackBufferPercent;
    DateTime loadingStarted;
    DateTime progressSaved;
    int recoveringRequest = -1;
    LiveRecoveryPlan? recoveryPlan;
    VodRecoveryPlan? vodRecoveryPlan;
    PlaybackAttempt? activeAttempt;
    PlaybackHealth playbackHealth = new(DateTime.UtcNow);
    CatalogItem? retryPlayback;
    CatalogItem? queuedEpisode;
    int nextEpisodeSeconds;
    long subtitleDelayMicroseconds;
    bool syncingTracks;
    bool syncingQuality;
    bool syncingChannel;
    bool buildingSeasons;
    VideoSizingMode videoSizingMode;
    Point lastMousePoint;
    int lastVolume;
    bool preferencesReady;
    Task persistence = Task.CompletedTask;
    WindowsUpdate? availableUpdate;
    string? preparedUpdate;
    CancellationTokenSource? updateCancellation;
    CancellationTokenSource? filterCancellation;
    CancellationTokenSource? catalogCancellation;
    CancellationTokenSource? detailsCancellation;
    CancellationTokenSource? epgCancellation;

    public MainWindow(bool demo = false, bool preview = false)
    {
        this.demo = demo;
        this.preview = preview;
        // Demo and preview windows build their session in memory instead of reading the store, so
        // nothing they do reads saved account data.
        session = demo || preview ? new DeviceSession { InstallationId = "BRINENOR-DEMO", Secret = new string('0', 64) } : store.Load();
        InitializeComponent();
        // The static favourite check reads this window's session, so any favourite change shows in
        // CatalogItem without another lookup.
        CatalogItem.IsFavorite = key => session.Favorites.Contains(key);
        SortBox.ItemsSource = new[] { new Category("az", "Nome A–Z"), new Category("za", "Nome Z–A"), new Category("year", "Mais recentes"), new Category("year_asc", "Mais antigos"), new Category("rating", "Melhor avaliação"), new Category("provider", "Ordem do catálogo") };
        SortBox.SelectedValue = "az";
        VolumeSlider.Value = Math.Clamp(session.Volume, 0, 100);
        // Holds 80 when the saved volume is 0: a saved 0 puts the slider at 0 while lastVolume
        // holds 80; a saved 45 gives 45 for both.
        lastVolume = session.Volume > 0 ? session.Volume : 80;
        // Set only after the sort box and slider have their starting values.
        preferencesReady = true;
        presentation = new WindowPresentation(this);
        controlsHost = NormalControlsHost;
        DeviceCode.Text = session.InstallationId;
        SidebarCode.Text = session.InstallationId;
        ActivationVersion.Text = $"WINDOWS 10 / 11  ·  VERSÃO {AppInfo.Version}";
        SidebarVersion.Text = $"Versão {AppInfo.Version}";
        catalogHttp.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.UserAgent);
        activationHttp.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.UserAgent);
        accessTimer.Tick += AccessTimerTick;
        playerTimer.Tick += async (_, _) => await UpdatePlaybackAsync();
        searchTimer.Tick += (_, _) => { searchTimer.Stop(); ApplyFilter(); };
        controlsTimer.Tick += (_, _) => HideIdleControls();
        InitializePlaybackExperience();
        InitializeAmbientMode();
        // Both engine events pass through Dispatch with their request number, so the handlers run
        // on the window's dispatcher and can ignore stale requests.
        engine.StateChanged += (request, state) => Dispatch(() => HandlePlaybackState(request, state));
        engine.BufferingChanged += (request, percent) => Dispatch(() => HandleBuffering(request, percent));
        // The message hook is added on SourceInitialized because the window handle first exists
        // then.
        SourceInitialized += (_, _) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WindowMessage);
        // Only a real session reacts to network changes; demo and preview never reach the
        // provider.
        if (!demo && !preview) System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;
    }

    /// <summary>
    /// A preview waits for PreparePreview from its caller, a demo shows its fictional catalogue at
    /// once, and only a real window checks updates and access. The update check is started without
    /// awaiting it, so the first access check runs in parallel.
    /// </summary>
    async void WindowLoaded(object sender, RoutedEventArgs e)
    {
        if (preview) return;
        if (demo) { PreparePreview(true); return; }
        CheckUpdatesAsync(false);
        accessTimer.Start();
        await CheckAccessAsync();
    }

    /// <summary>
    /// False only puts a sample code on the activation panel; true switches to the catalogue and
    /// loads the home view with false as its argument.
    /// </summary>
    public void PreparePreview(bool showCatalog)
    {
        if (!showCatalog) { DeviceCode.Text = "BRINENOR-123456"; return; }
        ActivationPanel.Visibility = Visibility.Collapsed; CatalogPanel.Visibility = Visibility.Visible; AccessLabel.Text = "●  Demonstração visual";
        StatusLabel.Text = "Modo demonstração · títulos fictícios · sem conexão com o painel ou reprodução.";
        LoadHomeAsync(false);
    }

    async Task CheckAccessAsync()
    {
        // The checking flag keeps timer ticks and the retry button from starting a second check
        // while one is running.
        if (checking || demo || preview || closing) return;
        checking = true; RetryButton.IsEnabled = false;
        ActivationMessage.Text = "Verificando acesso…";
        try
        {
            var result = await new ActivationClient(activationHttp).LoadAsync(session, lifetime.Token);
            // The window may have started closing during the request; nothing is touched then.
            if (closing) return;
            if (result.State == AccessState.Ready && result.Account is { } authorized)
            {
                // Compared with !=, so the first approval after start (account still null) always
                // counts as a change and triggers a home load.
                var changed = account != authorized;
                if (changed) await ClearAccountAsync();
                // A different fingerprint means a different account: per-account records and the
                // disk cache are wiped before the new fingerprint is saved. The same account after
                // a restart keeps its favourites and progress.
                var fingerprint = SessionStore.Fingerprint(authorized);
                if (session.AccountFingerprint != fingerprint)
                {
                    session.Favorites.Clear(); session.Progress.Clear(); session.Durations.Clear(); session.Watched.Clear(); session.Recent.Clear(); session.StableStreams.Clear();
                    await diskCache.ClearAsync();
                    session.AccountFingerprint = fingerprint;
                }
                session.Token = result.Token;
                Persist();
                // Provider and player warm-up are set up only on a change; a routine re-approval
                // keeps the existing provider and the loaded catalogue.
                if (changed) { account = authorized; provider = new XtreamClient(catalogHttp, authorized); WarmPlayerAsync(); }
                ActivationPanel.Visibility = Visibility.Collapsed; CatalogPanel.Visibility = Visibility.Visible;
                AccessLabel.Text = "●  Acesso autorizado";
                SetConnectionState("Acesso e catálogo online", true);
                accessTimer.Interval = TimeSpan.FromMinutes(5);
                if (changed) await LoadHomeAsync();
            }
            else if (result.State == AccessState.Denied)
            {
                await DropAccountAsync(result.Message);
            }
            else
            {
                // Neither approved nor denied: a non-empty token is still saved, the current
                // account stays in place, and the message is shown on both panels.
                if (result.Token is { Length: > 0 })
                {
                    session.Token = result.Token;
                    Persist();
                }
                ActivationMessage.Text = result.Message;
                if (account != null) StatusLabel.Text = result.Message;
                accessTimer.Interval = TimeSpan.FromSeconds(30);
            }
        }
        catch (OperationCanceledException) { }
        finally { checking = false; RetryButton.IsEnabled = true; }
    }

    /// <summary>
    /// Drops the account and erases every per-account record, including the fingerprint, then
    /// shows the activation panel with message. A later approval is then always treated as a new
    /// account. Used by a denial and by "Sair da conta".
    /// </summary>
    async Task DropAccountAsync(string message)
    {
        // Clears the in-memory account first, so running loads are cancelled and playback stopped
        // before the cache and session records go.
        await ClearAccountAsync();
        await diskCache.ClearAsync();
        session.Token = null; session.AccountFingerprint = null; session.Favorites.Clear(); session.Progress.Clear(); session.Durations.Clear(); session.Watched.Clear(); session.Recent.Clear(); session.StableStreams.Clear(); Persist();
        CatalogPanel.Visibility = Visibility.Collapsed; ActivationPanel.Visibility = Visibility.Visible;
        ActivationMessage.Text = message;
        accessTimer.Interval = TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Cancels catalogue and filter work before emptying anything, so a late result cannot refill
    /// the cleared lists. It touches neither the session's records nor the disk cache; callers that
    /// need that do it themselves.
    /// </summary>
    async Task ClearAccountAsync()
    {
        catalogCancellation?.Cancel();
        filterCancellation?.Cancel();
        account = null;
        provider = null;
        await StopPlaybackAsync();
        channelQueue = [];
        UpdateChannelControls();
        // Fullscreen is left here so the activation panel is not hidden behind it.
        if (fullscreen) ToggleFullscreen();
        cache.Clear();
        detailsCache.Clear();
        ClearLibraryState();
        libraryItems = [];
        DisplayPosterPage();
        catalog = new Catalog([], []);
        ItemsList.ItemsSource = null;
        CategoryBox.ItemsSource = null;
        SearchBox.Text = "";
        favoritesOnly = false;
        ResetDetails();
    }

    /// <summary>
    /// One catalogue load at a time: a new one (a section or the home dashboard) cancels the one
    /// before it, and the window's lifetime cancels both.
    /// </summary>
    CancellationTokenSource BeginCatalogRequest()
    {
        catalogCancellation?.Cancel();
        // The old source is disposed right after cancelling; only the returned linked source stays
        // in catalogCancellation.
        catalogCancellation?.Dispose();
        return catalogCancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
    }

    /// <summary>
    /// Groups the live channels. As in ApplyFilterAsync, small sources (the demo among them, so a
    /// preview renders the live list and the home rails) are grouped on the UI thread, and the
    /// returned task is then already complete; larger ones go to the thread pool.
    /// </summary>
    static Task<Catalog> BuildLiveAsync(Catalog source, CancellationToken token) =>
        source.Items.Count < 100 ? Task.FromResult(LiveCatalog.Build(source, token)) : Task.Run(() => LiveCatalog.Build(source, token), token);

    /// <summary>
    /// Loads one section's catalogue and shows it. When refresh is false the memory and disk caches
    /// may answer; true always asks the provider.
    /// </summary>
    async Task LoadSectionAsync(ContentKind kind, bool refresh = false)
    {
        if (closing) return;
        var request = BeginCatalogRequest();
        var token = request.Token;
        var sameSection = section == kind;
        // Live playback continues only when the live section is reopened; any other load stops
        // what is playing.
        if (playing != null && (!sameSection || kind != ContentKind.Live)) await StopPlaybackAsync();
        // After the await a newer request may have replaced this one or closing may have begun, so
        // nothing is changed then.
        if (request.IsCancellationRequested || closing) return;
        ClearLibraryState();
        section = kind;
        homeVisible = false;
        UpdateContentView();
        if (!sameSection) favoritesOnly = false;
        BackButton.Visibility = Visibility.Collapsed;
        if (!sameSection) SearchBox.Text = "";
        UpdateNavigation();
        SectionTitle.Text = kind == ContentKind.Live ? "TV ao vivo" : kind == ContentKind.Movie ? "Filmes" : "Séries";
        // Lists are emptied only when switching sections, so a refresh of the same section keeps
        // the previous list on screen while it loads and after a failure.
        if (!sameSection)
        {
            libraryItems = [];
            DisplayPosterPage();
            catalog = new Catalog([], []);
            SetCatalog(catalog);
        }
        SetLoading(true); RetryCatalogButton.Visibility = Visibility.Collapsed; StatusLabel.Text = "Carregando " + SectionTitle.Text.ToLowerInvariant() + "…";
        try
        {
            Catalog loaded;
            // During library verification a demo window takes the real paths instead of the
            // fictional catalogue.
            if (demo && !libraryVerification) loaded = DemoCatalog(kind);
            else if (!refresh && cache.TryGetValue(kind, out var cached))
            {
                loaded = cached;
            }
            else if (provider == null)
            {
                // No provider means no account yet; the finally block still turns the loading
                // state off.
                return;
            }
            else
            {
                var key = session.AccountFingerprint!;
                // The disk cache is read first unless this is a refresh or a verification; a null
                // result there falls through to the provider.
                if (!refresh && !libraryVerification) loaded = await Task.Run(() => diskCache.ReadAsync(kind, key, token), token) ?? await LoadRemote();
                else loaded = await LoadRemote();
                async Task<Catalog> LoadRemote()
                {
                    // The provider is captured so a later ClearAccountAsync setting the field to
                    // null cannot affect this request.
                    var currentProvider = provider!;
                    var remote = await Task.Run(() => currentProvider.LoadAsync(kind, token), token);
                    // Verification results are kept out of the disk cache and read only here.
                    if (!libraryVerification) await Task.Run(() => diskCache.WriteAsync(kind, key, remote, token), token);
                    return remote;
                }
            }
            if (request.IsCancellationRequested || closing) return;
            cache[kind] = loaded;
            var display = kind == ContentKind.Live ? await BuildLiveAsync(loaded, token) : loaded;
            if (request.IsCancellationRequested || closing) return;
            // After grouping, a channel counts as a favourite when any of its variants is, so its
            // own key is added to the favourites.
            foreach (var item in display.Items.Where(i => i.Variants.Any(v => session.Favorites.Contains(v.Key)))) session.Favorites.Add(item.Key);
            // Within the same section the chosen category survives the reload when it still
            // exists.
            SetCatalog(display, sameSection);
            UpdateLayoutForSize(Root.ActualWidth, Root.ActualHeight);
            StatusLabel.Text = demo && !libraryVerification ? "Demonstração visual · conteúdo fictício · reprodução indisponível." : "Catálogo atualizado. Selecione um título para assistir.";
            if (!demo) SetConnectionState("Catálogo online", true);
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or InvalidDataException or OperationCanceledException)
        {
            if (request.IsCancellationRequested || closing) return;
            // 401 or 403 from the provider gets the access message; otherwise the text depends on
            // whether an earlier list is still loaded.
            StatusLabel.Text = ex is HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden }
                ? "O provedor não autorizou esta lista. Verifique seu acesso com o responsável."
                : catalog.Items.Count == 0 ? "Não conseguimos carregar sua lista. Confira a conexão e tente novamente." : "Não conseguimos atualizar agora. Sua lista anterior continua disponível.";
            SetConnectionState(ex is HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden } ? "Acesso ao provedor recusado" : System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() ? "Catálogo indisponível" : "Sem conexão com a internet", false);
            RetryCatalogButton.Visibility = Visibility.Visible;
        }
        finally
        {
            // Only the newest request clears the loading state, so a cancelled older request
            // finishing late cannot hide the newer one's loading bar.
            if (ReferenceEquals(catalogCancellation, request) && !closing) SetLoading(false);
        }
    }
    /// <summary>
    /// Keeps the loading flag and every loading indicator in step, and shows the clear-filters
    /// button only after loading when the list is empty and a search, category or favourites filter
    /// is set.
    /// </summary>
    void SetLoading(bool value)
    {
        loading = value;
        LoadingBar.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        if (value) ClearFiltersButton.Visibility = Visibility.Collapsed;
        RefreshButton.IsEnabled = !value;
        PosterLoadingIcon.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        PosterLoadingBar.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        PosterClearFiltersButton.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        // While loading with nothing loaded, the empty state shows the loading text instead of "no
        // titles".
        if (value && catalog.Items.Count == 0) { EmptyMessage.Text = "Carregando seu catálogo…"; EmptyState.Visibility = Visibility.Visible; }
        else if (!value && ItemsList.Items.Count == 0) EmptyMessage.Text = "Nenhum título disponível. Verifique a busca ou tente atualizar o catálogo.";
        if (!value) ClearFiltersButton.Visibility = ItemsList.Items.Count == 0 && (SearchBox.Text.Length > 0 || CategoryBox.SelectedValue is string { Length: > 0 } || favoritesOnly) ? Visibility.Visible : Visibility.Collapsed;
        // Poster views redraw so their loading icon and bar follow the flag; the live list has no
        // such views.
        if (section != ContentKind.Live) DisplayPosterPage();
    }

    void SetCatalog(Catalog value, bool preserveCategory = false)
    {
        // The old category is kept only when asked; a section switch always starts with every
        // category.
        var previousCategory = preserveCategory ? CategoryBox.SelectedValue as string : null;
        catalog = value;
        // Selection changes below may call ApplyFilter; changingFilters makes those calls return
        // at once, so exactly one filter pass runs at the end.
        changingFilters = true;
        CategoryBox.ItemsSource = new[] { new Category("", section == ContentKind.Live ? "Grade principal" : "Todas as categorias") }.Concat(value.Categories).ToArray();
        // A kept category must exist in the new catalogue: if "12" was selected and the new
        // categories lack it, the selection falls back to "" (all).
        CategoryBox.SelectedValue = value.Categories.Any(c => c.Id == previousCategory) ? previousCategory! : "";
        GenreBox.ItemsSource = new[] { new Category("", "Todos os gêneros") }.Concat(CatalogFilters.Genres(value.Items).Select(g => new Category(g, g))).ToArray();
        // Years are distinct non-empty strings compared as text, so four-digit years list newest
        // first.
        YearBox.ItemsSource = new[] { new Category("", "Todos os anos") }.Concat(value.Items.Select(i => i.Year).Where(y => y.Length > 0).Distinct().OrderByDescending(y => y).Select(y => new Category(y, y))).ToArray();
        GenreBox.SelectedValue = "";
        YearBox.SelectedValue = "";
        changingFilters = false;
        ApplyFilter();
        UpdateNavigation();
    }

    Task filtering = Task.CompletedTask;

    void ApplyFilter()
    {
        // Keeps the latest filter task in filtering instead of dropping it.
        filtering = ApplyFilterAsync();
    }

    async Task ApplyFilterAsync()
    {
        // Returns while ItemsList is still null, while SetCatalog is resetting the boxes, or while
        // closing.
        if (ItemsList == null || changingFilters || closing) return;
        // Each pass cancels the one before it, so only the latest search or filter can write
        // results.
        filterCancellation?.Cancel(); filterCancellation?.Dispose();
        var request = new CancellationTokenSource(); filterCancellation = request;
        var selectedCategory = CategoryBox.SelectedValue as string ?? "";
        var search = SearchBox.Text.Trim();
        var source = catalog.Items;
        // Favourites and recent entries are copied on the UI thread before any thread-pool work,
        // so the filter never reads the live session collections.
        var favorites = favoritesOnly || selectedCategory == "@favorites" ? session.Favorites.ToHashSet() : null;
        var recent = session.Recent.ToDictionary(p => p.Key, p => p.Value);
        var token = request.Token;
        var selectedKey = (ItemsList.SelectedItem as CatalogItem)?.Key;
        try
        {
            // Fewer than 100 items are filtered on the UI thread and 100 or more on the thread
            // pool; 99 stays inline.
            var items = source.Count < 100
                ? CatalogSearch.Filter(source, selectedCategory, search, favorites, token, recent)
                : await Task.Run(() => CatalogSearch.Filter(source, selectedCategory, search, favorites, token, recent), token);
            // Genre, year and sort apply only to films and series; live channels keep the order
            // CatalogSearch returns.
            if (section != ContentKind.Live)
            {
                var genre = GenreBox.SelectedValue as string ?? "";
                var year = YearBox.SelectedValue as string ?? "";
                var order = SortBox.SelectedValue as string ?? "az";
                items = items.Length < 100 ? CatalogFilters.Apply(items, genre, year, order)
                    : await Task.Run(() => CatalogFilters.Apply(items, genre, year, order), token);
            }
            // Re-checked after the awaits so a cancelled pass never touches the lists.
            if (request.IsCancellationRequested || closing) return;
            if (section == ContentKind.Live)
            {
                ItemsList.ItemsSource = items;
                // The previous selection is found again by key; when the channel was filtered out,
                // nothing stays selected.
                ItemsList.SelectedItem = items.FirstOrDefault(i => i.Key == selectedKey);
                // While a live channel plays, channel stepping follows the filtered list.
                if (playing?.Kind == ContentKind.Live) { channelQueue = items; UpdateChannelControls(); }
            }
            else
            {
                // Non-live results go to the poster pages and ItemsList is emptied; with no source
                // it has no selection, so ResetDetails below runs on every non-live pass.
                ItemsList.ItemsSource = null;
                libraryItems = items;
                posterPage = 0;
                DisplayPosterPage();
            }
            // The count is formatted with group separators for the current culture, such as 1,234
            // titles.
            CountLabel.Text = loading ? "Carregando catálogo…" : items.Length == 0 ? "Nenhum resultado encontrado" : $"{items.Length:N0} títulos disponíveis";
            EmptyMessage.Text = loading ? "Carregando seu catálogo…" : "Nenhum título encontrado. Experimente outra busca, categoria ou atualize o catálogo.";
            EmptyState.Visibility = items.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            ClearFiltersButton.Visibility = !loading && items.Length == 0 && (search.Length > 0 || selectedCategory.Length > 0 || favoritesOnly) ? Visibility.Visible : Visibility.Collapsed;
            if (ItemsList.SelectedItem == null) ResetDetails();
        }
        catch (OperationCanceledException) { }
    }

    void UpdateNavigation()
    {
        var active = new SolidColorBrush(Color.FromRgb(18, 48, 68));
        var idle = new SolidColorBrush(Color.FromRgb(21, 39, 56));
        HomeButton.Background = homeVisible ? active : idle;
        LiveButton.Background = !homeVisible && section == ContentKind.Live ? active : idle;
        MovieButton.Background = !homeVisible && section == ContentKind.Movie ? active : idle;
        SeriesButton.Background = !homeVisible && section == ContentKind.Series ? active : idle;
        var onlyFavorites = favoritesOnly || CategoryBox.SelectedValue as string == "@favorites";
        RecentButton.Visibility = section == ContentKind.Live ? Visibility.Visible : Visibility.Collapsed;
        SearchHint.Text = section == ContentKind.Live ? "Buscar canais…" : section == ContentKind.Movie ? "Buscar filmes…" : "Buscar séries…";
        FavoritesButton.Content = compact ? (onlyFavorites ? "★" : "☆") : (onlyFavorites ? "★   Favoritos ativos" : "☆   Favoritos");
        // Checked for null because the quick favourites button may not exist when this runs.
        if (QuickFavoriteButton != null) QuickFavoriteButton.Content = onlyFavorites ? "★ Favoritos ativos" : "☆ Favoritos";
    }

    /// <summary>
    /// Puts the details panel back to its prompt text and disables play and favourite until a title
    /// is chosen.
    /// </summary>
    void ResetDetails()
    {
        PlayButton.IsEnabled = false;
        FavoriteButton.IsEnabled = false;
        SelectedBadge.Text = "ESCOLHA O QUE ASSISTIR";
        SelectedTitle.Text = "O seu entretenimento, reunido.";
        SelectedPlot.Text = "Navegue pelas categorias ou use a busca para encontrar seu próximo programa.";
    }
}
