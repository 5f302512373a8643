/*
 * Fetches e-invoices from an integrator account into the current workspace's import list. Hesaplar
 * reports which integrator types have an account for the selected company. Cek first checks the
 * type, date range and direction, then reads the company identity from the target database. It
 * lists the documents in the request, holding the workspace lock only to check for a running job.
 * If anything is found, it starts a background job under the lock and returns the job id. The job,
 * IndirAsync, downloads each XML, passes it to FaturaEkleyici, and finishes with a Turkish summary
 * built by Ozet.
 */
using Microsoft.AspNetCore.Mvc;
using XmlAktar.Cekirdek.Faturalar;
using XmlAktar.Yerel.Calisma;
using XmlAktar.Yerel.Entegrator;
using XmlAktar.Yerel.Hedef;
using XmlAktar.Yerel.Isler;
using XmlAktar.Yerel.Kimlik;
using XmlAktar.Yerel.Log;

namespace XmlAktar.Yerel.Controllers;

/// <summary>
/// All members are nullable so that Cek can answer missing values with its own error messages.
/// </summary>
public sealed record EntegratorCekIstegi(string? Tur, DateOnly? Baslangic, DateOnly? Bitis, string? Yon);

/// <summary>
/// Seçilen entegratör hesabından tarih aralığındaki faturaları listeler, XML'lerini
/// arka planda indirip aktarım listesine ekler.
/// </summary>
[XmlAktar.Yerel.Kimlik.FirmaGerekli]
public sealed class EntegratorCekController : AlanKontrolcusu
{
    private readonly IHedefOrtami _hedef;
    private readonly EntegratorHesaplari _hesaplar;
    private readonly IEnumerable<IEntegratorIstemcisi> _istemciler;
    private readonly ArkaPlanIsleri _isler;
    private readonly Microsoft.Extensions.DependencyInjection.IServiceScopeFactory _kapsamlar;

    public EntegratorCekController(CalismaAlanlari alanlar, IHedefOrtami hedef, EntegratorHesaplari hesaplar, IEnumerable<IEntegratorIstemcisi> istemciler,
        ArkaPlanIsleri isler, Microsoft.Extensions.DependencyInjection.IServiceScopeFactory kapsamlar) : base(alanlar)
    {
        _hedef = hedef;
        _hesaplar = hesaplar;
        _istemciler = istemciler;
        _isler = isler;
        _kapsamlar = kapsamlar;
    }

    /// <summary>
    /// Upper limit for the difference between end and start day numbers; both end dates count, so
    /// 93 covers 94 calendar days.
    /// </summary>
    public const int EnUzunAralikGun = 93;

    [HttpGet("/aktarim/entegrator/hesaplar")]
    public async Task<IActionResult> Hesaplar()
    {
        var (_, firma, _) = Alan();
        var sonuc = new List<object>();
        // One entry per integrator type, each saying whether an account exists for the selected
        // company.
        foreach (var tur in Enum.GetValues<EntegratorTuru>())
            sonuc.Add(new { tur = tur.ToString(), ad = EntegratorAdlari.Ad(tur), tanimli = await _hesaplar.VarMiAsync(firma, tur) });
        return Json(sonuc);
    }

    public const string TarihHatasi = "Başlangıç ve bitiş tarihi girilmeli, başlangıç bitişten sonra olmamalı.";
    public const string AralikUzun = "Tarih aralığı en çok 3 ay olabilir.";
    /// <summary>
    /// {0} is filled with the integrator's display name.
    /// </summary>
    public const string FaturaYok = "Bu tarih aralığında {0} hesabında fatura bulunamadı.";

    [HttpPost("/aktarim/entegrator/cek")]
    public async Task<IActionResult> Cek([FromBody] EntegratorCekIstegi istek)
    {
        if (!EntegratorAdlari.Oku(istek?.Tur, out var tur))
        {
            return Hata(EntegratorHesaplariController.TurYok);
        }
        if (istek!.Baslangic is not { } bas || istek.Bitis is not { } bit || bas > bit)
        {
            return Hata(TarihHatasi);
        }
        // For example, a start and end whose DayNumber values differ by 93 are accepted, and a
        // difference of 94 is rejected.
        if (bit.DayNumber - bas.DayNumber > EnUzunAralikGun)
        {
            return Hata(AralikUzun);
        }

        // Matching is exact and case-sensitive: "Gelen" or "Giden" picks one direction, and any
        // other value, including null, lists both.
        BelgeYonu[] yonler = istek.Yon switch { "Gelen" => [BelgeYonu.Gelen], "Giden" => [BelgeYonu.Giden], _ => [BelgeYonu.Gelen, BelgeYonu.Giden] };

        var (alan, firma, yil) = Alan();
        var kullanici = KullaniciId;
        FirmaKimligi kimlik;
        // Failures reading the target database go through HedefHatasiYaniti; cancellation is not
        // caught.
        try { kimlik = _hedef.FirmaKimligi(firma); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return HedefHatasiYaniti(ex); }

        // Süren bir iş varsa entegratöre hiç gidilmez.
        await alan.Kilit.WaitAsync();
        // The lock is held only for the check and released before the slow listing calls.
        try
        {
            var engel = SurenIsEngeli(alan);
            if (engel is not null)
                return engel;
        }
        finally { alan.Kilit.Release(); }

        // Single throws unless exactly one registered client matches the type.
        var istemci = _istemciler.Single(i => i.Tur == tur);
        var belgeler = new List<(EntegratorBelgesi Belge, BelgeYonu Yon)>();
        EntegratorBaglantisi baglanti;
        // Only EntegratorHatasi becomes a 400 with its own message; other exceptions propagate.
        // Listing stops if the request is aborted.
        try
        {
            baglanti = await _hesaplar.BaglantiAsync(firma, tur, kimlik.VergiNo);
            foreach (var yon in yonler)
                foreach (var belge in await istemci.ListeleAsync(baglanti, bas, bit, yon, HttpContext.RequestAborted))
                    belgeler.Add((belge, yon));
        }
        catch (EntegratorHatasi hata)
        {
            return Hata(hata.Message);
        }

        // Nothing was found, so a 200 with a message is returned and no job is started.
        if (belgeler.Count == 0)
        {
            return Json(new { mesaj = string.Format(FaturaYok, EntegratorAdlari.Ad(tur)) });
        }

        // Listeleme sürerken aynı alanda başka bir iş başlamış olabilir.
        await alan.Kilit.WaitAsync();
        // The busy check and AlanIsleri.Baslat run within one hold of the lock, so no other start
        // can slip in between them.
        try
        {
            var engel = SurenIsEngeli(alan);
            if (engel is not null)
                return engel;

            // The lambda captures only locals, and IndirAsync is static, so the job holds no
            // reference to the controller.
            var kapsamFabrikasi = _kapsamlar;
            var isId = AlanIsleri.Baslat(_isler, alan, kullanici, "EntegratorCek", belgeler.Count,
                ilerleme => IndirAsync(kapsamFabrikasi, istemci, baglanti, alan, kullanici, firma, yil, kimlik, belgeler, ilerleme));
            return Json(new { isId });
        }
        finally { alan.Kilit.Release(); }
    }

    /// <summary>
    /// Runs after the request has ended, so it creates its own service scope to get the logger.
    /// </summary>
    private static async Task<(string Mesaj, object? Veri)> IndirAsync(Microsoft.Extensions.DependencyInjection.IServiceScopeFactory kapsamlar,
        IEntegratorIstemcisi istemci, EntegratorBaglantisi baglanti, CalismaAlani alan, int kullanici, string firma, int yil, FirmaKimligi kimlik,
        IReadOnlyList<(EntegratorBelgesi Belge, BelgeYonu Yon)> belgeler, IProgress<int> ilerleme)
    {
        using var kapsam = kapsamlar.CreateScope();
        var log = kapsam.ServiceProvider.GetRequiredService<IslemLogcusu>();

        var eklenen = 0; var tekrar = 0; var reddedilen = 0; var indirilemeyen = 0; var islenen = 0; var dolu = false;
        foreach (var (belge, yon) in belgeler)
        {
            var ad = DosyaAdi(belge);
            try
            {
                // CancellationToken.None lets downloads go on after the browser request has
                // finished.
                var xml = await istemci.XmlAlAsync(baglanti, belge, yon, CancellationToken.None).ConfigureAwait(false);
                var (sonuc, _) = await FaturaEkleyici.EkleAsync<object?>(alan, log, kullanici, firma, yil, () => kimlik, ad, xml, _ => null).ConfigureAwait(false);
                switch (sonuc.Durum)
                {
                    case EklemeDurumu.Eklendi: ++eklenen; break;
                    case EklemeDurumu.Tekrar: ++tekrar; break;
                    // A full list ends the loop once progress for this document has been reported;
                    // later documents are counted in neither total.
                    case EklemeDurumu.AlanDolu: dolu = true; break;
                    default: ++reddedilen; break;
                }
            }
            catch (EntegratorHatasi ex)
            {
                ++indirilemeyen;
                await log.YazAsync(kullanici, firma, yil, belge.FaturaNo ?? "-", ex.Message, null, ad).ConfigureAwait(false);
            }
            // Progress counts every processed document, including failed ones.
            ilerleme.Report(++islenen);
            if (dolu) break;
        }

        // Duplicates count as transferred, while rejected and undownloaded documents count as not
        // transferred.
        return (Ozet(belgeler.Count, eklenen, tekrar, reddedilen, indirilemeyen, dolu),
            new { aktarilan = eklenen + tekrar, aktarilmayan = reddedilen + indirilemeyen });
    }

    /// <summary>
    /// For example, bulunan 5, eklenen 3, tekrar 2 gives "Entegratörde 5 fatura bulundu. 3 fatura
    /// listeye eklendi, 2 fatura zaten listedeydi." The log hint is added only when something was
    /// rejected or not downloaded.
    /// </summary>
    public static string Ozet(int bulunan, int eklenen, int tekrar, int reddedilen, int indirilemeyen, bool dolu)
    {
        var parcalar = new List<string>();
        if (eklenen > 0) parcalar.Add($"{eklenen} fatura listeye eklendi");
        if (tekrar > 0) parcalar.Add($"{tekrar} fatura zaten listedeydi");
        if (reddedilen > 0) parcalar.Add($"{reddedilen} fatura kabul edilmedi (firma, yıl ya da biçim)");
        if (indirilemeyen > 0) parcalar.Add($"{indirilemeyen} faturanın XML'i indirilemedi");

        var mesaj = $"Entegratörde {bulunan} fatura bulundu.{(parcalar.Count > 0 ? " " + string.Join(", ", parcalar) + "." : "")}";
        if (dolu) mesaj += " Liste dolduğu için kalan faturalar eklenmedi.";
        if (reddedilen + indirilemeyen > 0) mesaj += " Ayrıntılar Log Kayıtları'nda.";
        return mesaj;
    }

    // Belge kimliği dosya adına girer; dosya adında geçersiz karakterler '_' ile değiştirilir.
    private static string DosyaAdi(EntegratorBelgesi b)
    {
        // The name is the invoice number, an underscore and the Ettn; it is the Ettn alone when
        // there is no invoice number.
        var ad = string.IsNullOrWhiteSpace(b.FaturaNo) ? b.Ettn : b.FaturaNo + "_" + b.Ettn;
        foreach (var c in Path.GetInvalidFileNameChars())
            ad = ad.Replace(c, '_');
        return ad + ".xml";
    }
}
