/*
 * Handles sign-in and sign-out with the "Yerel" cookie scheme. The POST sign-in verifies the
 * credentials and refuses a password that still has to be changed unless the request comes over
 * loopback. It then signs the user in and routes them in order: to the password change, to setup
 * for administrators whose setup is incomplete, or to the requested local page or /firma. On that
 * last path it starts a version check for administrators. The login form shows the default-account
 * hint only under the same loopback rule.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using XmlAktar.Yerel.Guncelleme;
using XmlAktar.Yerel.Kimlik;
using XmlAktar.Yerel.Lisans;
using XmlAktar.Yerel.Veri;

namespace XmlAktar.Yerel.Controllers
{
    /// <summary>Web arayüzüne giriş ve çıkış.</summary>
    [AllowAnonymous]
    public sealed class GirisController : Controller
    {
        private KullaniciServisi kullanicilar;
        private YerelDbContext db;
        private LisansDurumServisi lisans;
        private SurumDenetleyici surumler;

        public GirisController(
            KullaniciServisi kullanicilar,
            YerelDbContext db,
            LisansDurumServisi lisans,
            SurumDenetleyici surumler)
        {
            this.kullanicilar = kullanicilar;
            this.db = db;
            this.lisans = lisans;
            this.surumler = surumler;
        }

        [HttpGet("/giris")]
        public async Task<IActionResult> Index(string? returnUrl)
        {
            return View(new GirisModeli
            {
                ReturnUrl = returnUrl,
                VarsayilanKullaniciBilgisi = await VarsayilanBilgisiGosterilsinMiAsync(),
            });
        }

        [HttpPost("/giris")]
        [EnableRateLimiting(GirisSiniri.Politika)]
        public async Task<IActionResult> Index(GirisModeli model)
        {
            var kullanici = await kullanicilar.DogrulaAsync(model.KullaniciAdi, model.Parola);
            // The password is cleared right after verification, so a redisplayed form never
            // carries it back to the browser.
            model.Parola = null;
            if (kullanici is null)
            {
                // Unknown user and wrong password get the same message.
                model.Hata = "Kullanıcı adı veya parola hatalı.";
                model.VarsayilanKullaniciBilgisi = await VarsayilanBilgisiGosterilsinMiAsync();
                return View(model);
            }
            // This check runs before SignInAsync, so a remote user whose password still has to be
            // changed gets no cookie at all.
            if (kullanici.ParolaDegismeli && !YalnizcaYerelAttribute.LoopbackMu(HttpContext))
            {
                // HTTPS ile kurulmuş bir kopyaya bile varsayılan parolayla girilemez:
                // ilk parolayı belirleme, yalnızca XmlAktar'ın kurulu olduğu bilgisayarda olur.
                model.Hata = YerelKimlik.VarsayilanParolaUzaktanMesaji;
                return View(model);
            }
            // The cookie is issued before any of the redirects below, so every target page sees
            // the user as signed in.
            await HttpContext.SignInAsync(YerelKimlik.Sema, YerelKimlik.Olustur(kullanici));
            if (kullanici.ParolaDegismeli)
            {
                return Redirect(YerelKimlik.ParolaDegistirYolu);
            }
            // An administrator with incomplete setup goes to /kurulum and skips the version check
            // below.
            if (kullanici.Rol == YerelRoller.Yonetici && await KurulumController.EksikMiAsync(db, lisans))
            {
                return Redirect("/kurulum");
            }
            if (kullanici.Rol == YerelRoller.Yonetici)
            {
                // Merkezin sunduğu son sürüm bilgisi panoda beklemesin diye girişte denetim başlatılır.
                surumler.GiristeDenetle();
            }
            // Url.IsLocalUrl keeps the return target on this site; an empty or external ReturnUrl
            // falls back to /firma.
            return Redirect(!string.IsNullOrEmpty(model.ReturnUrl) && Url.IsLocalUrl(model.ReturnUrl)
                ? model.ReturnUrl
                : YerelKimlik.VarsayilanSayfa);
        }

        /// <summary>
        /// Varsayılan hesabın bilgileri yalnızca kurulum bilgisayarındaki bir girişte ve
        /// hesabın parolası henüz değiştirilmemişken gösterilir.
        /// </summary>
        private async Task<bool> VarsayilanBilgisiGosterilsinMiAsync()
        {
            if (!YalnizcaYerelAttribute.LoopbackMu(HttpContext))
            {
                return false;
            }
            // True only for an enabled account named "admin" whose password still has to be
            // changed.
            return await db.Kullanicilar.AnyAsync(k =>
                k.KullaniciAdi == KullaniciServisi.VarsayilanYoneticiAdi && k.ParolaDegismeli && k.Etkin);
        }

        [HttpPost("/cikis")]
        [Authorize]
        [ParolaDegisimindeAcik] // Zorunlu parola değişiminde bile güvenli çıkış olmalı.
        public async Task<IActionResult> Cikis()
        {
            // Clears the "Yerel" cookie; the action accepts only an authenticated POST.
            await HttpContext.SignOutAsync(YerelKimlik.Sema);
            return Redirect(YerelKimlik.GirisYolu);
        }
    }
}
