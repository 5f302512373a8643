/*
 * Serves the transfer screen, working on the shared working area, firm and year returned by
 * Alan(). Uploads are added to the area one file per request. Listing, matching, option changes,
 * row edits, selection and deletion all read or change the area's records only while holding
 * alan.Kilit. Every action that changes records first asks SurenIsEngeli, so nothing changes while
 * a job is running. Aktar copies the selected records into AktarimGirdisi snapshots and starts
 * AktarimIsiAsync as a background job. That job does the transfer without the lock, then takes the
 * lock again to write each record's status back before logging.
 */
using System.Globalization;

using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

using XmlAktar.Cekirdek.Aktarim;
using XmlAktar.Cekirdek.Faturalar;
using XmlAktar.Cekirdek.Hesaplar;
using XmlAktar.Yerel.Calisma;
using XmlAktar.Yerel.Hedef;
using XmlAktar.Yerel.Isler;
using XmlAktar.Yerel.Kimlik;
using XmlAktar.Yerel.Lisans;
using XmlAktar.Yerel.Log;
using XmlAktar.Yerel.Veri;

namespace XmlAktar.Yerel.Controllers;

/// <summary>
/// Each primary-constructor parameter is copied into a readonly field below, except the area list,
/// which goes to the base class.
/// </summary>
[FirmaGerekli]
public sealed class AktarimController(
    CalismaAlanlari alanlar,
    IslemLogcusu log,
    IHedefOrtami hedef,
    ArkaPlanIsleri isler,
    IServiceScopeFactory kapsamlar,
    YerelDbContext db) : AlanKontrolcusu(alanlar)
{
    private readonly IslemLogcusu _log = log;
    private readonly IHedefOrtami _hedef = hedef;
    private readonly ArkaPlanIsleri _isler = isler;
    /// <summary>
    /// Kept because the background job outlives this request and its scoped services.
    /// AktarimIsiAsync builds its own scope from this factory instead of using _hedef or _db.
    /// </summary>
    private readonly IServiceScopeFactory _kapsamlar = kapsamlar;
    private readonly YerelDbContext _db = db;

    /// <summary>
    /// 20 * 1024 * 1024 = 20,971,520 bytes per file. IstekSiniri is 209,715,200 bytes per request,
    /// and the attributes on Yukle apply the same figure.
    /// </summary>
    public const long DosyaSiniri = 20 * 1024 * 1024;
    public const long IstekSiniri = 200 * 1024 * 1024;
    public const string DosyaYok = "Yüklenecek bir dosya seçilmedi.";
    public const string DosyaBuyuk = "Dosya 20 MB'tan büyük olduğu için alınmadı.";
    public const string IstekBuyuk = "Tek seferde en çok 200 MB yüklenebilir.";
    public const string AlanDolu = "Listeye en çok 3000 fatura eklenebilir.";
    public const string XmlDegil = "XML dosyası değil";
    public const string Eklendi = "Fatura listeye eklendi";
    public const string Tekrar = "Fatura zaten listede";
    public const string SecenekHatasi = "Kapatma hesabı kullan ve hesap planı oluştur birlikte seçilemez.";
    public const string OkDuzenlenemez = "Aktarılmış fatura değiştirilemez.";
    public const string AktarilacakYok = "Aktarılacak seçili fatura yok.";

    /// <summary>
    /// Loaded at most once per controller instance. AsNoTracking reads the settings row with Id 1.
    /// If that row is missing, CariKoduAyari.Varsayilan is used. Only Satir reads it, and only when
    /// a preview is built.
    /// </summary>
    private CariKoduAyari _cariKodu;
    private CariKoduAyari CariKoduAyari => _cariKodu ??= _db.BuroAyarlari.AsNoTracking().SingleOrDefault(x => x.Id == 1)?.CariKoduAyari() ?? CariKoduAyari.Varsayilan;

    [HttpGet("/aktarim")]
    public IActionResult Index() => View();

    [HttpPost("/aktarim/yukle")]
    [RequestSizeLimit(IstekSiniri)]
    [RequestFormLimits(MultipartBodyLengthLimit = IstekSiniri)]
    public async Task<IActionResult> Yukle(IFormFile dosya)
    {
        // When the header is absent, ContentLength is null and the lifted comparison is false, so
        // the request continues to the per-file checks.
        if (Request.ContentLength > IstekSiniri)
            return Hata(IstekBuyuk);
        if (dosya == null || dosya.Length == 0)
            return Hata(DosyaYok);
        if (dosya.Length > DosyaSiniri)
            return Hata(DosyaBuyuk);
        var (alan, firma, yil) = Alan();
        var kullanici = KullaniciId;
        // Backslashes become slashes first, so a client path such as "C:\x\a.xml" is reduced to
        // "a.xml" even on a host whose separator is '/'.
        var ad = Path.GetFileName(dosya.FileName.Replace('\\', '/')) ?? "";
        // A non-XML name is not rejected here. It goes through the same adding path with an empty
        // byte array, and FaturaEkleyici decides the outcome.
        if (!ad.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            return await EkleVeYanitla(alan, kullanici, firma, yil, ad, []);
        byte[] xml;
        // The whole file is buffered in memory, which the DosyaSiniri check above bounds to 20 MB.
        await using (var bellek = new MemoryStream())
        {
            await dosya.CopyToAsync(bellek);
            xml = bellek.ToArray();
        }
        return await EkleVeYanitla(alan, kullanici, firma, yil, ad, xml);
    }

    /// <summary>
    /// FaturaEkleyici returns either an early response in sorun or a status. The firm identity is
    /// passed as a delegate, so it is fetched only if the adder calls it. SurenIsEngeli is passed
    /// so adding can be blocked during a job. Statuses map as follows: Eklendi gives 1 added and 0
    /// rejected. AlanDolu gives an error. Reddedildi gives 0 and 1 plus a question built from
    /// sonuc.Kabul. Any other status gives 0 and 1 with no question.
    /// </summary>
    private async Task<IActionResult> EkleVeYanitla(CalismaAlani alan, int kullanici, string firma, int yil, string ad, byte[] xml)
    {
        (EklemeSonucu sonuc, IActionResult sorun) = await FaturaEkleyici.EkleAsync(alan, _log, kullanici, firma, yil, () => _hedef.FirmaKimligi(firma), ad, xml, SurenIsEngeli);
        if (sorun != null)
            return sorun;
        return sonuc.Durum switch
        {
            EklemeDurumu.Eklendi => Sonuc(1, 0, null),
            EklemeDurumu.AlanDolu => Hata(AlanDolu),
            EklemeDurumu.Reddedildi => Sonuc(0, 1, RedSorusu.Metin(sonuc.Kabul)),
            _ => Sonuc(0, 1, null),
        };
    }

    /// <summary>
    /// Read-only, so there is no SurenIsEngeli check. The list can be viewed while a job runs, and
    /// the lock keeps the read from overlapping a job's write-back.
    /// </summary>
    [HttpGet("/aktarim/liste")]
    public async Task<IActionResult> Liste(string yon)
    {
        if (!YonOku(yon, out var y))
            return Hata(YonHatasi);
        var (alan, _, _) = Alan();
        await alan.Kilit.WaitAsync();
        try { return ListeYaniti(alan, y); }
        finally { alan.Kilit.Release(); }
    }

    /// <summary>
    /// The caller must hold alan.Kilit. Rows of one direction are sorted by SiraNo. surenIsId is
    /// returned with them.
    /// </summary>
    private JsonResult ListeYaniti(CalismaAlani alan, Yon y)
    {
        var satirlar = alan.Kayitlar.Where(k => k.Yon == y).OrderBy(k => k.SiraNo)
            .Select(k => Satir(k, alan.Secenekler)).ToList();
        return Json(new { satirlar, surenIsId = alan.SurenIsId });
    }

    [HttpPost("/aktarim/eslestir")]
    public async Task<IActionResult> Eslestir([FromBody] YonIstegi istek)
    {
        if (!YonOku(istek?.YonAdi, out var y))
            return Hata(YonHatasi);
        var (alan, firma, yil) = Alan();
        await alan.Kilit.WaitAsync();
        try
        {
            if (SurenIsEngeli(alan) is { } engel)
                return engel;
            // Any failure from the target, except cancellation, becomes a HedefHatasiYaniti
            // response. Cancellation propagates, and the finally block still releases the lock.
            try { await Eslestirici.EslestirAsync(alan, _hedef.Ac(firma, yil), yil, y, alan.Secenekler); }
            catch (Exception ex) when (ex is not OperationCanceledException) { return HedefHatasiYaniti(ex); }
            return ListeYaniti(alan, y);
        }
        finally { alan.Kilit.Release(); }
    }

    [HttpGet("/aktarim/secenekler")]
    public async Task<IActionResult> SecenekleriOku()
    {
        var (alan, _, _) = Alan();
        await alan.Kilit.WaitAsync();
        try { return Json(alan.Secenekler); }
        finally { alan.Kilit.Release(); }
    }

    [HttpPost("/aktarim/secenekler")]
    public async Task<IActionResult> SecenekleriKaydet([FromBody] EkranSecenekleri secenekler)
    {
        // Invalid option combinations are refused before the lock is taken or any record is
        // touched.
        if (secenekler == null || !secenekler.Gecerli)
            return Hata(SecenekHatasi);
        var (alan, firma, yil) = Alan();
        await alan.Kilit.WaitAsync();
        try
        {
            if (SurenIsEngeli(alan) is { } engel)
                return engel;
            // Stored before the target is opened. If a later target call fails, the area keeps the
            // new options even though the response is an error.
            alan.Secenekler = secenekler;
            try
            {
                var hedef = _hedef.Ac(firma, yil);
                // Only directions that have records are re-matched, so an empty area makes no
                // target calls.
                var yonler = alan.Kayitlar.Select(k => k.Yon).Distinct().ToList();
                // With account-plan creation on, a record whose effective customer code equals the
                // direction's closing account is cleared so matching can assign another. Example:
                // closing code "120.99" and ElleCari " 120.99 " trim to equal values, so ElleCari
                // becomes null and Atama.CariKodu "". Records already "OK" are left unchanged.
                if (secenekler.HesapPlaniOlustur)
                    foreach (var yon in yonler)
                    {
                        var kapatilacak = (await hedef.HesapKodlariniOkuAsync(yon)).Kapatilacak;
                        if (string.IsNullOrEmpty(kapatilacak))
                            continue;
                        foreach (var kayit in alan.Kayitlar.Where(k => k.Yon == yon && k.KayitDurumu != "OK"))
                        {
                            var cari = string.IsNullOrWhiteSpace(kayit.ElleCari) ? kayit.Atama?.CariKodu : kayit.ElleCari.Trim();
                            if (cari != kapatilacak)
                                continue;
                            kayit.ElleCari = null;
                            if (kayit.Atama != null)
                                kayit.Atama = kayit.Atama with { CariKodu = "" };
                        }
                    }
                // All directions are re-matched with the new options after the clearing above.
                foreach (var yon in yonler)
                    await Eslestirici.EslestirAsync(alan, hedef, yil, yon, secenekler);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { return HedefHatasiYaniti(ex); }
            return Json(secenekler);
        }
        finally { alan.Kilit.Release(); }
    }

    [HttpPost("/aktarim/aktar")]
    [LisansGerekli]
    public async Task<IActionResult> Aktar([FromBody] YonIstegi istek)
    {
        if (!YonOku(istek?.YonAdi, out var y))
            return Hata(YonHatasi);
        var (alan, firma, yil) = Alan();
        var kullanici = KullaniciId;
        await alan.Kilit.WaitAsync();
        try
        {
            if (SurenIsEngeli(alan) is { } engel)
                return engel;
            // Only selected records of the requested direction that are not yet "OK" are sent, in
            // SiraNo order.
            var secilenler = alan.Kayitlar.Where(k => k.Yon == y && k.Sec && k.KayitDurumu != "OK").OrderBy(k => k.SiraNo).ToList();
            if (secilenler.Count == 0)
                return Hata(AktarilacakYok);
            var secenekler = alan.Secenekler;
            // A snapshot is taken while the lock is held, so later edits don't reach the running
            // job. A record without an assignment is sent with HesapKoduAyari.Bos and an empty
            // customer code.
            var girdi = secilenler.Select(k => new AktarimGirdisi(k.Id, AktarimaGidenFatura(k, secenekler), k.Yon, k.Atama ?? new HesapAtamasi(HesapKoduAyari.Bos, ""), k.Fatura.FaturaNo, k.OrijinalAd)).ToList();
            var kapsamFabrikasi = _kapsamlar;
            // The lock is released when this returns. The job later takes it again on its own for
            // write-back.
            var isId = AlanIsleri.Baslat(_isler, alan, kullanici, "Aktarim", girdi.Count, ilerleme => AktarimIsiAsync(kapsamFabrikasi, alan, kullanici, firma, yil, girdi, secenekler, ilerleme));
            return Json(new { isId });
        }
        finally { alan.Kilit.Release(); }
    }

    /// <summary>
    /// The stored Fatura is left unchanged; 'with' builds new records. When the option is on and
    /// CariAdi is set, the counterparty name is replaced: the seller for an incoming invoice, the
    /// buyer otherwise.
    /// </summary>
    private static Fatura AktarimaGidenFatura(FaturaKaydi k, EkranSecenekleri s)
    {
        if (!s.HesapAdiAciklamaya || string.IsNullOrEmpty(k.CariAdi))
            return k.Fatura;
        return k.Yon == Yon.Alis
            ? k.Fatura with { Satici = k.Fatura.Satici with { Unvan = k.CariAdi } }
            : k.Fatura with { Alici = k.Fatura.Alici with { Unvan = k.CariAdi } };
    }

    /// <summary>
    /// Runs outside the request. The target and logger come from a new scope that lives until the
    /// job ends.
    /// </summary>
    private static async Task<(string Metin, object Sonuc)> AktarimIsiAsync(
        IServiceScopeFactory kapsamlar, CalismaAlani alan, int kullanici, string firma, int yil,
        IReadOnlyList<AktarimGirdisi> girdi, EkranSecenekleri secenekler, IProgress<int> ilerleme)
    {
        using var kapsam = kapsamlar.CreateScope();
        var hedef = kapsam.ServiceProvider.GetRequiredService<IHedefOrtami>();
        var logcu = kapsam.ServiceProvider.GetRequiredService<IslemLogcusu>();
        // The transfer runs without holding alan.Kilit, so the list stays readable during it.
        var sonuclar = await new AktarimServisi(hedef.Ac(firma, yil), yil)
            .AnaAktarAsync(girdi.Select(g => (g.Fatura, g.Yon, g.Atama)).ToList(), secenekler.CekirdekSecenekleri(), ilerleme);
        var logSatirlari = new List<IsLogSatiri>();
        await alan.Kilit.WaitAsync();
        try
        {
            var girdiById = girdi.ToDictionary(g => g.Id);
            foreach (var r in sonuclar)
            {
                // A result whose record is no longer in the area skips the status update but is
                // still logged from the snapshot.
                var kayit = alan.Kayitlar.FirstOrDefault(k => k.Id == r.FaturaKimligi);
                if (kayit != null)
                {
                    // An empty status is stored as null. An "OK" record is also unselected so it
                    // cannot be sent again. Kontrol is overwritten only by a non-empty value.
                    kayit.KayitDurumu = string.IsNullOrEmpty(r.KayitDurumu) ? null : r.KayitDurumu;
                    if (r.KayitDurumu == "OK")
                        kayit.Sec = false;
                    if (!string.IsNullOrEmpty(r.Kontrol))
                        kayit.Kontrol = r.Kontrol;
                }
                // The log text is r.Log if present, otherwise KayitDurumu, otherwise Kontrol,
                // otherwise "".
                if (girdiById.TryGetValue(r.FaturaKimligi, out var g))
                    logSatirlari.Add(new IsLogSatiri(g.FaturaNo, string.IsNullOrEmpty(r.Log) ? (string.IsNullOrEmpty(r.KayitDurumu) ? r.Kontrol ?? "" : r.KayitDurumu) : r.Log, g.Yon, g.OrijinalAd));
            }
        }
        finally { alan.Kilit.Release(); }
        // The log is written after the lock is released.
        await AlanIsleri.LogYazAsync(kapsam.ServiceProvider, logcu, kullanici, firma, yil, logSatirlari);
        // Example: 5 results with 3 "OK" give aktarilan 3 and aktarilmayan 2.
        var basarili = sonuclar.Count(r => r.KayitDurumu == "OK");
        return (AktarimOzeti.Metin(basarili, sonuclar.Count - basarili), new { aktarilan = basarili, aktarilmayan = sonuclar.Count - basarili });
    }

    [HttpPut("/aktarim/satir/{id}")]
    public async Task<IActionResult> SatirGuncelle(string id, [FromBody] SatirGuncelleme g)
    {
        var (alan, _, yil) = Alan();
        await alan.Kilit.WaitAsync();
        try
        {
            // Checks run in this order: running job, unknown id (404), already transferred
            // (conflict), then a missing body.
            if (SurenIsEngeli(alan) is { } engel)
                return engel;
            var k = alan.Kayitlar.FirstOrDefault(x => x.Id == id);
            if (k == null)
                return NotFound(new { hata = "Fatura listede yok." });
            if (k.KayitDurumu == "OK")
                return Cakisma(OkDuzenlenemez);
            if (g == null)
                return Hata("Değişiklik gönderilmedi.");
            // A null CariKodu leaves the customer code untouched. A blank one removes the manual
            // code and empties the assigned code. A non-blank one becomes the trimmed manual code
            // and clears AcilacakCari and CariAdi.
            if (g.CariKodu != null)
            {
                k.ElleCari = string.IsNullOrWhiteSpace(g.CariKodu) ? null : g.CariKodu.Trim();
                if (k.ElleCari != null)
                {
                    k.AcilacakCari = false;
                    k.CariAdi = null;
                }
                else if (k.Atama != null)
                    k.Atama = k.Atama with { CariKodu = "" };
            }
            // Each account field uses GuncelDeger. A null field keeps the old code. An empty
            // string clears it. Other values are trimmed.
            var atama = k.Atama ?? new HesapAtamasi(HesapKoduAyari.Bos, "");
            var kod = atama.Kodlar;
            k.Atama = atama with { Kodlar = kod with
            {
                Matrah20 = GuncelDeger(g.Matrah20, kod.Matrah20),
                Kdv20 = GuncelDeger(g.Kdv20, kod.Kdv20),
                Matrah10 = GuncelDeger(g.Matrah10, kod.Matrah10),
                Kdv10 = GuncelDeger(g.Kdv10, kod.Kdv10),
                Matrah1 = GuncelDeger(g.Matrah1, kod.Matrah1),
                Kdv1 = GuncelDeger(g.Kdv1, kod.Kdv1),
                KdvsizMatrah = GuncelDeger(g.KdvsizMatrah, kod.KdvsizMatrah),
                Oiv = GuncelDeger(g.Oiv, kod.Oiv),
                Tevkifat = GuncelDeger(g.Tevkifat, kod.Tevkifat),
                Yuvarlama = GuncelDeger(g.Yuvarlama, kod.Yuvarlama),
            } };
            // Kontrol is recomputed after the edits, using the current options and year.
            Eslestirici.KontrolYenile(k, yil, alan.Secenekler);
            // Selection changes only when the request includes Sec.
            if (g.Sec is { } sec)
                k.Sec = sec;
            return Json(Satir(k, alan.Secenekler));
        }
        finally { alan.Kilit.Release(); }
    }

    [HttpPost("/aktarim/sec")]
    public async Task<IActionResult> Sec([FromBody] SecIstegi istek)
    {
        if (!YonOku(istek?.YonAdi, out var y))
            return Hata(YonHatasi);
        var (alan, _, _) = Alan();
        // A null id list targets every record of the direction. Otherwise ids are matched exactly
        // and case-sensitively.
        var idler = istek.Idler == null ? null : new HashSet<string>(istek.Idler, StringComparer.Ordinal);
        await alan.Kilit.WaitAsync();
        try
        {
            if (SurenIsEngeli(alan) is { } engel)
                return engel;
            foreach (var k in alan.Kayitlar.Where(k => k.Yon == y && (idler == null || idler.Contains(k.Id))))
                k.Sec = istek.Tumu && k.KayitDurumu != "OK" && (idler != null || k.Kontrol == "");
            return ListeYaniti(alan, y);
        }
        finally { alan.Kilit.Release(); }
    }

    [HttpPost("/aktarim/sil")]
    public async Task<IActionResult> Sil([FromBody] SilIstegi istek)
    {
        // A missing list gives an empty set, so nothing is deleted and silinen is whatever Sil
        // returns for no match.
        var idler = new HashSet<string>(istek?.Idler ?? [], StringComparer.Ordinal);
        return await Degistir(a => a.Sil(k => idler.Contains(k.Id)));
    }

    [HttpPost("/aktarim/aktarilanlari-sil")]
    public Task<IActionResult> AktarilanlariSil() =>
        Degistir(a => a.Sil(k => k.KayitDurumu == "OK"));

    [HttpPost("/aktarim/temizle")]
    public Task<IActionResult> Temizle() => Degistir(a => a.Bosalt());

    /// <summary>
    /// Shared wrapper for the removal actions. It takes the lock, applies the running-job check,
    /// and returns the count produced by islem.
    /// </summary>
    private async Task<IActionResult> Degistir(Func<CalismaAlani, int> islem)
    {
        var (alan, _, _) = Alan();
        await alan.Kilit.WaitAsync();
        try
        {
            if (SurenIsEngeli(alan) is { } engel)
                return engel;
            return Json(new { silinen = islem(alan) });
        }
        finally { alan.Kilit.Release(); }
    }

    private JsonResult Sonuc(int eklenen, int reddedilen, string soru) =>
        Json(new { eklenen, reddedilen, soru });

    /// <summary>
    /// The caller must hold the lock. Builds one JSON row from the invoice, its assignment and the
    /// options.
    /// </summary>
    private object Satir(FaturaKaydi k, EkranSecenekleri secenekler)
    {
        var f = k.Fatura;
        var atamaKod = k.Atama?.Kodlar;
        var hesapKimligi = FaturaKaydi.KarsiKimlik(f, k.Yon);
        // The customer name replaces only the counterparty: the seller on incoming invoices, the
        // buyer on outgoing ones. This matches AktarimaGidenFatura.
        var hesapAdi = secenekler.HesapAdiAciklamaya && !string.IsNullOrEmpty(k.CariAdi) ? k.CariAdi : null;
        return new
        {
            id = k.Id,
            sec = k.Sec,
            kayitDurumu = k.KayitDurumu,
            faturaTarihi = f.Tarih.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            faturaNo = f.FaturaNo,
            tur = f.Tur,
            yon = k.Yon.ToString(),
            aliciUnvan = k.Yon == Yon.Alis ? f.Alici.Unvan : hesapAdi ?? f.Alici.Unvan,
            aliciKimlik = f.Alici.KimlikNo,
            saticiUnvan = k.Yon == Yon.Satis ? f.Satici.Unvan : hesapAdi ?? f.Satici.Unvan,
            saticiKimlik = f.Satici.KimlikNo,
            paraBirimi = f.ParaBirimi,
            toplamTutar = f.ToplamTutar,
            toplamOdenecek = f.ToplamOdenecek,
            toplamVergi = f.ToplamVergi,
            kdv20Tutar = f.Kdv20Tutar,
            kdv20Matrah = f.Kdv20Matrah,
            kdv10Tutar = f.Kdv10Tutar,
            kdv10Matrah = f.Kdv10Matrah,
            kdv1Tutar = f.Kdv1Tutar,
            kdv1Matrah = f.Kdv1Matrah,
            oivTutar = f.OivTutar,
            oivMatrah = f.OivMatrah,
            tevkifatTutar = f.TevkifatTutar,
            yuvarlama = f.Yuvarlama,
            iskonto = f.Iskonto,
            kdvsizMatrah = f.KdvsizMatrah,
            kodMatrah20 = atamaKod?.Matrah20,
            kodKdv20 = atamaKod?.Kdv20,
            kodMatrah10 = atamaKod?.Matrah10,
            kodKdv10 = atamaKod?.Kdv10,
            kodMatrah1 = atamaKod?.Matrah1,
            kodKdv1 = atamaKod?.Kdv1,
            kodKdvsizMatrah = atamaKod?.KdvsizMatrah,
            kodOiv = atamaKod?.Oiv,
            kodTevkifat = atamaKod?.Tevkifat,
            kodYuvarlama = atamaKod?.Yuvarlama,
            kodKapatilacak = atamaKod?.Kapatilacak,
            cariKodu = k.ElleCari ?? k.Atama?.CariKodu,
            acilacakCari = k.AcilacakCari,
            cariOnizleme = k.AcilacakCari && !string.IsNullOrWhiteSpace(hesapKimligi)
                ? CariKodu.Onizleme(k.Yon, hesapKimligi, CariKoduAyari) : null,
            cariAdi = k.CariAdi,
            kontrol = k.Kontrol,
            uyari = k.Uyari,
        };
    }

    /// <summary>
    /// Example: ("  600 ", "601") gives "600"; (null, "601") gives "601"; ("", "601") gives "".
    /// </summary>
    internal static string GuncelDeger(string yeni, string eski) => yeni == null ? eski : yeni.Trim();

    /// <summary>
    /// A per-invoice snapshot handed to the job. Id links each result back to its record, and
    /// FaturaNo and OrijinalAd go to the log lines.
    /// </summary>
    private sealed record AktarimGirdisi(string Id, Fatura Fatura, Yon Yon, HesapAtamasi Atama, string FaturaNo, string OrijinalAd);
}
