/*
 * Serves the stock voucher screen through JSON endpoints that work on the workspace returned by
 * Alan(), together with its firma and yil. Hazirla builds stock lines from the selected, not yet
 * transferred invoices of one direction. Eslestir reassigns codes on those lines, and
 * SatirGuncelle edits single lines. Kaydet and KaydetTek start a background transfer job. Every
 * endpoint that reads or changes the workspace lines holds alan.Kilit, and the changing ones first
 * return any result of SurenIsEngeli. Code assignment always runs KodlariAtaAsync and then
 * HafizayiUygulaAsync; the transfer job works on copies outside the lock, then retakes it to write
 * results back, save learned mappings and write the log.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using XmlAktar.Cekirdek.Aktarim;
using XmlAktar.Cekirdek.Faturalar;
using XmlAktar.Cekirdek.Hedef;
using XmlAktar.Cekirdek.Stok;
using XmlAktar.Yerel.Calisma;
using XmlAktar.Yerel.Hedef;
using XmlAktar.Yerel.Isler;
using XmlAktar.Yerel.Kimlik;
using XmlAktar.Yerel.Lisans;
using XmlAktar.Yerel.Log;
using XmlAktar.Zirve.StokEslesme;

namespace XmlAktar.Yerel.Controllers;

/// <summary>
/// Stok fişi aktarımı: <c>/stok</c> ekranı, seçili faturalardan stok satırlarının hazırlanması,
/// hesap/stok eşleştirmesi, satır düzenleme ve arka planda (loglu) aktarım işi.
/// </summary>
[FirmaGerekli]
public sealed class StokController : AlanKontrolcusu
{
    /// <summary>
    /// Messages returned in error bodies by the actions below.
    /// </summary>
    public const string SeciliFaturaYok = "Stok detayı için seçili ve aktarılmamış fatura yok.";
    public const string StokListesiYok = "Önce Stok Detay ile satırları hazırlayın.";
    public const string SatirYok = "Satır listede yok.";
    public const string FaturaYok = "Fatura stok listesinde yok.";
    public const string OkDuzenlenemez = "Aktarılmış fatura değiştirilemez.";

    private readonly IHedefOrtami _hedef;
    private readonly ArkaPlanIsleri _isler;
    /// <summary>
    /// Used only by the background job, to open a DI scope of its own.
    /// </summary>
    private readonly IServiceScopeFactory _kapsamlar;
    private readonly ILogger<StokController> _gunluk;

    public StokController(CalismaAlanlari alanlar, IHedefOrtami hedef, ArkaPlanIsleri isler,
        IServiceScopeFactory kapsamlar, ILogger<StokController> gunluk) : base(alanlar)
    {
        _hedef = hedef;
        _isler = isler;
        _kapsamlar = kapsamlar;
        _gunluk = gunluk;
    }

    [HttpGet("/stok")]
    public IActionResult Index() => View();

    // ---------- Hazırla ----------

    [HttpPost("/stok/hazirla")]
    public async Task<IActionResult> Hazirla([FromBody] YonIstegi istek)
    {
        // A missing body or an unreadable direction name ends the request before the lock is
        // taken.
        if (!YonOku(istek?.YonAdi, out var y))
        {
            return Hata(YonHatasi);
        }

        var (alan, firma, yil) = Alan();
        // The lock is held from the checks until the new list is stored, so Liste and
        // SatirGuncelle in this controller cannot see a half-assigned list.
        await alan.Kilit.WaitAsync();
        try
        {
            // Any non-null result from SurenIsEngeli is returned as is, before anything in the
            // workspace changes.
            if (SurenIsEngeli(alan) is { } engel)
            {
                return engel;
            }

            // Hazırlık seçili fatura kümesinden yapılır (aktarılmamış + seçili + bu yön).
            var kayitlar = alan.Kayitlar
                .Where(k => k.Yon == y && k.Sec && k.KayitDurumu != "OK")
                .OrderBy(k => k.SiraNo).ToList();
            if (kayitlar.Count == 0)
            {
                return Hata(SeciliFaturaYok);
            }

            // Lines are generated invoice by invoice in SiraNo order, so the flat list keeps
            // invoice order; each record passes its own Yon, which equals y after the filter.
            var satirlar = kayitlar.SelectMany(k => StokSatirUretici.Uret(k.Fatura, k.Yon)).ToList();
            var oturum = _hedef.Ac(firma, yil);
            try
            {
                // If assignment fails, the error response is returned while alan.StokSatirlari and
                // StokYonu keep their previous values, because they are only replaced at the end.
                await KodlariAtaAsync(alan, oturum, y, satirlar);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return HedefHatasiYaniti(ex);
            }

            // Runs after KodlariAtaAsync, on the lines it just filled; it absorbs every failure
            // except cancellation, so it cannot stop the list from being stored.
            await HafizayiUygulaAsync(oturum, y, satirlar, firma);
            // The list and its direction are stored together; Eslestir and KaydetBaslatAsync check
            // both before using the list.
            alan.StokSatirlari = satirlar;
            alan.StokYonu = y;
            return Json(new
            {
                satirSayisi = satirlar.Count,
                faturaSayisi = kayitlar.Count,
            });
        }
        finally
        {
            alan.Kilit.Release();
        }
    }

    /// <summary>
    /// Firmanın stok eşleştirmelerini okuyup satırlara uygular. Okuma başarısız olursa
    /// uyarı loglanır ve hazırlık eşleştirmesiz sürer.
    /// </summary>
    private async Task HafizayiUygulaAsync(IHedefOturum oturum, Yon y,
        IList<StokSatiri> satirlar, string firma)
    {
        try
        {
            // When the firm has no stored mappings for this direction, the account and stock card
            // reads are skipped entirely.
            var kayitlar = await oturum.StokEslesmeleriAsync(y);
            if (kayitlar.Count == 0)
            {
                return;
            }

            // Account and card codes are collected into ordinal sets, so matching against them is
            // case-sensitive and culture-independent.
            var detay = (await oturum.DetayHesaplarAsync()).Select(h => h.Kod)
                .ToHashSet(StringComparer.Ordinal);
            var kartlar = (await oturum.StokKartlariAsync()).Select(k => k.Kod).ToHashSet(StringComparer.Ordinal);
            StokHesapHafizasi.Uygula(satirlar, kayitlar, detay, kartlar);
            // Stoğu yeniden bulunacak satırlarda stok, hesabın kendi stok kaydından okunur.
            foreach (var s in satirlar.Where(StokHesapHafizasi.StokYenidenBulunacak))
            {
                var (kod, ad) = await oturum.HesabinStokuAsync(s.HesapKodu!);
                // An empty code from the account's stock record clears both StokKodu and StokAdi,
                // so the line is left with neither a code nor a name.
                s.StokKodu = string.IsNullOrEmpty(kod) ? null : kod;
                s.StokAdi = string.IsNullOrEmpty(kod) ? null : ad;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is rethrown; any other failure only logs a warning, and the lines keep
            // whatever was applied before it.
            _gunluk.LogWarning(ex, "Stok hesap eşleştirmeleri okunamadı ({Firma}); hazırlama eşleştirmesiz sürdü.", firma);
        }
    }

    /// <summary>Hazırlık ve eşleştirme için paylaşılan hesap/stok ataması.</summary>
    private static async Task KodlariAtaAsync(CalismaAlani alan, IHedefOturum oturum, Yon y, IList<StokSatiri> satirlar)
    {
        // Account codes for both directions are read regardless of y, and both lists are passed to
        // StokHesapAtayici.AtaAsync.
        var gelen = await oturum.HesapKodlariniOkuAsync(Yon.Alis);
        var giden = await oturum.HesapKodlariniOkuAsync(Yon.Satis);
        var secenekler = alan.Secenekler;
        // The current-account lookup is passed as a delegate bound to this session and direction,
        // so AtaAsync can call it once per kimlik value it needs.
        await StokHesapAtayici.AtaAsync(
            satirlar, y, gelen, giden,
            kimlik => oturum.CariBulAsync(y, kimlik),
            secenekler.KapatmaHesabiKullan,
            secenekler.HesapPlaniOlustur);
    }

    // ---------- Liste / hesaplar / düzenleme ----------

    [HttpGet("/stok/liste")]
    public async Task<IActionResult> Liste()
    {
        var (alan, _, _) = Alan();
        await alan.Kilit.WaitAsync();
        try
        {
            return ListeYaniti(alan);
        }
        finally
        {
            alan.Kilit.Release();
        }
    }

    private JsonResult ListeYaniti(CalismaAlani alan)
    {
        // Yalnız kayıtta olan faturaların satırları, faturanın liste sırası ve satır
        // numarasıyla sıralanır.
        var kayitlar = alan.Kayitlar.ToDictionary(k => k.Id);
        // Lines whose invoice is no longer in alan.Kayitlar are only hidden from the response and
        // stay in alan.StokSatirlari. A list never prepared yields an empty array. For example, if
        // invoice B has SiraNo 1 and invoice A has SiraNo 2, all of B's lines come first.
        var satirlar = (alan.StokSatirlari ?? [])
            .Where(s => kayitlar.ContainsKey(s.FaturaKimligi))
            .OrderBy(s => kayitlar[s.FaturaKimligi].SiraNo).ThenBy(s => s.SiraNo)
            .Select(Satir).ToList();
        // yon stays null until Hazirla has stored a direction; surenIsId is returned unchanged
        // from the workspace.
        return Json(new { satirlar, yon = alan.StokYonu?.ToString(), surenIsId = alan.SurenIsId });
    }

    [HttpGet("/stok/hesaplar")]
    public async Task<IActionResult> Hesaplar()
    {
        var (_, firma, yil) = Alan();
        try
        {
            // Reads the target without the workspace lock, since nothing in the workspace is read
            // or changed; failures other than cancellation go through HedefHatasiYaniti.
            var hesaplar = await _hedef.Ac(firma, yil).DetayHesaplarAsync();
            return Json(hesaplar.Select(h => new { kod = h.Kod, ad = h.Ad }));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return HedefHatasiYaniti(ex);
        }
    }

    [HttpGet("/stok/stoklar")]
    public async Task<IActionResult> Stoklar()
    {
        var (_, firma, yil) = Alan();
        try
        {
            // Same pattern as Hesaplar, applied to stock cards.
            var stoklar = await _hedef.Ac(firma, yil).StokKartlariAsync();
            return Json(stoklar.Select(s => new { kod = s.Kod, ad = s.Ad }));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return HedefHatasiYaniti(ex);
        }
    }

    [HttpPut("/stok/satir/{satirId}")]
    public async Task<IActionResult> SatirGuncelle(string satirId, [FromBody] StokSatirGuncelleme g)
    {
        var (alan, firma, yil) = Alan();
        await alan.Kilit.WaitAsync();
        try
        {
            if (SurenIsEngeli(alan) is { } engel)
            {
                return engel;
            }

            // satirId has the form produced by Satir: the invoice id and the row number joined by
            // a colon.
            var satir = SatirBul(alan, satirId);
            if (satir is null)
            {
                return NotFound(new { hata = SatirYok });
            }
            // Transferred lines are refused with a conflict response even before the body is
            // checked for null.
            if (satir.Sonuc == "OK")
            {
                return Cakisma(OkDuzenlenemez);
            }
            if (g is null)
            {
                return Hata("Değişiklik gönderilmedi.");
            }

            try
            {
                // Fields of g follow patch rules: null leaves a field unchanged, and a value that
                // trims to empty clears it.
                var oturum = _hedef.Ac(firma, yil);
                // Elle hesap/stok girildiğinde satır artık öğrenilmiş sayılmaz; öğrenilen
                // stok koduna ait uyarı da kalkar.
                if (g.HesapKodu is not null || g.StokKodu is not null)
                {
                    satir.HesapOgrenildi = false;
                    if (satir.Uyari?.StartsWith(StokHesapHafizasi.StokKartiYokUyarisi,
                            StringComparison.Ordinal) == true)
                    {
                        satir.Uyari = null;
                    }
                }
                if (g.HesapKodu is not null)
                {
                    var hesap = g.HesapKodu.Trim();
                    // Compares the trimmed new code with the old one, with a missing old code
                    // treated as empty. Old null with new "" counts as unchanged, and so does old
                    // "153" with new " 153 ". In both cases no stock lookup happens.
                    var degisti = hesap != (satir.HesapKodu ?? "");
                    satir.HesapKodu = hesap == "" ? null : hesap;
                    // Hesap değişince, elle stok kodu gönderilmediyse stok hesabın kendi
                    // stok kaydından alınır.
                    if (degisti && g.StokKodu is null)
                    {
                        // Clearing the account also clears the stock code and name, without a
                        // target call.
                        var (kod, ad) = satir.HesapKodu is null
                            ? (null!, null!)
                            : await oturum.HesabinStokuAsync(satir.HesapKodu);
                        satir.StokKodu = string.IsNullOrEmpty(kod) ? null : kod;
                        satir.StokAdi = string.IsNullOrEmpty(kod) ? null : ad;
                    }
                }
                // An explicit stock code is applied after the account step. The account-based
                // lookup above runs only when g.StokKodu is null, so the two never both set
                // StokKodu.
                if (g.StokKodu is not null)
                {
                    var stok = g.StokKodu.Trim();
                    satir.StokKodu = stok == "" ? null : stok;
                    if (g.StokAdi is not null)
                    {
                        // Ad yalnız kod da girildiğinde kalır.
                        satir.StokAdi = satir.StokKodu is null ? null : g.StokAdi.Trim();
                    }
                    else if (satir.StokKodu is null)
                    {
                        // Without a new name, a cleared code clears the name. A non-empty code
                        // takes the name of the first stock card with exactly that code, or null
                        // when no card matches.
                        satir.StokAdi = null;
                    }
                    else
                    {
                        // Stok adı stok kartından gelir; kartta yoksa boş kalır.
                        satir.StokAdi = (await oturum.StokKartlariAsync()).Where(k => k.Kod == satir.StokKodu)
                            .Select(k => k.Ad).FirstOrDefault();
                    }
                }
                else if (g.StokAdi is not null)
                {
                    // A name sent without a code is stored on its own, whatever StokKodu currently
                    // holds.
                    satir.StokAdi = g.StokAdi.Trim() == "" ? null : g.StokAdi.Trim();
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A target failure returns here and keeps any field changes made earlier in the
                // block; Miktar is then not applied and Yay does not run.
                return HedefHatasiYaniti(ex);
            }
            // Miktar needs no target call and does not touch HesapOgrenildi.
            if (g.Miktar is { } m)
            {
                satir.Miktar = m;
            }

            // Elle girilen hesap, aynı mal/hizmetli hesapsız diğer satırlara da uygulanır.
            if (g.HesapKodu is not null && satir.HesapKodu is not null)
            {
                // Runs only when the request named an account that did not trim to empty; the list
                // is non-null because satir was found in it.
                Yay(alan.StokSatirlari!, satir);
            }

            return Json(Satir(satir));
        }
        finally
        {
            alan.Kilit.Release();
        }
    }

    /// <summary>
    /// Aktarılmamış stok satırlarına hesap/stok atamasını ve firmanın öğrenilen
    /// eşleştirmelerini yeniden uygular; güncel listeyi döner.
    /// </summary>
    [HttpPost("/stok/eslestir")]
    public async Task<IActionResult> Eslestir()
    {
        var (alan, firma, yil) = Alan();
        await alan.Kilit.WaitAsync();
        try
        {
            if (SurenIsEngeli(alan) is { } engel)
            {
                return engel;
            }
            // Needs a prepared list; the stored direction, not a request value, drives the
            // reassignment.
            if (alan.StokSatirlari is null || alan.StokYonu is not { } y)
            {
                return Hata(StokListesiYok);
            }

            // Transferred lines are excluded, so their codes stay as they were when transferred.
            var satirlar = alan.StokSatirlari.Where(s => s.Sonuc != "OK").ToList();
            var oturum = _hedef.Ac(firma, yil);
            try
            {
                await KodlariAtaAsync(alan, oturum, y, satirlar);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return HedefHatasiYaniti(ex);
            }
            await HafizayiUygulaAsync(oturum, y, satirlar, firma);
            // The response is the full list, including the OK lines that were not reassigned.
            return ListeYaniti(alan);
        }
        finally
        {
            alan.Kilit.Release();
        }
    }

    // ---------- Aktarım ----------

    [HttpPost("/stok/kaydet")]
    [LisansGerekli]
    public Task<IActionResult> Kaydet() => KaydetBaslatAsync(null);

    /// <summary>
    /// Yalnız tek bir faturanın stok satırlarını aktarır; tüm liste aktarımıyla aynı iş kullanılır.
    /// </summary>
    [HttpPost("/stok/kaydet-tek")]
    [LisansGerekli]
    public Task<IActionResult> KaydetTek([FromBody] TekFaturaIstegi istek) =>
        KaydetBaslatAsync(istek?.FaturaKimligi ?? "");

    /// <summary>
    /// tekKimlik null means the whole list. KaydetTek passes the invoice id, or "" when the body is
    /// missing; "" matches no line and ends in the not-found response.
    /// </summary>
    private async Task<IActionResult> KaydetBaslatAsync(string? tekKimlik)
    {
        var (alan, firma, yil) = Alan();
        // User id and name are read here, while the request is still active, and are handed to the
        // job as plain values.
        var kullanici = KullaniciId;
        var kullaniciAdi = User.Identity?.Name;
        await alan.Kilit.WaitAsync();
        try
        {
            if (SurenIsEngeli(alan) is { } engel)
            {
                return engel;
            }
            // Both an empty list and a missing direction return StokListesiYok.
            if ((alan.StokSatirlari is not { Count: > 0 }) || alan.StokYonu is not { } yon)
            {
                return Hata(StokListesiYok);
            }

            // Tek-fatura aktarımında yalnız o faturanın satırları yürür; hiç satır yoksa 404.
            var kayitlar = alan.Kayitlar.ToDictionary(k => k.Id);
            var asillar = alan.StokSatirlari
                .Where(s => kayitlar.ContainsKey(s.FaturaKimligi)
                           && (tekKimlik == null || s.FaturaKimligi == tekKimlik)).ToList();
            // For a single invoice, 404 means none of its lines are listed. If its lines are
            // listed but the invoice is already transferred, the conflict response below follows
            // instead.
            if (tekKimlik is not null && asillar.Count == 0)
            {
                return NotFound(new { hata = FaturaYok });
            }
            // Aktarılmış faturaların satırları aktarıma alınmaz.
            var adaylar = asillar.Where(s => kayitlar[s.FaturaKimligi].KayitDurumu != "OK").ToList();
            if (adaylar.Count == 0)
            {
                return tekKimlik is null ? Hata(SeciliFaturaYok) : Cakisma(OkDuzenlenemez);
            }
            // Önceki "RED-" sonuçları yeni aktarım öncesi temizlenir.
            foreach (var s in adaylar.Where(s => s.Sonuc?.StartsWith("RED-", StringComparison.Ordinal) == true))
            {
                // The result is cleared on the originals before copying, so the copies also start
                // without the old rejection.
                s.Sonuc = null;
            }
            // The job works on these copies outside the lock. kopyalar[i] is the copy of
            // adaylar[i], and StokIsiAsync relies on this index pairing to write results back.
            var kopyalar = adaylar.Select(Kopyala).ToList();
            // One entry per distinct invoice among the candidates, keyed by invoice id.
            var faturalar = kopyalar.Select(s => s.FaturaKimligi).Distinct()
                .ToDictionary(id => id, id => (kayitlar[id].Fatura, kayitlar[id].Yon));
            // Log, iç Id yerine fatura no ile yazılır.
            var girdiler = faturalar.Keys.ToDictionary(
                id => id, id => new StokGirdisi(id, kayitlar[id].Fatura.FaturaNo, kayitlar[id].Yon, kayitlar[id].OrijinalAd));
            var temelSecenekler = alan.Secenekler.CekirdekSecenekleri();
            // Tek fatura aktarımında TekFis kapalıdır.
            var secenekler = tekKimlik != null
                ? temelSecenekler with { TekFis = false }
                : temelSecenekler;
            // Isi uses only locals and a static method, so the job does not capture the controller
            // instance.
            var kapsamFabrikasi = _kapsamlar;

            Task<(string Log, object Yanit)> Isi(IProgress<int> ilerleme) => StokIsiAsync(
                kapsamFabrikasi, alan, kullanici, kullaniciAdi, firma, yil, yon,
                adaylar, kopyalar, faturalar, girdiler, secenekler, ilerleme);

            // The lock is released in finally right after the start; the job takes it again only
            // to write results back.
            var isId = AlanIsleri.Baslat(_isler, alan, kullanici, "StokAktarim", faturalar.Count, Isi);
            return Json(new { isId });
        }
        finally
        {
            alan.Kilit.Release();
        }
    }

    /// <summary>
    /// Aktarım arka plan işi: kopyaları aktarır, sonuçları asıl satırlara ve fatura kayıtlarına
    /// işler, öğrenilen stok eşleştirmelerini firmaya kaydeder ve işlem logunu yazar.
    /// </summary>
    private static async Task<(string Log, object Yanit)> StokIsiAsync(
        IServiceScopeFactory kapsamlar, CalismaAlani alan, int kullanici, string? kullaniciAdi, string firma,
        int yil, Yon yon, IReadOnlyList<StokSatiri> asillar, IReadOnlyList<StokSatiri> kopyalar,
        IReadOnlyDictionary<string, (Fatura Fatura, Yon Yon)> faturalar, IReadOnlyDictionary<string, StokGirdisi> girdiler,
        AktarimSecenekleri secenekler, IProgress<int> ilerleme)
    {
        // The job opens its own DI scope and target session instead of using the request's
        // services.
        using var kapsam = kapsamlar.CreateScope();
        var hedef = kapsam.ServiceProvider.GetRequiredService<IHedefOrtami>();
        var logcu = kapsam.ServiceProvider.GetRequiredService<IslemLogcusu>();
        var oturum = hedef.Ac(firma, yil);
        var servis = new AktarimServisi(oturum, yil);

        // The transfer runs without the workspace lock and receives only the copies.
        var sonuclar = await servis.StokAktarAsync(kopyalar, faturalar, secenekler, ilerleme);

        // Sonuçlar kopyalardan asıl satırlara aktarılır.
        var satirlar = new List<IsLogSatiri>(sonuclar.Count);
        // Results are written into the shared workspace under the lock, so they do not interleave
        // with edits or list reads in this controller.
        await alan.Kilit.WaitAsync();
        IReadOnlyList<StokEslesmeKaydi> ogrenilenler;
        try
        {
            for (var i = 0; i < asillar.Count; i++)
            {
                // Only Sonuc, HesapKodu and AcilacakCari are copied back; any other change the
                // transfer makes to a copy is dropped.
                asillar[i].Sonuc = kopyalar[i].Sonuc;
                asillar[i].HesapKodu = kopyalar[i].HesapKodu;
                asillar[i].AcilacakCari = kopyalar[i].AcilacakCari;
            }
            foreach (var r in sonuclar)
            {
                // A result whose invoice is no longer in alan.Kayitlar, or whose KayitDurumu is
                // empty, leaves the records untouched.
                var kayit = alan.Kayitlar.FirstOrDefault(k => k.Id == r.FaturaKimligi);
                if (kayit is not null && !string.IsNullOrEmpty(r.KayitDurumu))
                {
                    kayit.KayitDurumu = r.KayitDurumu;
                    // Başarıyla aktarılan faturanın seçimi kaldırılır.
                    if (r.KayitDurumu == "OK")
                    {
                        kayit.Sec = false;
                    }
                }
                // The log text is r.Log when present, else KayitDurumu. A result with neither, or
                // whose invoice has no girdiler entry, adds no log line.
                var gunluk = !string.IsNullOrEmpty(r.Log) ? r.Log : r.KayitDurumu;
                if (!string.IsNullOrEmpty(gunluk) && girdiler.TryGetValue(r.FaturaKimligi, out var g))
                {
                    satirlar.Add(new IsLogSatiri(g.FaturaNo, gunluk, g.Yon, g.OrijinalAd));
                }
            }
            // Learned mappings are computed from the originals inside the lock, right after their
            // results were written.
            ogrenilenler = StokHesapHafizasi.Ogrenilecekler(asillar, yon);
        }
        finally
        {
            alan.Kilit.Release();
        }

        // Öğrenilen stok eşleştirmeleri firmaya kaydedilir; hata fişleri etkilemez.
        if (ogrenilenler.Count > 0)
        {
            try
            {
                // Saved outside the lock; a failure only logs a warning and does not change the
                // returned summary.
                await oturum.StokEslesmeleriKaydetAsync(ogrenilenler, kullaniciAdi);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                kapsam.ServiceProvider.GetRequiredService<ILogger<StokController>>()
                    .LogWarning(ex, "Stok hesap eşleştirmeleri kaydedilemedi ({Firma}); fişler etkilenmedi.", firma);
            }
        }

        await AlanIsleri.LogYazAsync(kapsam.ServiceProvider, logcu, kullanici, firma, yil, satirlar);
        // Counts are per returned result, not per line. For example, 5 results with 3 whose
        // KayitDurumu is "OK" give aktarilan 3 and aktarilmayan 2.
        var basarili = sonuclar.Count(r => r.KayitDurumu == "OK");
        return (AktarimOzeti.Metin(basarili, sonuclar.Count - basarili),
            new { aktarilan = basarili, aktarilmayan = sonuclar.Count - basarili });
    }

    /// <summary>
    /// Kaynak satırın hesabını ve stoğunu, başka faturalardaki aynı mal/hizmetli, hesabı boş
    /// ve aktarılmamış satırlara uygular (0015 vergi kodlu satırlar hariç).
    /// </summary>
    private static void Yay(IReadOnlyList<StokSatiri> satirlar, StokSatiri kaynak)
    {
        // tr-TR casing makes the upper-case comparison follow Turkish dotted and dotless i rules.
        var kultur = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        foreach (var s in satirlar)
        {
            // Lines that already have an account are skipped, so a repeated run never overwrites a
            // code already set on a line.
            if (ReferenceEquals(s, kaynak) || s.Sonuc == "OK" || !string.IsNullOrEmpty(s.HesapKodu)
                || s.VergiKodu == Cekirdek.Oranlar.KDV || s.FaturaKimligi == kaynak.FaturaKimligi)
            {
                continue;
            }
            // A line matches when its MalHizmet equals the source's exactly, or when both tr-TR
            // upper-case forms are equal. For example, source "Kalem" matches "kalem" and "KALEM".
            if (s.MalHizmet != kaynak.MalHizmet && s.MalHizmet.ToUpper(kultur) != kaynak.MalHizmet.ToUpper(kultur))
            {
                continue;
            }
            s.HesapKodu = kaynak.HesapKodu;
            s.StokKodu = kaynak.StokKodu;
            s.StokAdi = kaynak.StokAdi;
            // Copied codes are marked not learned, the same as a manual entry.
            s.HesapOgrenildi = false;
        }
    }

    /// <summary>
    /// Invoice number, direction and OrijinalAd, captured under the lock and used inside the job to
    /// build log lines.
    /// </summary>
    private sealed record StokGirdisi(string Id, string FaturaNo, Yon Yon, string OrijinalAd);

    private static StokSatiri? SatirBul(CalismaAlani alan, string satirId)
    {
        // Splits at the last colon, so invoice ids may themselves contain colons: "a:b:3" gives
        // invoice "a:b" and row 3.
        var son = satirId.LastIndexOf(':');
        // No colon, or a colon in first position, returns null. NumberStyles.None also rejects
        // signs, spaces and an empty row part, as in "a:".
        if (son <= 0 || !int.TryParse(satirId[(son + 1)..], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var sira))
        {
            return null;
        }
        // Returns null when no list has been prepared.
        return alan.StokSatirlari?.FirstOrDefault(s => s.FaturaKimligi == satirId[..son] && s.SiraNo == sira);
    }

    /// <summary>
    /// Builds a separate StokSatiri, so setting properties on the copy leaves the original
    /// unchanged until StokIsiAsync writes the chosen fields back.
    /// </summary>
    private static StokSatiri Kopyala(StokSatiri s) => new()
    {
        FaturaKimligi = s.FaturaKimligi, SiraNo = s.SiraNo,
        FaturaNo = s.FaturaNo, FaturaTarihi = s.FaturaTarihi,
        Aciklama = s.Aciklama, KarsiTarafKimlikNo = s.KarsiTarafKimlikNo, Tur = s.Tur,
        MalHizmet = s.MalHizmet, UrunKodu = s.UrunKodu,
        VergiKodu = s.VergiKodu, VergiYuzde = s.VergiYuzde,
        Miktar = s.Miktar, Borc = s.Borc, Alacak = s.Alacak,
        HesapKodu = s.HesapKodu, StokKodu = s.StokKodu, StokAdi = s.StokAdi,
        HesapOgrenildi = s.HesapOgrenildi, AcilacakCari = s.AcilacakCari,
        Uyari = s.Uyari, Sonuc = s.Sonuc,
    };

    /// <summary>
    /// Shapes a line for JSON. id uses the same form that SatirBul parses: the invoice id, a colon
    /// and the row number in invariant culture.
    /// </summary>
    private static object Satir(StokSatiri s) => new
    {
        id = s.FaturaKimligi + ":" + s.SiraNo.ToString(System.Globalization.CultureInfo.InvariantCulture),
        faturaKimligi = s.FaturaKimligi,
        siraNo = s.SiraNo,
        malHizmet = s.MalHizmet,
        urunKodu = s.UrunKodu,
        hesapKodu = s.HesapKodu,
        stokKodu = s.StokKodu,
        stokAdi = s.StokAdi,
        miktar = s.Miktar,
        borc = s.Borc,
        alacak = s.Alacak,
        kdvKodu = s.VergiKodu,
        kdvYuzde = s.VergiYuzde,
        faturaAciklama = s.Aciklama,
        faturaNo = s.FaturaNo,
        faturaTarihi = s.FaturaTarihi.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        karsiTc = s.KarsiTarafKimlikNo,
        kontrol = StokFisOlusturucu.SatirKontrolu(s),
        uyari = s.Uyari,
        sonuc = s.Sonuc,
        acilacakCari = s.AcilacakCari,
        ogrenildi = s.HesapOgrenildi,
    };
}
