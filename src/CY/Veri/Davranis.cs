/*
 * Holds the hooks a sector registers, keyed by entity, field, document, report or page name, for
 * the engine and screens to look up later. Hooks kept in lists (save, form and delete hooks) stack
 * up in registration order. Keyed hooks keep only the last registration under the same key. Tests
 * are stored in a list, and they are matched across separate registries by their position in it.
 */
using CY.Belge;

namespace CY.Veri;

/// <summary>Hook registry the sector fills in ArayuzSektoru.Davranislar; the engine and the screens read it.</summary>
public sealed class Davranis
{
    /// <summary>
    /// Entity → field → function. A second registration for the same entity and field replaces the
    /// first.
    /// </summary>
    public Dictionary<string, Dictionary<string, Func<Kayit, Uygulama, object?>>> Sanallar { get; } = new();
    public Dictionary<string, Dictionary<string, Func<Uygulama, object?>>> Varsayilanlar { get; } = new();
    /// <summary>
    /// Each entity keeps a list, so several hooks stack in registration order. Each hook returns a
    /// Kayit.
    /// </summary>
    public Dictionary<string, List<Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit>>> KaydetOnceler { get; } = new();
    public Dictionary<string, List<Action<Kayit, Kayit?, Uygulama, List<Kayit>?>>> KaydetSonralar { get; } = new();
    public Dictionary<string, List<Action<Kayit, Uygulama, long?>>> FormOnceler { get; } = new();
    public Dictionary<string, Func<Uygulama, Kosul?>> ListeKosullari { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, object?>> DetayEkleri { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, string?>> SatirRenkleri { get; } = new();
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilOnceler { get; } = new();
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilSonralar { get; } = new();
    /// <summary>
    /// Keyed by the entity and the action's index. IslemAcik treats a missing key as enabled.
    /// </summary>
    public Dictionary<(string Varlik, int Sira), Func<Kayit, Uygulama, bool>> IslemKosullari { get; } = new();
    /// <summary>
    /// SortedDictionary yields the parts in ascending sira order, whatever order they were
    /// registered in. Reusing a sira replaces that part.
    /// </summary>
    public SortedDictionary<int, Func<Uygulama, object>> PanoParcalari { get; } = new();
    /// <summary>Reports in registration order (entries are never removed).</summary>
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Raporlar { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, bool>> BelgeKosullari { get; } = new();
    public Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> BelgeYazicilari { get; } = new();
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object?>> Sayfalar { get; } = new();
    /// <summary>
    /// The setter is private, so only Demo sets this. A second call keeps only the last loader.
    /// </summary>
    public Action<Uygulama>? DemoYukleyici { get; private set; }
    /// <summary>
    /// Calistirici reads names from one registry and runs the delegate at the same index in each
    /// fresh app's registry. Davranislar must therefore register the same tests in the same order
    /// every time.
    /// </summary>
    public List<(string Ad, Action<Uygulama> Govde)> Testler { get; } = new();

    /// <summary>
    /// Creates the entity's list on first use, then appends. Duplicates are kept and all of them
    /// stay in the list.
    /// </summary>
    private static void Ekle<T>(Dictionary<string, List<T>> s, string varlik, T f)
    {
        if (!s.TryGetValue(varlik, out var l)) s[varlik] = l = new List<T>();
        l.Add(f);
    }

    /// <summary>
    /// Creates the entity's inner dictionary on first use. The indexer assignment then overwrites
    /// any earlier hook for the same field.
    /// </summary>
    private static void Ekle<T>(Dictionary<string, Dictionary<string, T>> s, string varlik, string alan, T f)
    {
        if (!s.TryGetValue(varlik, out var l)) s[varlik] = l = new Dictionary<string, T>();
        l[alan] = f;
    }

    /// <summary>Virtual (computed, not stored) field added to rows from Bul/Listele.</summary>
    public void Sanal(string varlik, string alan, Func<Kayit, Uygulama, object?> f) => Ekle(Sanallar, varlik, alan, f);
    /// <summary>Default value of a field on a new record (form and save).</summary>
    public void Varsayilan(string varlik, string alan, Func<Uygulama, object?> f) => Ekle(Varsayilanlar, varlik, alan, f);
    public void KaydetOnce(string varlik, Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit> f) => Ekle(KaydetOnceler, varlik, f);
    public void KaydetSonra(string varlik, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> a) => Ekle(KaydetSonralar, varlik, a);
    public void FormOnce(string varlik, Action<Kayit, Uygulama, long?> a) => Ekle(FormOnceler, varlik, a);
    /// <summary>
    /// The single-slot hooks from here on replace any earlier registration for the same name,
    /// unlike the list-based ones.
    /// </summary>
    public void ListeKosul(string varlik, Func<Uygulama, Kosul?> f) => ListeKosullari[varlik] = f;
    public void DetayEk(string varlik, Func<Kayit, Uygulama, object?> f) => DetayEkleri[varlik] = f;
    public void SatirRengi(string varlik, Func<Kayit, Uygulama, string?> f) => SatirRenkleri[varlik] = f;
    public void SilOnce(string varlik, Action<Kayit, Uygulama> a) => Ekle(SilOnceler, varlik, a);
    public void SilSonra(string varlik, Action<Kayit, Uygulama> a) => Ekle(SilSonralar, varlik, a);
    /// <summary>Enables the n-th record action (VarlikTanimi.Islemler[n]) of the entity.</summary>
    public void IslemKosulu(string varlik, int islemSirasi, Func<Kayit, Uygulama, bool> f) => IslemKosullari[(varlik, islemSirasi)] = f;
    /// <summary>
    /// The number sets the part's place on the dashboard, not the order of registration.
    /// </summary>
    public void PanoOzel(int sira, Func<Uygulama, object> f) => PanoParcalari[sira] = f;
    public void Rapor(string ad, Func<Uygulama, SayfaBaglami, object> f) => Raporlar[ad] = f;
    public void BelgeKosulu(string belge, Func<Kayit, Uygulama, bool> f) => BelgeKosullari[belge] = f;
    public void BelgeYaz(string belge, Action<BelgeYazici, Kayit, Uygulama> a) => BelgeYazicilari[belge] = a;
    public void Sayfa(string ad, Func<Uygulama, SayfaBaglami, object?> f) => Sayfalar[ad] = f;
    public void Demo(Action<Uygulama> a) => DemoYukleyici = a;
    /// <summary>
    /// The Testler list is append-only. Two tests with the same name are both kept and both run.
    /// </summary>
    public void Test(string ad, Action<Uygulama> a) => Testler.Add((ad, a));

    /// <summary>True when action n of the entity is enabled for the record (no condition = enabled).</summary>
    public bool IslemAcik(string varlik, int sira, Kayit k, Uygulama app) =>
        !IslemKosullari.TryGetValue((varlik, sira), out var f) || f(k, app);

    /// <summary>True when the document may be made for the record (no condition = allowed).</summary>
    public bool BelgeAcik(string belge, Kayit k, Uygulama app) =>
        !BelgeKosullari.TryGetValue(belge, out var f) || f(k, app);
}
