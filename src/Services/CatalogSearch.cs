/*
 * Filters catalog items by category, favorites and a free-text query, keeping source order except
 * under @recent and Futebol. Channel items follow the special categories and Groups, while other
 * items need an exact CategoryId match.
 */
using System.Globalization;

namespace BrineNor.Windows.Services;

public static class CatalogSearch
{
    // Comparação em pt-BR: IgnoreNonSpace descarta os sinais diacríticos e IgnoreCase ignora a caixa.
    private static readonly CompareInfo Compare = CultureInfo.GetCultureInfo("pt-BR").CompareInfo;

    public static CatalogItem[] Filter(
        IReadOnlyList<CatalogItem> source, string category, string query,
        HashSet<string>? favorites, CancellationToken ct,
        Dictionary<string, long>? recent = null)
    {
        var matches = new List<CatalogItem>();

        for (var i = 0; i < source.Count; i++)
        {
            // Checks for cancellation only at i = 0, 256, 512 and so on.
            if ((i & 0xff) == 0) { ct.ThrowIfCancellationRequested(); }

            var item = source[i];
            if (category == "@favorites" && (favorites is null || !favorites.Contains(item.Key))) { continue; }

            if (item.ChannelKey is not null)
            {
                // A plain group name needs the channel in Groups and not region-suppressed,
                // @regions keeps only suppressed channels, and @recent keeps only keys found in
                // recent.
                if ((category == "@recent" && (recent is null || !recent.ContainsKey(item.Key))) ||
                    (category == "@regions" && !item.SuppressedRegion) ||
                    (category != "@all" && category != "@recent" &&
                     category != "@favorites" && category != "@regions" &&
                     category.Length > 0 && (!item.Groups.Contains(category) || item.SuppressedRegion)))
                {
                    continue;
                }
                // With no category, query or favorites, suppressed channels stay hidden.
                if (category.Length == 0 && query.Length == 0 && favorites is null && item.SuppressedRegion) { continue; }
            }
            else if (category.Length > 0 && category != item.CategoryId)
            {
                continue;
            }

            // A non-null favorites set restricts every category, not just @favorites.
            if (favorites is not null && !favorites.Contains(item.Key)) { continue; }

            if (query.Length > 0)
            {
                var searchable = string.Join(' ', item.Title, item.CategoryName, item.Genre, item.Year,
                    item.Cast, item.Director, item.Plot, item.ChannelKey ?? "");
                // Every term must appear, so query "joao silva" matches title "João Silva" because
                // case and accents are ignored.
                if (query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                         .Any(term => Compare.IndexOf(searchable, term, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) < 0))
                {
                    continue;
                }
            }

            matches.Add(item);
        }

        if (category == "@recent")
        {
            // Highest recent value comes first, at most 20 are kept, and absent keys count as 0.
            return matches.OrderByDescending(i => recent?.GetValueOrDefault(i.Key) ?? 0).Take(20).ToArray();
        }
        if (category == "Futebol")
        {
            // The stable sort keeps source order for equal Fame values.
            return [.. matches.OrderBy(i => LiveCatalog.Fame("Futebol", i.Title))];
        }
        return matches.ToArray();
    }
}
