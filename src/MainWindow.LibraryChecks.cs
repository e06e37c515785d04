/*
 * Runs a scripted check of the window against the saved session and the real catalog. It walks the
 * live, movie and series sections, compares what the UI shows with independently computed results,
 * and saves screenshots through RenderLibraryImage. Each result goes into a local list as a name,
 * a pass flag and an optional count. After almost every UI change the code awaits filtering, so
 * lists are settled before they are compared. Any exception adds one failure entry and sets exit
 * code 1. The finally block always writes library-checks.json to the output folder and closes the
 * window.
 */
using System.ComponentModel;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using BrineNor.Windows.Controls;
using BrineNor.Windows.Services;
using LibVLCSharp.Shared;
namespace BrineNor.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Output is created if needed and receives both the JSON report and the PNG snapshots.
    /// </summary>
    public async Task VerifyLibraryAsync(string output)
    {
        Directory.CreateDirectory(output);
        var checks = new List<object>();

        // Value carries a count such as the number of items, or null when there is nothing to
        // count.
        void Check(string name, bool passed, int? value = null)
        {
            checks.Add(new { Name = name, Passed = passed, Value = value });
        }

        try
        {
            libraryVerification = true;
            var saved = store.Load();
            // A failed activation is recorded by the next check rather than thrown, so the
            // remaining steps still run with the returned account.
            AccessResult result = await new ActivationClient(activationHttp).LoadAsync(saved, lifetime.Token);
            Check("authorized-account", result.State == AccessState.Ready && result.Account != null);
            account = result.Account;
            provider = new XtreamClient(catalogHttp, account);
            // Each collection is copied into a new instance, so later steps that add favorites
            // change only the session copies.
            session.Favorites = saved.Favorites.ToHashSet();
            session.Progress = new Dictionary<string, long>(saved.Progress);
            session.Durations = new Dictionary<string, long>(saved.Durations);
            session.Watched = saved.Watched.ToHashSet();
            session.Recent = new Dictionary<string, long>(saved.Recent);
            session.AccountFingerprint = SessionStore.Fingerprint(account);
            AccessLabel.Text = "●  Acesso autorizado";
            WindowState = WindowState.Normal;
            // A fixed size gives the screenshots consistent dimensions; the compact check near the
            // end shrinks the window on purpose.
            Width = 1440.0;
            Height = 960.0;

            await LoadSectionAsync(ContentKind.Live, true);
            await filtering;
            Check("real-channel-catalog", catalog.Items.Count > 0, catalog.Items.Count);

            foreach (Category category in catalog.Categories.ToArray())
            {
                CategoryBox.SelectedValue = category.Id;
                await filtering;
                // The expected list comes straight from CatalogSearch.Filter with empty search
                // text. Favorites are passed only for the @favorites pseudo-category. The
                // comparison uses key sequences, so order must match as well as membership.
                CatalogItem[] expected = CatalogSearch.Filter(catalog.Items, category.Id, "", category.Id == "@favorites" ? session.Favorites : null, default, session.Recent);
                Check("channel-filter-" + category.Name, ItemsList.Items.Cast<CatalogItem>().Select(i => i.Key).SequenceEqual(expected.Select(i => i.Key)), expected.Length);
            }

            ClearFiltersClick(this, new RoutedEventArgs());
            await filtering;
            CategoryBox.SelectedValue = "Futebol";
            await filtering;
            SearchBox.Text = "ZZZ-Sem-Canal-9832";
            // Stopping searchTimer and calling ApplyFilter directly applies the search text at
            // once instead of waiting for the timer.
            searchTimer.Stop();
            ApplyFilter();
            await filtering;
            Check("empty-channel-filter-clear-action", ItemsList.Items.Count == 0 && ClearFiltersButton.Visibility == Visibility.Visible);

            ClearFiltersClick(this, new RoutedEventArgs());
            await filtering;
            Check("clear-channel-filter-restores-list", ItemsList.Items.Count > 0);

            CatalogItem channel = ItemsList.Items.Cast<CatalogItem>().First();
            // The favorite is added straight to the session. Selecting it under @favorites and
            // invoking FavoriteClick should toggle it off and drop it from the refreshed list.
            session.Favorites.Add(channel.Key);
            CategoryBox.SelectedValue = "@favorites";
            await filtering;
            ItemsList.SelectedItem = ItemsList.Items.Cast<CatalogItem>().First(item => item.Key == channel.Key);
            FavoriteClick(this, new RoutedEventArgs());
            await filtering;
            Check("remove-channel-favorite-refreshes-list", !ItemsList.Items.Cast<CatalogItem>().Any(item => item.Key == channel.Key));

            // With a channel marked as playing, changing the category is expected to rebuild
            // channelQueue from the Futebol items. Playing is reset afterwards.
            playing = channel;
            CategoryBox.SelectedValue = "Futebol";
            await filtering;
            Check("channel-picker-follows-filter", channelQueue.Length != 0 && channelQueue.All(i => i.Groups.Contains("Futebol")));
            playing = null;

            await LoadSectionAsync(ContentKind.Movie, true);
            await filtering;
            // Yielding at ApplicationIdle lets layout and rendering finish before visibility is
            // read.
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            Check("movie-grid-hides-preview", PosterBrowser.IsVisible && PlayerPanel.Visibility == Visibility.Collapsed && CatalogListPanel.Visibility == Visibility.Collapsed);
            // Rows are the item count divided by posterColumns, rounded up. For example, 101 items
            // in 6 columns should give 17 rows.
            Check("movie-grid-virtualized-rows", PosterItems.Items.Count == (int)Math.Ceiling((double)catalog.Items.Count / posterColumns), catalog.Items.Count);
            Check("movie-grid-continuous", libraryItems.Length == catalog.Items.Count && PosterItems.Items.Count < libraryItems.Length, libraryItems.Length);

            Category movieCategory = catalog.Categories.First();
            CategoryBox.SelectedValue = movieCategory.Id;
            await filtering;
            Check("movie-category-filter", libraryItems.Length != 0 && libraryItems.All(item => item.Groups.Contains(movieCategory.Id)));

            ClearFiltersClick(this, new RoutedEventArgs());
            await filtering;
            await WaitForArtworkAsync();
            Check("real-movie-covers-loaded", VisualChildren<PosterImage>(PosterItems).Any(p => p.Source != null));
            RenderLibraryImage(output, "filmes-capas.png");

            // First throws if no item has a poster URL; the catch block turns that into a failure
            // entry.
            CatalogItem movie = libraryItems.First(i => i.PosterUrl.Length > 0);
            await ShowLibraryDetailsAsync(movie);
            Check("movie-details-loaded", RetryDetailsButton.Visibility == Visibility.Collapsed && libraryDetails?.Item.Key == movie.Key && WatchMovieButton.IsEnabled);
            Check("movie-details-no-player", VodDetailsPanel.IsVisible && PlayerPanel.Visibility == Visibility.Collapsed);
            await WaitForArtworkAsync();
            RenderLibraryImage(output, "filme-detalhes.png");
            await CloseLibraryAsync();
            Check("movie-back-preserves-focus", focusedPosterKey == movie.Key && PosterBrowser.IsVisible);

            // This uses index 40, or the last item when there are fewer than 41, to test that
            // closing details keeps a poster that is far down the grid.
            CatalogItem distantMovie = libraryItems[Math.Min(40, libraryItems.Length - 1)];
            focusedPosterKey = distantMovie.Key;
            await ShowLibraryDetailsAsync(distantMovie);
            await CloseLibraryAsync();
            Check("movie-back-keeps-position", focusedPosterKey == distantMovie.Key);

            await LoadSectionAsync(ContentKind.Series, true);
            await filtering;
            Check("series-catalog-loaded", libraryItems.Length != 0, libraryItems.Length);
            await WaitForArtworkAsync();
            RenderLibraryImage(output, "series-capas.png");

            // The code prefers a title containing "Breaking Bad" and otherwise falls back to the
            // first item with a poster.
            CatalogItem series = libraryItems.FirstOrDefault(i => i.Title.Contains("Breaking Bad", StringComparison.OrdinalIgnoreCase)) ?? libraryItems.First(i => i.PosterUrl.Length > 0);
            await ShowLibraryDetailsAsync(series);
            CatalogDetails? details = libraryDetails;
            Check("series-details-loaded", RetryDetailsButton.Visibility == Visibility.Collapsed && details != null && details.Episodes.Count > 0, libraryDetails?.Episodes.Count);

            // Seasons are selected one after another with no await. Each check expects the episode
            // list to update synchronously and hold only that season's episodes.
            foreach (Category season in SeasonBox.Items)
            {
                SeasonBox.SelectedValue = season.Id;
                Check("series-season-" + season.Id, EpisodesList.Items.Count > 0 && EpisodesList.Items.Cast<EpisodeDisplay>().All(ep => ep.Item.CategoryId == season.Id), EpisodesList.Items.Count);
            }

            SeasonBox.SelectedIndex = 0;
            await WaitForArtworkAsync();
            RenderLibraryImage(output, "serie-temporadas.png");
            Check("series-cast-and-synopsis-shown", LibraryCast.Text == libraryDetails.Item.Cast && LibraryPlot.Text == libraryDetails.Item.Plot && LibraryCast.Text.Length > 0);
            DetailsScroll.ScrollToBottom();
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            RenderLibraryImage(output, "serie-episodios.png");

            // At 900 by 600 the episode list must stay narrower than Root but wider than 500
            // pixels.
            Width = 900.0;
            Height = 600.0;
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            Check("compact-season-controls-fit", SeasonBox.ActualWidth > 0.0 && EpisodesList.ActualWidth < Root.ActualWidth && EpisodesList.ActualWidth > 500.0);
            RenderLibraryImage(output, "serie-compacta.png");
        }
        catch (Exception ex)
        {
            // Only the exception's type name is stored, as the entry's Value.
            checks.Add(new { Name = "verification-error", Passed = false, Value = ex.GetType().Name });
            Environment.ExitCode = 1;
        }
        finally
        {
            // The finally block writes the report even after a failure, so every run leaves its
            // check results behind.
            File.WriteAllText(Path.Combine(output, "library-checks.json"), JsonSerializer.Serialize(checks, new JsonSerializerOptions
            {
                WriteIndented = true
            }));
            Close();
        }
    }
}
