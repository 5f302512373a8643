/*
 * Serves the voucher page for the selected company and season. Index renders the month picker
 * preselected to the current Istanbul month. Liste returns one month's vouchers, or all months'
 * vouchers, as JSON. Sil deletes the chosen vouchers by refno. Both data actions read the company
 * and season from the user's claims and open the target through IHedefOrtami for that pair. They
 * turn any failure other than cancellation into the shared target-error response, and a deletion
 * that removed vouchers is then written to the operation log.
 */
using Microsoft.AspNetCore.Mvc;

using XmlAktar.Sozlesme.Zaman;
using XmlAktar.Yerel.Calisma;
using XmlAktar.Yerel.Hedef;
using XmlAktar.Yerel.Kimlik;
using XmlAktar.Yerel.Log;

namespace XmlAktar.Yerel.Controllers
{
    /// <summary>Silinecek Zirve fiş refnoları; listeden seçilenler üzerinden silme isteği atılır.</summary>
    public sealed record FisSilIstegi(int[]? Refnolar);

    /// <summary>Zirve fişleri: aya göre listeleme ve refno üzerinden toplu silme.</summary>
    [FirmaGerekli]
    public sealed class FislerController : AlanKontrolcusu
    {
        private IHedefOrtami hedef;
        private IslemLogcusu log;
        private TimeProvider zaman;

        public FislerController(CalismaAlanlari alanlar, IHedefOrtami hedef, IslemLogcusu log, TimeProvider zaman)
            : base(alanlar)
        {
            this.hedef = hedef;
            this.log = log;
            this.zaman = zaman;
        }

        [HttpGet("/fisler")]
        public IActionResult Index()
        {
            ViewBag.AyAdlari = AyAdlari;
            // Month is 1 to 12, so the view pairs it with AyAdlari, where index 0 holds month 1.
            ViewBag.SeciliAy = IstanbulSaati.Bugun(zaman).Month;
            return View();
        }

        [HttpGet("/fisler/liste")]
        public async Task<IActionResult> Liste(string? ay)
        {
            int? secilenAy;
            // "tumu" in any letter case means all months and is passed on as a null month; a
            // missing ay fails both tests and gets AyHatasi.
            if (string.Equals(ay, "tumu", StringComparison.OrdinalIgnoreCase))
            {
                secilenAy = null;
            }
            else if (int.TryParse(ay, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var sayi)
                     && sayi >= 1 && sayi <= 12)
            {
                secilenAy = sayi;
            }
            else
            {
                return Hata(AyHatasi);
            }
            // Assumes Oku yields a company and season for the signed-in user.
            var (firma, sezon) = FirmaSecimi.Oku(User)!.Value;
            try
            {
                var fisler = await hedef.Ac(firma, sezon).FisListeleAsync(sezon, secilenAy);
                return Json(fisler.Select(f => new
                {
                    refno = f.Refno,
                    tarih = f.Tarih,
                    fisNo = f.FisNo,
                    aciklama = f.Aciklama,
                    borc = f.Btop,
                    alacak = f.Atop,
                    kullanici = f.Kullanici,
                    kayitTarihi = f.KayitTarihi,
                }));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return HedefHatasiYaniti(ex);
            }
        }

        [HttpPost("/fisler/sil")]
        public async Task<IActionResult> Sil([FromBody] FisSilIstegi istek)
        {
            // Duplicates are dropped before the delete, so [3, 3, 5] is sent as [3, 5]; a missing
            // body, a missing array and an empty array all end in SecimYok.
            var refnolar = istek?.Refnolar?.Distinct().ToList();
            if (refnolar is null || refnolar.Count == 0)
            {
                return Hata(SecimYok);
            }
            var (firma, sezon) = FirmaSecimi.Oku(User)!.Value;
            int silinen;
            try
            {
                silinen = await hedef.Ac(firma, sezon).FisSilAsync(refnolar);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return HedefHatasiYaniti(ex);
            }
            // The log is written only after a delete that removed at least one voucher; a failed
            // delete has already returned above.
            if (silinen > 0)
            {
                await log.YazAsync(
                    KullaniciId, firma, sezon, "-", silinen + " fiş silindi",
                    null, null);
            }
            return Json(new { silinen });
        }

        /// <summary>"Ay" açılır listesi değerleri: 01..12.</summary>
        public static readonly string[] AyAdlari =
            ["OCAK", "ŞUBAT", "MART", "NİSAN", "MAYIS", "HAZİRAN", "TEMMUZ", "AĞUSTOS", "EYLÜL", "EKİM", "KASIM", "ARALIK"];

        public const string SecimYok = "Silinecek fiş seçilmedi.";
        public const string AyHatasi = "Ay 1-12 arası bir sayı ya da \"tumu\" olmalıdır.";
    }
}
