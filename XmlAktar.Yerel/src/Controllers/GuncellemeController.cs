/*
 * Lets administrators see and install a newer program version. It merges two sources: the
 * service's stored state for a prepared package, including its approval time, and the checker's
 * latest offer. GecerliTeklif picks the offer shown, and OnayliMi decides whether the prepared
 * package is already approved for that offer. Index and TeklifBilgisi present the result, and
 * Denetle starts a background check. Kur checks again for a newer version, starts the download and
 * sends the user to the progress page.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using XmlAktar.Sozlesme;
using XmlAktar.Yerel.Guncelleme;
using XmlAktar.Yerel.Kimlik;
using XmlAktar.Yerel.Lisans;
using XmlAktar.Yerel.Veri;

namespace XmlAktar.Yerel.Controllers
{
    /// <summary>
    /// View model for the update page; each value is read once per request from the service or the
    /// checker.
    /// </summary>
    public sealed class GuncellemeSayfaModeli
    {
        /// <summary>Bu kurulumun kendi sürümü.</summary>
        public required string KuruluSurum { get; init; }
        public GuncellemeDurumu? Durum { get; init; }
        /// <summary>Kurulacak geçerli bir teklif varsa doğru.</summary>
        public bool Hazir { get; init; }
        /// <summary>Hazır paket için verilmiş onay bekleyen teklifle eşleşiyor.</summary>
        public bool Onaylandi { get; init; }
        public bool OnaySoruluyor { get; init; }
        public bool UygulanmaliMi { get; init; }
        public DateTimeOffset? SonDenetim { get; init; }
        public bool SonDenetimBasarili { get; init; }
        public bool Denetleniyor { get; init; }
        /// <summary>Kurulacak yeni sürüm teklifi.</summary>
        public SurumTeklifi? Teklif { get; init; }
    }

    public sealed class GuncellemeIlerlemeModeli
    {
        public required string KuruluSurum { get; init; }
        public required string HedefSurum { get; init; }
    }

    /// <summary>
    /// Kurulu sürümü merkezin sunduğu yeni sürümle güncelleme. Yalnız yöneticiler erişir.
    /// </summary>
    [Authorize(Policy = YerelKimlik.YoneticiPolitikasi)]
    [Route("guncelleme")]
    public sealed class GuncellemeController : Controller
    {
        private GuncellemeServisi servis;
        private SurumDenetleyici denetleyici;

        public GuncellemeController(GuncellemeServisi servis, SurumDenetleyici denetleyici)
        {
            this.servis = servis;
            this.denetleyici = denetleyici;
        }

        [HttpGet("")]
        public IActionResult Index(int sor = 0)
        {
            var kurulu = MerkezAnahtari.KuruluSurum();
            var durum = servis.Durum();
            var teklif = GecerliTeklif(servis, denetleyici, durum);
            var hazir = teklif is not null;
            return View(new GuncellemeSayfaModeli
            {
                KuruluSurum = kurulu,
                Durum = durum,
                Hazir = hazir,
                Onaylandi = OnayliMi(durum, teklif),
                OnaySoruluyor = sor == 1 && hazir && !OnayliMi(durum, teklif),
                UygulanmaliMi = servis.Degerlendir(durum),
                SonDenetim = denetleyici.SonDenetim,
                SonDenetimBasarili = denetleyici.SonDenetimBasarili,
                Denetleniyor = denetleyici.Denetleniyor,
                Teklif = teklif,
            });
        }

        /// <summary>
        /// Bekleyen teklifin istemciye açılan özeti; <see cref="SurumTeklifi.Imza"/> gibi
        /// alanlar burada yer almaz.
        /// </summary>
        [HttpGet("teklif")]
        public IActionResult TeklifBilgisi()
        {
            var durum = servis.Durum();
            var teklif = GecerliTeklif(servis, denetleyici, durum);
            // Only the version, notes, mandatory flag and approval state leave the server; size
            // and hash are left out as well.
            return Json(new
            {
                kuruluSurum = MerkezAnahtari.KuruluSurum(),
                denetleniyor = denetleyici.Denetleniyor,
                teklif = teklif is null ? null : new
                {
                    surumNo = teklif.SurumNo,
                    notlar = teklif.Notlar,
                    zorunlu = teklif.Zorunlu,
                    onaylandi = OnayliMi(durum, teklif),
                },
            });
        }

        [HttpPost("kur")]
        public async Task<IActionResult> Kur(string? surumNo)
        {
            // A version that Normallestir rejects leaves hedef null, which skips both the recheck
            // and the download and ends in an error message.
            var hedef = SurumNo.Normallestir(surumNo);
            if (hedef is not null)
            {
                // Kurmadan önce merkeze yeniden sorulur; 15 sn içinde yanıt gelmezse
                // eldeki teklif kullanılır. Daha yeni bir sürüm sunuluyorsa o kurulur.
                using var sure = CancellationTokenSource.CreateLinkedTokenSource(HttpContext.RequestAborted);
                sure.CancelAfter(TimeSpan.FromSeconds(15));
                try
                {
                    await denetleyici.DenetleAsync(sure.Token);
                }
                catch (Exception) when (!HttpContext.RequestAborted.IsCancellationRequested)
                {
                }
                var taze = denetleyici.Teklif;
                // Example: the form posts 2.4 and the fresh offer is 2.5, which YeniMi accepts, so
                // 2.5 is downloaded; an equal or older fresh offer keeps 2.4.
                if (taze is not null
                    && GuncellemeServisi.YeniMi(taze.SurumNo)
                    && Version.Parse(taze.SurumNo) > Version.Parse(hedef))
                {
                    hedef = taze.SurumNo;
                }
            }
            // A false result from IndirmeyiBaslat also falls through to the error below; the
            // signed-in name, or "-" without one, goes with the request.
            if (hedef is not null && denetleyici.IndirmeyiBaslat(hedef, User.Identity?.Name ?? "-"))
            {
                return Redirect("/guncelleme/ilerleme?surum=" + Uri.EscapeDataString(hedef));
            }
            // With no valid offer left, the user is told to check again; otherwise they are asked
            // to refresh and approve again.
            TempData["Hata"] = GecerliTeklif(servis, denetleyici, servis.Durum()) is null
                ? TeklifYokMesaji
                : SurumDegistiMesaji;
            return Redirect("/guncelleme");
        }

        /// <summary>Başlatılan kurulumun ilerleme sayfası.</summary>
        [HttpGet("ilerleme")]
        public IActionResult Ilerleme(string? surum)
        {
            var hedef = SurumNo.Normallestir(surum);
            if (hedef is null)
            {
                return Redirect("/guncelleme");
            }
            ViewData["KapatYok"] = true;
            return View(new GuncellemeIlerlemeModeli
            {
                KuruluSurum = MerkezAnahtari.KuruluSurum(),
                HedefSurum = hedef,
            });
        }

        /// <summary>
        /// When servis.YeniMi accepts the stored state and the checker has no offer or offers that
        /// same prepared version, the offer is rebuilt from the stored state. Size and signature
        /// come from the checker's offer, or become 0 and "" when it has none. Example: prepared
        /// 2.4 with the checker offering 2.4 yields the stored notes; an offer of 2.5 skips this
        /// branch and is returned below if YeniMi accepts it, else null.
        /// </summary>
        internal static SurumTeklifi? GecerliTeklif(GuncellemeServisi servis, SurumDenetleyici denetleyici, GuncellemeDurumu? d)
        {
            var teklif = denetleyici.Teklif;
            if (servis.YeniMi(d) && (teklif is null || teklif.SurumNo == SurumNo.Normallestir(d!.HazirSurum)))
            {
                return new SurumTeklifi(
                    SurumNo.Normallestir(d!.HazirSurum)!,
                    d.Notlar, d.Zorunlu, d.UygulamaSonTarihi,
                    teklif?.Boyut ?? 0, d.Sha256 ?? "", teklif?.Imza ?? "");
            }
            return teklif is not null && GuncellemeServisi.YeniMi(teklif.SurumNo) ? teklif : null;
        }

        private static bool OnayliMi(GuncellemeDurumu? d, SurumTeklifi? t)
        {
            // An approval counts only for the offer whose version matches the prepared package, so
            // an approval given for 2.4 does not carry over to an offer of 2.5.
            return t is not null && d?.OnayZamani is not null
                && SurumNo.Normallestir(d.HazirSurum) == t.SurumNo;
        }

        [HttpPost("denetle")]
        public IActionResult Denetle()
        {
            // ArkaPlandaDenetle returns false while a check is already running, which gets the
            // wait message instead of a new check.
            TempData["Mesaj"] = denetleyici.ArkaPlandaDenetle()
                ? DenetimBasladiMesaji
                : "Denetim zaten sürüyor; birkaç dakika sonra sayfayı yenileyin.";
            return Redirect("/guncelleme");
        }

        public const string DenetimBasladiMesaji = "Yeni sürüm denetleniyor. Varsa paket arka planda iner; birkaç dakika sonra sayfayı yenileyin.";
        public const string SurumDegistiMesaji = "Bu sayfa açıldıktan sonra yeni bir sürüm geldi. Sayfayı yenileyip yeniden onaylayın.";
        public const string TeklifYokMesaji = "Kurulacak yeni bir sürüm yok. \"Şimdi denetle\" ile yeniden sorun.";
    }
}
