/*
 * Serves a page and its JSON endpoints for the stock-mapping records of the current workspace's
 * firm and year. Each action takes the firm and year from Alan(), opens a session with
 * _hedef.Ac, and turns any exception except cancellation into HedefHatasiYaniti. Listing and
 * updating both build a Durumlar lookup from the account plan and the stock cards, so every
 * returned row carries a validity status. An update reads the current record, checks the new
 * account and stock against the session, writes the change, then reads the list again to build its
 * answer, while bulk delete passes the selected ids straight to the session.
 */
using Microsoft.AspNetCore.Mvc;
using XmlAktar.Yerel.Calisma;

namespace XmlAktar.Yerel.Controllers;

/// Eşleştirme güncelleme isteği: hesap ve/veya stok; gönderilmeyen korunur.
public sealed record StokEslesmeGuncelleme(string? HesapKodu, string? StokKodu);

/// Seçili kayıtları silme isteği.
public sealed record StokEslesmeSilIstegi(IReadOnlyList<int>? Idler);

/// <summary>
/// Stok eşleştirmeleri: listele, hesap veya stok değiştir ve toplu sil.
/// </summary>
[Kimlik.FirmaGerekli]
public sealed class StokEslesmeController(CalismaAlanlari alanlar, Hedef.IHedefOrtami hedef)
    : AlanKontrolcusu(alanlar)
{
    private readonly Hedef.IHedefOrtami _hedef = hedef;

    [HttpGet("/stok-eslesmeleri")]
    public IActionResult Index() => View();

    [HttpGet("/stok-eslesmeleri/liste")]
    public async Task<IActionResult> Liste()
    {
        // The first element of the workspace tuple is not used here.
        var (_, firma, yil) = Alan();
        try
        {
            var oturum = _hedef.Ac(firma, yil);
            var kayitlar = await oturum.StokEslesmeListesiAsync();
            var durumlar = await DurumlarAsync(oturum);
            // The Durumlar lookup is built once per request and shared by all rows, so each row's
            // status costs a dictionary and set lookup rather than a query.
            return Json(kayitlar.Select(k => Satir(k, durumlar)));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught, so an aborted request propagates instead of producing an
            // error body.
            return HedefHatasiYaniti(ex);
        }
    }

    [HttpPut("/stok-eslesmeleri/{id:int}")]
    public async Task<IActionResult> Guncelle(int id, [FromBody] StokEslesmeGuncelleme g)
    {
        // A missing body or a JSON null body binds g as null.
        if (g is null) return Hata("Değişiklik gönderilmedi.");
        var (_, firma, yil) = Alan();
        try
        {
            var oturum = _hedef.Ac(firma, yil);

            // Mevcut kaydı bul.
            var liste = await oturum.StokEslesmeListesiAsync();
            // The record is found by scanning the whole list; there is no single-record lookup.
            var mevcut = liste.FirstOrDefault(k => k.Id == id);
            if (mevcut is null) return NotFound(new { hata = KayitYok });

            // A null HesapKodu keeps the current account, while a sent value is trimmed, so "  "
            // becomes "" and is rejected as HesapBos.
            var hesap = g.HesapKodu?.Trim() ?? mevcut.HesapKodu;
            if (hesap == "") return Hata(HesapBos);
            // The detail-account check runs only when the account actually changes, so a record
            // whose current account is no longer a detail account can still have its stock edited.
            if (hesap != mevcut.HesapKodu
                && !(await oturum.DetayHesaplarAsync()).Any(h => h.Kod == hesap))
            {
                return Hata(HesapDetayDegil);
            }

            var stok = mevcut.StokKodu;
            var stokAdi = mevcut.StokAdi;
            if (g.StokKodu is not null)
            {
                // A blank or whitespace StokKodu clears both the stock and its name; any other
                // value must equal a card code exactly, and the name is taken from the first
                // matching card.
                stok = g.StokKodu.Trim() == "" ? null : g.StokKodu.Trim();
                if (stok is null) stokAdi = null;
                else
                {
                    var kart = (await oturum.StokKartlariAsync()).Where(k => k.Kod == stok).ToList();
                    if (kart.Count == 0) return Hata(StokYok);
                    stokAdi = kart[0].Ad;
                }
            }
            else if (hesap != mevcut.HesapKodu)
            {
                // Hesap değişti, stok istenmedi: yeni hesabın kendi eşleşmesi
                // varsa oradaki stok (ad dahil) gelir; yoksa stok kalkar.
                var (kod, ad) = await oturum.HesabinStokuAsync(hesap);
                // Code and name are both decided by the code alone, so an empty code also drops
                // any name returned with it.
                stok = string.IsNullOrEmpty(kod) ? null : kod;
                stokAdi = string.IsNullOrEmpty(kod) ? null : ad;
            }

            // A false result means the id was gone at write time; the user name may be null.
            if (!await oturum.StokEslesmeGuncelleAsync(
                id, hesap, stok, stokAdi, User.Identity?.Name))
            {
                return NotFound(new { hata = KayitYok });
            }

            // Yanıt, tazelenmiş listeden asıl satırla verilir; liste ile
            // güncelleme arasında silinmişse çökmek yerine 404.
            var yeniListe = await oturum.StokEslesmeListesiAsync();
            var satir = yeniListe.FirstOrDefault(k => k.Id == id);
            if (satir is null) return NotFound(new { hata = KayitYok });
            return Json(Satir(satir, await DurumlarAsync(oturum)));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return HedefHatasiYaniti(ex);
        }
    }

    [HttpPost("/stok-eslesmeleri/sil")]
    public async Task<IActionResult> Sil([FromBody] StokEslesmeSilIstegi istek)
    {
        var idler = istek?.Idler;
        if (idler is null || idler.Count <= 0) return Hata(SecimYok);

        var (_, firma, yil) = Alan();
        try
        {
            // Whatever count the session returns is sent back as silinen.
            var silinen = await _hedef.Ac(firma, yil)
                .StokEslesmeSilAsync(idler);
            return Json(new { silinen });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return HedefHatasiYaniti(ex);
        }
    }

    /// <summary>
    /// These messages are sent to the client in the hata field.
    /// </summary>
    public const string KayitYok = "Eşleştirme kaydı bulunamadı.";
    public const string HesapBos = "Hesap kodu boş olamaz.";
    public const string HesapDetayDegil = "Hesap kodu bu yılın hesap planında detay hesap olarak yok.";
    public const string SecimYok = "Silinecek kayıt seçilmedi.";
    public const string StokYok = "Stok kodu stok kartlarında yok.";

    /// <summary>
    /// Row status labels chosen in Satir; a null stock status means no stock problem.
    /// </summary>
    public const string DurumGecerli = "Geçerli";
    public const string DurumPlandaYok = "Hesap planında yok";
    public const string DurumDetayDegil = "Alt hesap değil";
    public const string StokKartiYok = "Stok kartı yok";

    private static async Task<Durumlar> DurumlarAsync(Hedef.IHedefOturum oturum)
    {
        var plan = await oturum.HesapPlaniAsync(null);
        // Grouping keeps the first row's Detay when the plan repeats a code, so ToDictionary
        // cannot fail on duplicate keys; ordinal comparison treats codes that differ only in case
        // as different.
        var planDurumlari = plan
            .GroupBy(h => h.Kod, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Detay, StringComparer.Ordinal);
        var stoklar = await oturum.StokKartlariAsync();
        var stokKodlari = stoklar.Select(k => k.Kod)
            .ToHashSet(StringComparer.Ordinal);
        return new Durumlar(planDurumlari, stokKodlari);
    }

    private static object Satir(Zirve.StokEslesme.StokEslesmeSatiri k, Durumlar d)
    {
        // Example: an account missing from the plan gives DurumPlandaYok, one present with Detay
        // "E" gives DurumGecerli, and any other Detay value gives DurumDetayDegil.
        var durum = !d.Plan.TryGetValue(k.HesapKodu, out var detay)
            ? DurumPlandaYok : detay == "E" ? DurumGecerli : DurumDetayDegil;
        // An empty stock code is not flagged; only a non-empty code without a matching card gets
        // StokKartiYok.
        var stokDurumu = string.IsNullOrEmpty(k.StokKodu) || d.Stoklar.Contains(k.StokKodu)
            ? null : StokKartiYok;
        // Only "Giden" maps to Satış and every other direction to Alış; an empty KarsiVkn marks a
        // shared mapping, and only "URUNKODU" shows as a product-code key.
        return new
        {
            durum,
            stokDurumu,
            id = k.Id,
            yon = k.GelenGiden == "Giden" ? "Satış" : "Alış",
            kapsam = string.IsNullOrEmpty(k.KarsiVkn) ? "Ortak" : "Firmaya özel",
            karsiVkn = k.KarsiVkn,
            anahtarTuru = k.AnahtarTuru == StokHesapHafizasi.UrunKodu ? "Ürün kodu" : "Ad",
            anahtar = k.Anahtar,
            orijinalAd = k.OrijinalAd,
            hesapKodu = k.HesapKodu,
            stokKodu = k.StokKodu,
            stokAdi = k.StokAdi,
            kullanimSayisi = k.KullanimSayisi,
            sonKullanim = k.SonKullanim.ToString("dd.MM.yyyy HH:mm"),
            kaydeden = k.Kaydeden,
        };
    }

    /// <summary>
    /// Plan maps an account code to its Detay flag, and Stoklar holds the stock-card codes.
    /// </summary>
    private sealed record Durumlar(
        Dictionary<string, string> Plan, HashSet<string> Stoklar);
}
