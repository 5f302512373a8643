/*
 * Reads and saves each user's display settings in the local database, one row per user id, and
 * maps theme and density to stylesheet file names. Reading never fails for a missing user:
 * defaults are returned, and nothing is stored until the first save.
 */
using XmlAktar.Yerel.Veri;
using Microsoft.EntityFrameworkCore;

namespace XmlAktar.Yerel.Gorunum;

/// <summary>
/// Kullanıcının görünüm seçimlerini okur/kaydeder. Yalnız tanımlı değerler kabul edilir.
/// </summary>
public sealed class GorunumAyarServisi
{
    private readonly YerelDbContext _db;

    public const string Gecersiz = "Görünüm ayarı geçersiz.";

    public GorunumAyarServisi(YerelDbContext db) => _db = db;

    public async Task<GorunumAyari> OkuAsync(int kullaniciId)
        => await _db.GorunumAyarlari.AsNoTracking().FirstOrDefaultAsync(x => x.KullaniciId == kullaniciId)
           ?? new GorunumAyari { KullaniciId = kullaniciId };

    public async Task KaydetAsync(int kullaniciId, GorunumAyari yeni)
    {
        // Null or out-of-range input and a failed save both surface as an ArgumentException with
        // the same message.
        if (yeni is null || !Gecerli(yeni)) throw new ArgumentException(Gecersiz);
        var ayar = await _db.GorunumAyarlari.FirstOrDefaultAsync(x => x.KullaniciId == kullaniciId);
        // Kullanıcının kaydı yoksa anahtarı verilmiş yeni bir satır eklenir.
        if (ayar is null) { ayar = new GorunumAyari { KullaniciId = kullaniciId }; _db.GorunumAyarlari.Add(ayar); }
        // Only these five fields are copied, so the incoming object's other fields, including its
        // KullaniciId, are ignored.
        ayar.Tema = yeni.Tema; ayar.Yogunluk = yeni.Yogunluk;
        ayar.MiktarHane = yeni.MiktarHane; ayar.FiyatHane = yeni.FiyatHane;
        ayar.TekGrupAcik = yeni.TekGrupAcik;
        try { await _db.SaveChangesAsync(); }
        catch (DbUpdateException) { throw new ArgumentException(Gecersiz); }
    }

    /// <summary>
    /// Example: Tema koyu, Yogunluk normal, MiktarHane 2, FiyatHane 6 passes; FiyatHane 7 or Tema
    /// dark fails. TekGrupAcik is not checked.
    /// </summary>
    private static bool Gecerli(GorunumAyari a)
        => a.Tema is "acik" or "koyu" or "sistem" && a.Yogunluk is "kompakt" or "normal" or "siki"
           && a.MiktarHane is >= 0 and <= 6 && a.FiyatHane is >= 0 and <= 6;

    /// <summary>
    /// Seçilen tema ve yoğunluğa göre yüklenecek DevExpress tema dosyalarının adları.
    /// </summary>
    public static IReadOnlyList<string> TemaDosyalari(GorunumAyari a)
    {
        // Both kompakt and siki pick the compact variant. The sistem theme returns the light and
        // dark files so both load, and an unknown theme falls back to light.
        var ek = a.Yogunluk is "kompakt" or "siki" ? ".compact" : "";
        string Ad(string t) => "dx.fluent.finova." + t + ek + ".css";
        return a.Tema switch
        {
            "koyu" => [Ad("dark")],
            "sistem" => [Ad("light"), Ad("dark")],
            _ => [Ad("light")]
        };
    }
}
