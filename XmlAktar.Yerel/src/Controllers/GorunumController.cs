/*
 * Reads and saves the signed-in user's display preferences as JSON, keyed by the integer user id
 * from the NameIdentifier claim. Storage is left to GorunumAyarServisi, and an ArgumentException
 * from it is reported as a bad request.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using XmlAktar.Yerel.Gorunum;
using XmlAktar.Yerel.Veri;

namespace XmlAktar.Yerel.Controllers
{
    /// <summary>
    /// Kullanıcının görünüm ayarı (tema, yoğunluk, sayı biçimi, tek gruplu fiş akordiyonu).
    /// </summary>
    [Route("gorunum")]
    public sealed class GorunumController : Controller
    {
        private GorunumAyarServisi servis;

        public GorunumController(GorunumAyarServisi servis)
        {
            this.servis = servis;
        }

        [HttpGet("")]
        public async Task<IActionResult> Oku()
        {
            var ayar = await servis.OkuAsync(KullaniciId());
            // The JSON keys match the form fields Kaydet accepts, so a read result can be posted
            // back unchanged.
            return Json(new
            {
                tema = ayar.Tema,
                yogunluk = ayar.Yogunluk,
                miktarHane = ayar.MiktarHane,
                fiyatHane = ayar.FiyatHane,
                tekGrupAcik = ayar.TekGrupAcik,
            });
        }

        [HttpPost("")]
        public async Task<IActionResult> Kaydet(
            string? tema, string? yogunluk, int? miktarHane, int? fiyatHane, bool? tekGrupAcik)
        {
            // All five form fields are required; a missing or unparsable one binds to null and
            // gets the same 400 as an invalid value.
            if (tema is null || yogunluk is null || miktarHane is null || fiyatHane is null || tekGrupAcik is null)
            {
                return Gecersiz();
            }
            try
            {
                await servis.KaydetAsync(KullaniciId(), new GorunumAyari
                {
                    Tema = tema,
                    Yogunluk = yogunluk,
                    MiktarHane = miktarHane.Value,
                    FiyatHane = fiyatHane.Value,
                    TekGrupAcik = tekGrupAcik.Value,
                });
            }
            catch (ArgumentException)
            {
                return Gecersiz();
            }
            return Json(new { tamam = true });
        }

        private IActionResult Gecersiz()
        {
            return BadRequest(new { hata = GorunumAyarServisi.Gecersiz });
        }

        private int KullaniciId()
        {
            // Needs a NameIdentifier claim holding an integer; int.Parse throws otherwise.
            return int.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
        }
    }
}
