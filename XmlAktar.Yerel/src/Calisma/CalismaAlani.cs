/*
 * Holds one user's in-memory workspace for a company and year: invoice records, screen options,
 * stock mapping state and the running job id. CalismaAlanlari returns the same instance for the
 * same key and never removes one. The record list has no locking of its own; Kilit is the
 * semaphore that shared access is meant to go through.
 */
using XmlAktar.Cekirdek.Aktarim;
using XmlAktar.Cekirdek.Faturalar;
using XmlAktar.Cekirdek.Stok;

namespace XmlAktar.Yerel.Calisma;

public sealed class CalismaAlani
{
    public const int EnCokKayit = 3000;

    public SemaphoreSlim Kilit { get; } = new(1, 1);
    private readonly List<FaturaKaydi> _kayitlar = new();
    private int _sonSira;

    internal CalismaAlani(int kullaniciId, string firma, int yil)
    {
        KullaniciId = kullaniciId;
        Firma = firma;
        Yil = yil;
    }

    public int KullaniciId { get; }
    public string Firma { get; }
    public int Yil { get; }

    public IReadOnlyList<FaturaKaydi> Kayitlar => _kayitlar;
    public EkranSecenekleri Secenekler { get; set; } = new();

    /// <summary>Şu an bu çalışma alanı için sürmekte olan arka plan işinin kimliği (varsa).</summary>
    public string? SurenIsId { get; set; }

    /// <summary>Son okunan iş stokları ile elle atanmış stok eşleme satırları (Stok başlık menüsü).</summary>
    public List<StokSatiri>? StokSatirlari { get; set; }

    /// <summary>Stok menüsünde seçili iş kartı türü — Stok Kayıt kartına atanırken varsayılan bu olur.</summary>
    public Yon? StokYonu { get; set; }

    /// <summary>
    /// Numbers start at 1 and keep rising; Sil and Bosalt don't reset them, so after records 1 to 3
    /// are cleared the next call still returns 4.
    /// </summary>
    public int SiraAl() => ++_sonSira;

    public void Ekle(FaturaKaydi kayit) => _kayitlar.Add(kayit);

    /// <summary>
    /// Returns how many records were removed.
    /// </summary>
    public int Sil(Func<FaturaKaydi, bool> kosul) => _kayitlar.RemoveAll(k => kosul(k));

    /// <summary>
    /// Returns how many records were dropped, for reporting.
    /// </summary>
    public int Bosalt()
    {
        var sayi = _kayitlar.Count;
        _kayitlar.Clear();
        return sayi;
    }
}

public sealed class CalismaAlanlari
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(int, string, int), CalismaAlani> _alanlar = new();

    /// <summary>
    /// Under a race the factory may run more than once, but only one workspace is stored and every
    /// caller gets that one.
    /// </summary>
    public CalismaAlani Al(int kullaniciId, string firma, int yil) =>
        _alanlar.GetOrAdd((kullaniciId, firma, yil), k => new CalismaAlani(k.Item1, k.Item2, k.Item3));
}
