/*
 * Decides whether a prepared update package should be applied, and records an administrator's
 * approval of it. A single status row in the database supplies the prepared version, hash,
 * mandatory flag and deadline, and each call reads it through a fresh scope. The package is
 * expected in the data folder's update subfolder, named after the normalized version plus ".zip".
 * It is applied only when that version is newer than the installed one and the file exists, and
 * then only if it was approved, is mandatory or its deadline has passed. Approval runs under a
 * one-slot semaphore: it writes a JSON record beside the packages, then stamps the row.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using XmlAktar.Sozlesme;
using XmlAktar.Sozlesme.Guncelleme;
using XmlAktar.Yerel.Lisans;
using XmlAktar.Yerel.Veri;

namespace XmlAktar.Yerel.Guncelleme;

/// <summary>Hazırlanmış paketin durumunu okur, yerel kuruluş sürümüyle kıyaslar ve onayı saklar.</summary>
public sealed class GuncellemeServisi
{
    public const string OnayDosyasi = "onay.json";
    private static readonly JsonSerializerOptions Yazim = new() { WriteIndented = true };

    private readonly IServiceScopeFactory kapsamFabrikasi;
    private readonly TimeProvider saat;
    private readonly Microsoft.Extensions.Options.IOptions<YerelAyarlari> yerelAyarlar;

    /// <summary>
    /// The semaphore starts with one free slot, so at most one approval runs at a time.
    /// </summary>
    public GuncellemeServisi(IServiceScopeFactory kapsamlar, TimeProvider zaman, Microsoft.Extensions.Options.IOptions<YerelAyarlari> ayarlar)
    { kapsamFabrikasi = kapsamlar; saat = zaman; yerelAyarlar = ayarlar; Kilit = new SemaphoreSlim(1, 1); }

    /// <summary>Veri kökü altında paketlerin durduğu klasör.</summary>
    public string Klasor => Path.Combine(yerelAyarlar.Value.VeriKlasoru, GuncelleyiciSozlesmesi.Klasor);

    /// <summary>Sürüme göre paket dosya yolu, geçersiz sürümde boş.</summary>
    public string? PaketYolu(string? surumNo)
    {
        // An invalid version normalizes to null, which becomes a null path rather than an
        // exception.
        var sayi = SurumNo.Normallestir(surumNo);
        return sayi is null ? null : Path.Combine(Klasor, sayi + ".zip");
    }

    /// <summary>Mevcut durum; kayıt yoksa boş.</summary>
    public GuncellemeDurumu? Durum()
    {
        using var kapsam = kapsamFabrikasi.CreateScope();
        // SingleOrDefault throws if more than one status row exists, so the table is treated as
        // holding at most one record.
        return kapsam.ServiceProvider.GetRequiredService<YerelDbContext>().GuncellemeDurumlari
            .AsNoTracking().SingleOrDefault();
    }

    /// <summary>Bekleyen değişimin şu anki durumda uygulanması gerekiyorsa doğru.</summary>
    public bool UygulanmaliMi { get => Degerlendir(Durum()); }
    internal SemaphoreSlim Kilit { get; }
    /// <summary>Hazırlanan sürüm, <see cref="MerkezAnahtari.KuruluSurum"/> ile okunan kurulu sürümden yeniyse doğru.</summary>
    public static bool YeniMi(string? hazirSurum)
    {
        var paketSurum = SurumNo.Normallestir(hazirSurum);
        // Both values must parse as System.Version, and any missing or unparsable value yields
        // false; for example, 2.1.0 against an installed 2.0.9 gives true, while equal versions
        // give false.
        return paketSurum is not null && Version.TryParse(paketSurum, out var paket)
            && Version.TryParse(MerkezAnahtari.KuruluSurum(), out var kurulu) && paket > kurulu;
    }
    public bool YeniMi(GuncellemeDurumu? d) => YeniMi(d?.HazirSurum);

    /// <summary>Paket yeni sürümse ve diskteyse; onaylanmış, zorunlu ya da uygulama son tarihi geçmişse doğru.</summary>
    public bool Degerlendir(GuncellemeDurumu? d)
    {
        if (d is null || !YeniMi(d)) return false;
        var yol = PaketYolu(d.HazirSurum);
        // The deadline counts as reached at its exact instant, read in UTC from the injected
        // clock.
        return yol is not null && File.Exists(yol)
            && (d.OnayZamani is not null || d.Zorunlu || (d.UygulamaSonTarihi is { } son && saat.GetUtcNow() >= son));
    }

    /// <summary>Hazırlanan sürümü kilit altında onaylar; onaylanamazsa yanlış döner.</summary>
    public async Task<bool> OnaylaAsync(string kullaniciAdi, string surumNo)
    {
        // There is no timeout or cancellation, so a caller waits until any running approval
        // finishes.
        await Kilit.WaitAsync();
        try { return await OnaylaIcAsync(kullaniciAdi, surumNo); }
        finally { Kilit.Release(); }
    }

    // İstekteki sürümle kilitte yeniden okunan satırın aynı olduğu koşulu, bayat bir isteğin başka bir sürümü onaylamasını önler;
    // bu aşamada yalnız paket dosyasının hâlâ bulunduğu denetlenir, baytları yeniden özetlenmez.
    private async Task<bool> OnaylaIcAsync(string kullaniciAdi, string surumNo)
    {
        using var kapsam = kapsamFabrikasi.CreateScope();
        var db = kapsam.ServiceProvider.GetRequiredService<YerelDbContext>();
        // The row is read with tracking so that the field changes below are persisted by
        // SaveChangesAsync.
        var d = await db.GuncellemeDurumlari.SingleOrDefaultAsync();
        var paket = PaketYolu(d?.HazirSurum);
        // Both versions are compared after normalization, so differently written forms of the same
        // version still match.
        if (d is null || !YeniMi(d) || SurumNo.Normallestir(surumNo) != SurumNo.Normallestir(d.HazirSurum)) return false;
        // A row with no recorded hash is refused.
        if (paket is null || !File.Exists(paket) || string.IsNullOrEmpty(d.Sha256)) return false;
        var an = saat.GetUtcNow();

        Directory.CreateDirectory(Klasor);
        var yol = Path.Combine(Klasor, OnayDosyasi);
        var gecici = yol + ".tmp";
        var icerik = JsonSerializer.Serialize(new { surumNo = SurumNo.Normallestir(d.HazirSurum), paket, sha256 = d.Sha256, zorunlu = d.Zorunlu, onaylayan = kullaniciAdi, onayZamani = an }, Yazim);
        // Writing to a .tmp file first and then moving it over the approval file replaces that
        // file whole instead of writing it in place.
        await File.WriteAllTextAsync(gecici, icerik);
        File.Move(gecici, yol, true);
        // The row is stamped only after the file is in place, so if the write or the move throws,
        // the row stays unapproved.
        d.OnaylayanKullanici = kullaniciAdi;
        d.OnayZamani = an;
        await db.SaveChangesAsync();
        return true;
    }
}

public sealed class PaketImzasiGecersiz(string mesaj) : Exception(mesaj);
