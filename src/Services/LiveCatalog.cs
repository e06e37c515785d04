using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace BrineNor.Windows.Services;

/// <summary>
/// The canonical live catalog: source-agnostic channel identity and ordering.
/// </summary>
/// <remarks>
/// A catalog decides what the customer sees: which copy of a channel wins, which shelf it sits on and in which order.
///
/// Everything cultural in here (the channel brands, which group a live event belongs to, the default dial order) is
/// deterministic rules plus an explicit data file, and is replaceable as a whole without touching code.
/// </remarks>
public static class LiveCatalog
{
    /// <summary>
    /// Loaded once when the type initializes. A missing or malformed resource fails that
    /// initialization, and every later use of LiveCatalog throws.
    /// </summary>
    private static readonly Rules Data = LoadRules();

	/// <summary>
	/// Longest words are compiled first, so a multi-word noise entry is removed whole before any
	/// shorter entry inside it can break it apart. The \b anchors keep a noise word from being cut
	/// out of the middle of a longer word.
	/// </summary>
	private static readonly Regex[] Noise = Data.Noise
		.OrderByDescending(w => w.Length)
		.Select(w => new Regex(@"\b" + Regex.Escape(w) + @"\b", RegexOptions.IgnoreCase | RegexOptions.Compiled))
		.ToArray();

        /// <summary>
        /// Longest alias first, and each alias is anchored to the end of the text, so a two-word
        /// place wins over a one-word alias that ends it. The alias is kept alongside the region so
        /// callers can require an exact match.
        /// </summary>
        private static readonly (Regex Pattern, string Region, string Alias)[] Regions = Data.Regions
            .OrderByDescending(p => p.Key.Length)
            .Select(p => (new Regex(@"\b" + Regex.Escape(p.Key) + @"\s*$", RegexOptions.Compiled), p.Value, p.Key))
            .ToArray();

        private static readonly (Regex Pattern, string Category)[] CategoryRules = Data.CategoryRules
            .Select(r => (new Regex(r.Pattern, RegexOptions.Compiled), r.Category))
            .ToArray();

        private static readonly Dictionary<string, Regex> Patterns = Data.Patterns
            .ToDictionary(p => p.Key, p => new Regex(p.Value, RegexOptions.Compiled));

    /// <summary>
    /// The knowledge base. Everything cultural lives here, as data a release can change without touching code: a brand
    /// vocabulary going stale must never be a reason the app stops admitting channels.
    /// </summary>
    private static Rules LoadRules()
    {
        using var stream = typeof(LiveCatalog).Assembly.GetManifestResourceStream("BrineNor.Windows.Assets.android-channel-rules.json");
        return JsonSerializer.Deserialize<Rules>(stream)!;
    }

    /// <summary>
    /// Decomposes the text and drops combining marks. For example, "Goiás" becomes "GOIAS".
    /// </summary>
    private static string Fold(string value) => Regex.Replace(value.Normalize(System.Text.NormalizationForm.FormD), @"\p{Mn}+", "").ToUpperInvariant();

    private static string Clean(string value)
    {
        value = Regex.Replace(value, @"[¹²³⁴⁵⁶⁷⁸⁹⁰]+", "");
        value = Regex.Replace(value, @"[\[\](){}|_:;,.\-]+", " ");
        foreach (var token in Noise)
        {
            value = token.Replace(value, " ");
        }
        return Regex.Replace(value, @"\s+", " ").Trim().ToLowerInvariant();
    }

    /// <summary>
    /// A brand spelling from the data replaces the word as a whole. Every other word only has its
    /// first letter capitalized.
    /// </summary>
    private static string Title(string value) => string.Join(' ', value.Split(' ').Select(w => Data.Brands.GetValueOrDefault(w) ?? (w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..])));

    /// <summary>
    /// How a plant is named to the customer, never the bare state code.
    /// </summary>
    private static string RegionLabel(string value) => value switch
    {
        "GO" => "Goiás",
        "MG" => "Minas",
        "BA" => "Bahia",
        "PE" => "Pernambuco",
        "CE" => "Ceará",
        "DF" => "Brasília",
        "PR" => "Paraná",
        _ => value
    };

    /// <returns>A canonical channel identity and its human title.</returns>
    public static (string Key, string Title) Identity(string raw)
    {
        var normalized = Clean(raw);
        var rawWords = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // "A x B" is the match event itself. It is checked ahead of the network lookup below, so a broadcaster word --
        // "SporTV x America MG" -- must not fold the fixture into the broadcaster's channel.
        if (Regex.IsMatch(normalized, @"\s(?:x|vs)\s"))
        {
            return (normalized, Title(normalized));
        }
        var networkWord = rawWords.FirstOrDefault(Data.Networks.ContainsKey);
        var network = networkWord is null ? null : Data.Networks[networkWord];

        // A member of a known national network: canonicalize so Globo Capital and Globo Rio are one channel.
        var affiliate = Data.Affiliates.FirstOrDefault(a => normalized.Contains(a.Name) &&
            (network is null || network == a.Network));
        if (affiliate is not null)
        {
            // What the name carries beyond the brand is what distinguishes the member: a region, a local feed's
            // city, and something the customer must see. Only a *known* region may decide the identity -- a generic
            // word the source happens to append must never split the member away from its dial.
            var folded = Fold(normalized).ToLowerInvariant();
            var brand = Fold(affiliate.Name).ToLowerInvariant();
            // Takes whatever follows the last occurrence of the brand. Both sides are folded and
            // lower-cased so accents cannot move the cut. For example, "globo goias" with brand
            // "globo" leaves "goias".
            var rest = folded[(folded.LastIndexOf(brand, StringComparison.Ordinal) + brand.Length)..].Trim();
            if (rest.Length == 0)
            {
                return ($"{affiliate.Network}|{affiliate.Region}", $"{affiliate.Network} {RegionLabel(affiliate.Region)}");
            }

            var region = Regions.FirstOrDefault(r => r.Pattern.IsMatch(rest));
            // A region pattern matching only the tail is not enough. The remainder must be exactly
            // the alias, so "centro goias" keeps its own identity instead of collapsing into the
            // plant.
            if (region.Pattern is not null && rest == region.Alias)
            {
                return ($"{affiliate.Network}|{region.Region}", $"{affiliate.Network} {RegionLabel(region.Region)}");
            }

            // An unknown remainder stays part of the key, so a local feed becomes a separate
            // member and is not merged into a plant.
            return ($"{affiliate.Network}|{rest}", $"{affiliate.Network} {Title(rest)}");
        }

        // The national network named in the name itself, with a place and nothing else ("Globo Brasilia",
        // "Bandeirantes OL", "SBT São José do Rio Preto"). A place this resolves alone is a plant; a station with
        // its own branding ("Band Rio", "Band Vicosa") keeps the brand, because a customer looks for it by that name.
        if (network is not null)
        {
            var region = Regions.FirstOrDefault(r => r.Pattern.IsMatch(Fold(normalized).ToLowerInvariant()));
            if (region.Pattern is not null)
            {
                // A multi-word alias such as "sao jose do rio preto" is split into single words.
                // That lets each word be removed from the name separately when looking for
                // leftovers.
                var aliases = region.Alias.Split(' ').ToHashSet();
                var others = rawWords
                    .Where(w => w != networkWord && w != "tv" && w != "rede"
                        && !aliases.Contains(Fold(w).ToLowerInvariant()))
                    .ToArray();
                if (others.Length == 0)
                {
                    return ($"{network}|{region.Region}", $"{network} {RegionLabel(region.Region)}");
                }

                // Leftover words mean a station with its own branding. The brand words come before
                // the place, and both go into the key so that station stays apart from the plant.
                var place = string.Join(' ', others) + " " + region.Alias;
                return ($"{network}|{place}", $"{network} {Title(place)}");
            }

            // Any other national broadcaster or local feed: the network owns the channel, the rest is the name.
            var restWords = string.Join(' ', rawWords.Where(w => w != networkWord && w != "tv" && w != "rede"));
            // Trim covers a name that was only the network word, where the rest is empty.
            return ($"{network}|{restWords}", $"{network} {Title(restWords)}".Trim());
        }

        if (normalized.Length > 0)
        {
            return (normalized, Title(normalized));
        }

        // A name that is nothing but noise ("4K", "FHD", bare numbers) cannot become an empty channel.
        // Each distinct source name stays its own channel.
        return (raw.Trim().ToLowerInvariant(), raw.Trim());
    }

    /// <summary>
    /// A copy's quality rank, read from the markers in its title. Higher wins.
    /// </summary>
    public static int Quality(string title)
    {
        // Superscript digits are stripped first, the same as in Clean, so a marker like "HD²"
        // still matches \bHD\b.
        title = Regex.Replace(title, @"[¹²³⁴⁵⁶⁷⁸⁹⁰]+", "");

        // The order of these checks matters. "UHD" and "FHD" must be tested before the bare HD
        // rule, or they would rank as 2.
        if (Regex.IsMatch(title, @"\b(UHD|4K|2160P)\b", RegexOptions.IgnoreCase))
        {
            return 4;
        }
        if (Regex.IsMatch(title, @"\bF(ULL)?\s?HD\b|\b1080P\b", RegexOptions.IgnoreCase))
        {
            return 3;
        }
        if (Regex.IsMatch(title, @"\bHD\b|\b720P\b", RegexOptions.IgnoreCase))
        {
            return 2;
        }
        return Regex.IsMatch(title, @"\bSD\b|\b576P\b|\b480P\b", RegexOptions.IgnoreCase) ? 1 : 0;
    }

    /// <summary>
    /// Whether a canonical channel names a member of a national network and a plant the customer did not choose.
    /// Suppressed members still arrive in the catalog, under "Outras praças", so an explicit search can find - never lose - what the ingest correctly filtered out.
    /// Home and generic members are exempt.
    /// </summary>
    public static bool Suppressed(string identity)
    {
        // The split stops at the first '|', so any later '|' stays in the plant part.
        var parts = identity.Split('|', 2);
        if (parts.Length < 2 || !Data.Networks.ContainsValue(parts[0]) || parts[1].Length == 0)
        {
            return false;
        }

        // Feeds the network broadcasts regardless of plant, and a generic head end with no local choice to suppress.
        var words = parts[1].Split(' ');
        // These are whole-word checks on the plant part, so "sports" inside a longer word does not
        // exempt it.
        if (words.Any(w => w is "nacional" or "sports" or "news"))
        {
            return false;
        }
        // Only GO and the network's home plant stay on the main shelves: RJ for Globo, SP for
        // every other network. Any other plant is marked suppressed.
        return parts[1] != "GO" && parts[1] != (parts[0] == "Globo" ? "RJ" : "SP");
    }

    private sealed record CategoryRule(string Pattern, string Category);

    private sealed record Affiliate(string Name, string Network, string Region);

    /// <summary>
    /// Everything the catalog knows that is *knowledge* rather than *logic*: the bundle's own vocabulary, as data.
    /// A channel-brand list is a fact about the world and goes stale the day a channel rebrands; the category
    /// taxonomy changes when the live experience changes.
    /// </summary>
    private sealed record Rules(Dictionary<string, string> Categories, string[] Order, string[] Excluded,
        CategoryRule[] CategoryRules, Dictionary<string, string> Patterns, string[] Noise,
        Dictionary<string, string> Networks, Dictionary<string, string> Regions, Dictionary<string, string> Brands,
        Affiliate[] Affiliates, Dictionary<string, string[]> Fame);

    /// <summary>
    /// The provider's category wrapper the source names a channel by, with its list prefix removed.
    /// The wrapper is an access label, never a customer-facing one: the same channel arrives under
    /// "CANAIS | FILMES E SERIES" from one list and a bare "BROWSE SERIES" from another, and both
    /// must be allowed to carry it wherever ContentPolicy admits it.
    /// </summary>
    private static string ProviderCategory(string name)
        => Regex.Replace(Regex.Replace(Regex.Replace(Fold(name.Trim()), @"^[^\p{L}\p{N}]+", ""), @"^CANAIS\s*[|I]\s*", "").Trim(),
            @"^[^\p{L}\p{N}]+", "");

    /// <summary>
    /// The customer-facing category, decided by what the channel *is*, never by what label the source shelved it under.
    /// </summary>
    private static string CategoryOf(string name, string provider)
    {
        var folded = ProviderCategory(provider);
        if (ContentPolicy.IsAdult(provider, name))
        {
            return "Adultos";
        }
        if (folded == "RADIOS")
        {
            return "Rádios";
        }

        var text = Fold(name);
        // Other sports are checked before the category rules, so a feed that also matches a
        // football rule still goes to "Outros Esportes".
        if (Patterns["OTHER_SPORT"].IsMatch(text))
        {
            return "Outros Esportes";
        }

        // The identity's own rules win over its wrapper: SporTV was shelved under a bare "SPORTS" that
        // earns no name of its own.
        foreach (var (pattern, category) in CategoryRules)
        {
            if (pattern.IsMatch(text))
            {
                return category;
            }
        }

        // A fixture without a league-specific rule is still football.
        if (Patterns["FOOTBALL_FEED"].IsMatch(text) || Patterns["STREAMING_EVENT_FEED"].IsMatch(text))
        {
            return "Futebol";
        }

        // Only the provider wrapper is looked up here, after every rule on the name has failed. An
        // unknown wrapper falls back to "Outros".
        return Data.Categories.GetValueOrDefault(folded) ?? "Outros";
    }

    /// <summary>
    /// Whether a channel is also shown in Futebol, regardless of how its provider shelved it.
    /// Two cinema dials, a sports zapping feed and national broadcast networks all plausibly carry it.
    /// </summary>
    private static bool SharesFootball(string key, string title, string category)
    {
        // Fold upper-cases the title, so the comparison ignores case and accents, but the whole
        // title must match exactly. "TNT Series" does not count.
        if (category == "Filmes e Séries" && (Fold(title) == "TNT" || Fold(title) == "SPACE"))
        {
            return true;
        }
        return category == "Outros Esportes" && Fold(title) == "ZAPPING SPORTS"
            || category == "TV Aberta" && Data.Networks.ContainsValue(key.Split('|')[0]);
    }

    /// <summary>
    /// Builds the dial: every channel found once, presented in one coherent order, each kept with its best copy.
    /// A source occurrence that cannot be a channel - excluded or adult - is dropped here, once.
    /// </summary>
    public static Catalog Build(Catalog raw, CancellationToken ct = default)
    {
        var groups = new Dictionary<string, (string Title, List<CatalogItem> Items)>();
        foreach (var item in raw.Items)
        {
            ct.ThrowIfCancellationRequested(); // A source can feed thousands of occurrences through here, so an
            //                                   abandoned load must not keep folding them.

            if (Data.Excluded.Contains(ProviderCategory(item.CategoryName)) || ContentPolicy.IsAdult(item.CategoryName, item.Title))
            {
                continue;
            }

            var (key, title) = Identity(item.Title);
            if (!groups.TryGetValue(key, out var group))
            {
                // The new tuple holds the list by reference. The write-back below is still needed
                // so a first-seen key actually lands in the dictionary.
                group = (title, []);
            }
            group.Items.Add(item);
            groups[key] = group;
        }
        var items = groups
            .Select(pair =>
            {
                // Best copy as the representative: higher resolution, then the source's own order.
                var copies = pair.Value.Items
                    .OrderByDescending(i => Quality(i.Title))
                    .ToArray();
                // The category comes from the first occurrence in source order, not from the
                // highest-quality copy.
                var best = pair.Value.Items[0];
                var category = CategoryOf(pair.Value.Title, best.CategoryName);

                // A channel's name already identifies it; its source header is not a second card. The
                // channel wears the two lists it genuinely belongs to: its own and Futebol.
                var memberships = SharesFootball(pair.Key, pair.Value.Title, category) && category != "Futebol"
                    ? new[] { category, "Futebol" }
                    : new[] { category };
                // OrderByDescending is stable, so copies of equal quality keep their source order.
                // The first copy is the one the channel is built from.
                return copies[0] with { Title = pair.Value.Title, ChannelKey = pair.Key,
                    CategoryId = category, CategoryName = category, Groups = memberships, Variants = copies,
                    SuppressedRegion = Suppressed(pair.Key) };
            })
            .OrderBy(i => Array.IndexOf(Data.Order, i.CategoryName))
            .ThenBy(i => Fame(i.CategoryName, i.Title))
            .ThenBy(i => Regex.IsMatch(Fold(i.Title), @"\bBETA\b")) // Experimental feeds file after the regular ones
            .ThenBy(i => i.Title, NaturalComparer.Instance)
            .ToArray();

        // A shelf only appears if at least one non-suppressed channel belongs to it. Channels that
        // are only suppressed are reached through "Outras praças".
        var categories = Data.Order
            .Where(c => items.Any(i => !i.SuppressedRegion && i.Groups.Contains(c)))
            .Select(c => new Category(c, c))
            .ToList();
        // Both pins are inserted at index 0, so Favoritos ends up first and Recentes second.
        categories.Insert(0, new Category("@recent", "Recentes"));
        categories.Insert(0, new Category("@favorites", "Favoritos"));

        // The customer's explicit route to the channels the picker has moved out of the way.
        if (items.Any(i => i.SuppressedRegion))
        {
            categories.Add(new Category("@regions", "Outras praças"));
        }
        // Always last: nobody browses the whole dial, but the search is scoped to whatever shelf the customer is on.
        categories.Add(new Category("@all", "Todos os canais"));

        return new Catalog(categories, items);
    }

    /// <summary>
    /// Editorial rank on one shelf: the position of the first listed brand the name starts with,
    /// or the end of the list when none matches.
    /// </summary>
    public static int Fame(string category, string name)
    {
        var brands = Data.Fame.GetValueOrDefault(category) ?? [];
        // Spaces are removed on both sides, so "Sport TV" and "SporTV" rank the same. Brands in
        // Fame are expected to be folded upper-case to match.
        var index = Array.FindIndex(brands, b =>
            Fold(name).Replace(" ", "").StartsWith(b.Replace(" ", ""), StringComparison.Ordinal));
        // An unmatched name ranks after every listed brand. For example, with three brands it gets
        // 3.
        return index >= 0 ? index : brands.Length;
    }

    /// <summary>
    /// Orders "Sala 2" before "Sala 10" and "HG Ultra 2" before "HG Ultra 12": lexicographic order puts every
    /// tenth copy between one and two. Digit runs compare by value (leading zeros aside), everything else
    /// ordinally on the folded, upper-cased name - so an unnumbered channel still files by name.
    /// </summary>
    private sealed class NaturalComparer : IComparer<string>
    {
        public static readonly NaturalComparer Instance = new();

        public int Compare(string? x, string? y)
        {
            // Each name is split into alternating runs of digits and non-digits. For example,
            // "SALA 10" becomes "SALA " and "10".
            var xs = Regex.Matches(Fold(x ?? ""), @"\d+|\D+");
            var ys = Regex.Matches(Fold(y ?? ""), @"\d+|\D+");
            for (var i = 0; i < Math.Min(xs.Count, ys.Count); i++)
            {
                var a = xs[i].Value;
                var b = ys[i].Value;
                if (char.IsDigit(a[0]) && char.IsDigit(b[0]))
                {
                    // After leading zeros are trimmed, a longer digit run is always the larger
                    // value. "12" beats "2" on length before any character is compared.
                    a = a.TrimStart('0');
                    b = b.TrimStart('0');
                    if (a.Length != b.Length)
                    {
                        return a.Length.CompareTo(b.Length);
                    }
                }
                var comparison = string.CompareOrdinal(a, b);
                if (comparison != 0)
                {
                    return comparison;
                }
            }
            // When every shared run is equal, the name with fewer runs comes first, so "HG Ultra"
            // sorts before "HG Ultra 2".
            return xs.Count.CompareTo(ys.Count);
        }
    }
}
