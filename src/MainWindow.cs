using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace BrineNor.Windows;

public partial class MainWindow : Window
{
    static void RecordCheck(string name, bool passed, List<object> checks)
    {
        checks.Add(new { name, passed });
        // The result is added before the throw, so a failed check is still recorded in checks.
        if (!passed) throw new InvalidOperationException(name);
    }

    /// <summary>
    /// Keeps the first item for each Key in source order, then takes at most count (18 by default),
    /// so duplicates never use up slots.
    /// </summary>
    internal static CatalogItem[] TakeDistinct(IEnumerable<CatalogItem> source, int count = 18) { return source.DistinctBy(i => i.Key).Take(count).ToArray(); }
    /// <summary>
    /// Joins title, category and genre with spaces; matches if any term is a case-insensitive
    /// substring under the current culture, and an empty terms array never matches.
    /// </summary>
    internal static bool MatchesAnyTerm(CatalogItem item, string[] terms) { var text = $"{item.Title} {item.CategoryName} {item.Genre}"; return terms.Any(term => text.Contains(term, StringComparison.CurrentCultureIgnoreCase)); }
    /// <summary>
    /// A key with no stored progress reads as the default value, so it never passes the 30000
    /// threshold.
    /// </summary>
    bool IsInProgress(CatalogItem i) => session.Progress.GetValueOrDefault(i.Key) > 30000 && !session.Watched.Contains(i.Key);
    long ContinueWatchingOrder(CatalogItem i) => session.Recent.GetValueOrDefault(i.Key);
    long RecentlyWatchedOrder(CatalogItem i) => session.Recent.GetValueOrDefault(i.Key);
    bool HasViewingHistory(CatalogItem i) => session.Progress.ContainsKey(i.Key) || session.Watched.Contains(i.Key);
    long HistoryOrder(CatalogItem i) => session.Recent.GetValueOrDefault(i.Key);
    /// <summary>
    /// Empty item arrays add no rail.
    /// </summary>
    static void AddRail(string name, CatalogItem[] items, List<HomeRail> rails)
    { if (items.Length is not 0) rails.Add(new HomeRail(name, items)); }
    /// <summary>
    /// Records an optional count alongside the result; count is null when not given.
    /// </summary>
    static void RecordCountCheck(string name, bool passed, List<object> checks, int? count = null)
    { checks.Add(new { name, passed, count }); if (!passed) throw new InvalidOperationException(name); }
    bool IsPlayingItem(CatalogItem i) => i.Key == playing.Key;
    async void AccessTimerTick(object? sender, EventArgs e) { await CheckAccessAsync(); }
}
