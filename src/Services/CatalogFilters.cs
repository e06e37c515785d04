/*
 * Filters and sorts catalog items for display and builds the list of genre choices. Apply narrows
 * items by genre substring and exact year, then orders them by the chosen key. Genres splits genre
 * or category text into distinct, sorted values.
 */
using System.Globalization;
namespace BrineNor.Windows.Services;
public static class CatalogFilters
{
    public static CatalogItem[] Apply(IEnumerable<CatalogItem> source, string genre, string year, string order)
    {
        var items = source;
        // The genre is matched as a substring of Genre or CategoryName, ignoring case and accents
        // under pt-BR, so "acao" matches "Ação".
        if (genre.Length > 0) items = items.Where(item =>
            Compare.IndexOf(item.Genre, genre, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0 ||
            Compare.IndexOf(item.CategoryName, genre, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0);
        if (year.Length > 0) items = items.Where(item => item.Year == year);
        // An empty or unknown order sorts A-Z, and "provider" keeps the source order. With "year"
        // an unparseable year becomes 0 and with "year_asc" it becomes int.MaxValue, so it sorts
        // last either way. A rating of "7,5" parses as 7.5; an unparseable rating becomes -1 and
        // sorts last.
        return order switch
        {
            "za" => items.OrderByDescending(item => item.Title, StringComparer.Create(CultureInfo.GetCultureInfo("pt-BR"), true)).ToArray(),
            "year" => items.OrderByDescending(item => int.TryParse(item.Year, out var value) ? value : 0).ThenBy(item => item.Title).ToArray(),
            "year_asc" => items.OrderBy(item => int.TryParse(item.Year, out var value) ? value : int.MaxValue).ThenBy(item => item.Title).ToArray(),
            "rating" => items.OrderByDescending(item => decimal.TryParse(item.Rating.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : -1).ThenBy(item => item.Title).ToArray(),
            "provider" => items.ToArray(),
            _ => items.OrderBy(item => item.Title, StringComparer.Create(CultureInfo.GetCultureInfo("pt-BR"), true)).ToArray()
        };
    }
    /// <summary>
    /// The Genre field is used when it is non-empty, otherwise CategoryName. For example, "Ação,
    /// Drama/Suspense" gives three values; single-character pieces are dropped and duplicates are
    /// compared ignoring case.
    /// </summary>
    public static string[] Genres(IEnumerable<CatalogItem> source) => source
        .SelectMany(item => (item.Genre.Length > 0 ? item.Genre : item.CategoryName)
            .Split([',', '/', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        .Where(value => value.Length > 1).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(value => value).ToArray();
    private static readonly CompareInfo Compare = CultureInfo.GetCultureInfo("pt-BR").CompareInfo;
}
