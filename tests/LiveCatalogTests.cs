/*
 * Checks how LiveCatalog shapes live channels, from the smallest step up. Name identity and
 * quality rank feed Build, which merges copies of one channel into a single item with variants.
 * Build then places each item on one or more shelves and flags regional plants that are foreign to
 * their brand. A ranking of listed brands within a category is checked on its own.
 */
using BrineNor.Windows.Services;
using Xunit;

namespace BrineNor.Windows.Tests;

public class LiveCatalogTests
{
    /// <summary>
    /// Builds the source catalog that Build reads: no categories, and one live item per tuple in
    /// argument order. Ids count from "1", the extension is "ts" and the category name is the
    /// prefix plus the group. Tests therefore control the source order by the order of their
    /// arguments.
    /// </summary>
    static Catalog Raw(params (string Name, string Group)[] channels) => new([], channels.Select((c, i) => new CatalogItem(
        (i + 1).ToString(), c.Name, ContentKind.Live, c.Group, "CANAIS | " + c.Group, "ts", "")).ToArray());

    /// <summary>
    /// Identity returns a key and a title. The rows show two ways of naming the capital collapsing
    /// into one key and title, and a city name mapping to its state's key. A region written out in
    /// full keeps its lower-cased words in the key. A name with no recognised brand becomes its
    /// whole lower-cased text with no separator. Bare quality markers are kept as their own key
    /// instead of being emptied.
    /// </summary>
    [Theory]
    [InlineData("Globo Capital", "Globo|RJ", "Globo RJ")]
    [InlineData("Globo Rio HD", "Globo|RJ", "Globo RJ")]
    [InlineData("Globo Goiás", "Globo|GO", "Globo Goiás")]
    [InlineData("Globo Centro Goiás", "Globo|centro goias", "Globo Centro Goias")]
    [InlineData("SporTV x América MG", "sportv x américa mg", "SporTV x América MG")]
    [InlineData("Band Rio", "Band|rio", "Band Rio")]
    [InlineData("Band Vale SP", "Band|vale sp", "Band Vale SP")]
    [InlineData("SBT São José do Rio Preto", "SBT|SP", "SBT SP")]
    [InlineData("4K", "4k", "4K")]
    [InlineData("FHD", "fhd", "FHD")]
    public void IdentityMergesPlantsAndKeepsOthersApart(string raw, string key, string title)
        => Assert.Equal((key, title), LiveCatalog.Identity(raw));

    /// <summary>
    /// The ranks are 4 for 4K, 3 for FHD or Full HD, 2 for HD (including the superscript form) and
    /// 1 for SD. A marker that is only part of a word, as in HDTV, earns 0.
    /// </summary>
    [Theory]
    [InlineData("Globo 4K", 4)]
    [InlineData("SporTV FHD", 3)]
    [InlineData("HBO Full HD", 3)]
    [InlineData("ESPN HD²", 2)]
    [InlineData("SBT SD", 1)]
    [InlineData("HDTV", 0)]
    public void QualityRanksMarkers(string title, int rank) => Assert.Equal(rank, LiveCatalog.Quality(title));

    /// <summary>
    /// Each brand keeps its own home region unsuppressed while the same region under another brand
    /// is suppressed. The tags for national and sports count as no region. A longer word that
    /// merely starts with "sports" is still suppressed. In these rows, a brand outside the list or
    /// an empty region is not suppressed.
    /// </summary>
    [Theory]
    [InlineData("Globo|RJ", false)]
    [InlineData("Record|SP", false)]
    [InlineData("SBT|GO", false)]
    [InlineData("Globo|SP", true)]
    [InlineData("Band|RJ", true)]
    [InlineData("Globo|centro goias", true)]
    [InlineData("Globo|nacional", false)]
    [InlineData("Band|sports", false)]
    [InlineData("Record|sportsnet", true)]
    [InlineData("HBO|RJ", false)]
    [InlineData("Globo|", false)]
    public void SuppressedOnlyForeignPlants(string identity, bool suppressed) => Assert.Equal(suppressed, LiveCatalog.Suppressed(identity));

    [Fact]
    public void BuildShelvesDemoChannels()
    {
        // MainWindow.DemoCatalog's live channels, in reverse so a lower-quality copy comes first in the source.
        var live = LiveCatalog.Build(Raw(new[]
        {
            ("Globo RJ FHD", "ABERTOS"), ("Globo RJ HD", "ABERTOS"), ("TV Anhanguera FHD", "ABERTOS"),
            ("SBT SP HD", "ABERTOS"), ("Record Goiás HD", "ABERTOS"), ("SporTV FHD", "SPORTV"),
            ("SporTV HD", "SPORTV"), ("ESPN HD", "ESPN"), ("HBO FHD", "REDE HBO"),
            ("Discovery Kids HD", "DISCOVERY"), ("Record Minas Gerais HD", "ABERTOS"), ("NBA 01 HD", "NBA & NFL"),
            ("GloboNews HD", "NOTICIAS"), ("History HD", "DOCUMENTARIOS")
        }.Reverse().ToArray()));

        // Fixed shelves wrap the content shelves: favourites and recents first, then content
        // categories in a set order, then other-region plants and all channels last. Ids starting
        // with @ mark these fixed shelves, and their display names are checked next.
        Assert.Equal(["@favorites", "@recent", "TV Aberta", "Futebol", "Esportes", "Outros Esportes", "Notícias", "Filmes e Séries",
            "Infantil", "Documentários", "@regions", "@all"], live.Categories.Select(c => c.Id));
        Assert.Equal(["Favoritos", "Recentes", "Outras praças", "Todos os canais"], live.Categories.Where(c => c.Id[0] == '@').Select(c => c.Name));
        // Items follow shelf order rather than source order. Merged copies appear once under a
        // title with the quality marker removed. An affiliate's own name is replaced by its brand
        // and region.
        Assert.Equal(["Globo Goiás", "Globo RJ", "Record Goiás", "Record Minas", "SBT SP", "SporTV", "ESPN", "NBA 01", "Globo News",
            "HBO", "Discovery Kids", "History"], live.Items.Select(i => i.Title));
        // Only the plant whose region is foreign to its brand is flagged, which is what feeds the
        // other-regions shelf. It still remains in the item list.
        Assert.Equal(["Record Minas"], live.Items.Where(i => i.SuppressedRegion).Select(i => i.Title));

        // The source was reversed, so the HD copy came first there. Variants listing FHD first
        // therefore show that copies are sorted by quality, not by source order.
        var globo = live.Items[1];
        Assert.Equal(["Globo RJ FHD", "Globo RJ HD"], globo.Variants.Select(v => v.Title));
        // Favourites key the grouped channel apart from its copies.
        Assert.Equal("channel:Globo|RJ", globo.Key);
        // One channel can sit on several shelves: this plant is on both open TV and football,
        // while items[5] is on sports alone.
        Assert.Equal(["TV Aberta", "Futebol"], globo.Groups);
        Assert.Equal(["Esportes"], live.Items[5].Groups);
    }

    [Fact]
    public void BuildSharesFootballDropsNonChannelsAndOrdersNaturally()
    {
        // Of the eleven entries, the AVISOS and VARIEDADES ones drop out and nine items remain.
        var live = LiveCatalog.Build(Raw(("Sala 10", "EVENTOS"), ("Sala 1 Beta", "EVENTOS"), ("Sala 2", "EVENTOS"),
            ("TNT HD", "FILMES E SERIES"), ("TNT Series HD", "FILMES E SERIES"), ("Space FHD", "FILMES E SERIES"),
            ("Zapping Sports", "ESPORTES"), ("Flamengo x Palmeiras", "FUTEBOL"), ("CBN São Paulo", "RÁDIOS"),
            ("Aviso: renove seu plano", "AVISOS"), ("Sexy Hot", "VARIEDADES")));

        // Nothing suppressed: no "Outras praças".
        Assert.Equal(["@favorites", "@recent", "Futebol", "Outros Esportes", "Filmes e Séries", "Rádios", "Outros", "@all"],
            live.Categories.Select(c => c.Id));
        // Football is shared: the sports zapping channel and two of the film channels gain Futebol
        // as a second group, while the series channel does not. The rooms compare numbers by
        // value, so 2 comes before 10.
        Assert.Equal(new[]
        {
            ("Flamengo x Palmeiras", "Futebol"), ("Zapping Sports", "Outros Esportes,Futebol"), ("TNT", "Filmes e Séries,Futebol"),
            ("TNT Series", "Filmes e Séries"), ("Space", "Filmes e Séries,Futebol"), ("CBN São Paulo", "Rádios"),
            ("Sala 2", "Outros"), ("Sala 10", "Outros"), ("Sala 1 Beta", "Outros")
        }, live.Items.Select(i => (i.Title, string.Join(',', i.Groups))));
    }

    /// <summary>
    /// A rank depends on the category as well as the name, so the same film brand scores 5 under
    /// football. Zero in these rows means the name is not listed under that category.
    /// </summary>
    [Theory]
    [InlineData("Esportes", "SporTV 2", 0)]
    [InlineData("Notícias", "GloboNews", 0)]
    [InlineData("Futebol", "TNT", 5)]
    [InlineData("Futebol", "Flamengo x Palmeiras", 8)]
    [InlineData("Outros", "Sala 2", 0)]
    public void FameRanksListedBrands(string category, string name, int rank) => Assert.Equal(rank, LiveCatalog.Fame(category, name));
}
