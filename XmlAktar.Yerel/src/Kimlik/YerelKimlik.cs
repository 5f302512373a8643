/*
 * Holds the cookie sign-in constants and the filters that gate requests. DogrulaAsync runs when
 * the cookie is validated. It reloads the user and either ends the session or marks the request in
 * HttpContext.Items when a password change is required. ParolaDegisimiZorunluFiltresi reads that
 * mark later in the MVC pipeline and blocks actions not tagged with
 * ParolaDegisimindeAcikAttribute. AjaxMi decides whether a blocked request gets a JSON 403 or a
 * redirect. YalnizcaYerelAttribute answers non-loopback requests with 404, and other code reuses
 * its LoopbackMu check.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace XmlAktar.Yerel.Kimlik;

/// <summary>
/// Yerel arayüzün çerezli oturum sabitleri ve yardımcıları. <see cref="AjaxMi"/>, API/AJAX isteklerini sayfa
/// isteklerinden ayırır.
/// </summary>
public static class YerelKimlik
{
    /// <summary>
    /// The scheme name is also the identity's authentication type in Olustur and the scheme signed
    /// out in DogrulaAsync, so all of them must match.
    /// </summary>
    public const string Sema = "Yerel";
    public const string CerezAdi = "XmlAktarYerel";
    public const string GirisYolu = "/giris";
    public const string VarsayilanSayfa = "/firma";
    public const string YoneticiPolitikasi = "Yonetici";

    /// <summary>Kullanıcıdan oturum kimliği (kimlik, ad, rol) üretir.</summary>
    public static ClaimsPrincipal Olustur(Veri.Kullanici k) =>
        new(new ClaimsIdentity(new[]
        {
            new Claim(ClaimTypes.NameIdentifier, k.Id.ToString()),
            new Claim(ClaimTypes.Name, k.KullaniciAdi),
            new Claim(ClaimTypes.Role, k.Rol)
        }, Sema));

    /// <summary>
    /// The path test matches whole segments, so "/api/x" counts but "/apix" does not. Otherwise the
    /// X-Requested-With header must equal XMLHttpRequest, ignoring case.
    /// </summary>
    public static bool AjaxMi(HttpRequest istek) =>
        istek.Path.StartsWithSegments("/api") ||
        string.Equals(istek.Headers.XRequestedWith, "XMLHttpRequest", StringComparison.OrdinalIgnoreCase);

    /// <summary>Oturum doğrulama: çerezdeki kullanıcı etkin mi, rol değişmiş mi?</summary>
    public static async Task DogrulaAsync(CookieValidatePrincipalContext c)
    {
        // The context comes from the request's services, so this is the scoped instance for the
        // current request.
        var db = c.HttpContext.RequestServices.GetRequiredService<Veri.YerelDbContext>();
        Veri.Kullanici? k = null;
        // A missing or non-numeric id claim leaves k null, and the check below rejects the
        // session.
        if (int.TryParse(c.Principal?.FindFirstValue(ClaimTypes.NameIdentifier), out int id))
        {
            // Salt okunur denetim: izleme kapalı.
            k = await db.Kullanicilar.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        }

        // The stored role is compared with the role in the cookie, so a user whose role changed
        // after signing in is signed out rather than keeping the old rights.
        if (k is null || !k.Etkin || k.Rol != c.Principal?.FindFirstValue(ClaimTypes.Role))
        {
            // RejectPrincipal makes this request anonymous, and SignOutAsync also removes the
            // cookie so later requests stop sending it.
            c.RejectPrincipal();
            await c.HttpContext.SignOutAsync(Sema);
            return;
        }

        // Parola değiştirme zorunluluğu istekte bayrak olarak taşınır (bkz. ParolaDegisimiZorunluFiltresi).
        if (k.ParolaDegismeli)
        {
            // Items lives for one request only, so the mark is set again on every request until
            // the stored flag is cleared.
            c.HttpContext.Items[ParolaDegismeliAnahtari] = true;
        }
    }

    public const string ParolaDegistirYolu = "/parola-degistir";
    /// <summary>
    /// DogrulaAsync and ParolaDegisimiZorunluFiltresi share this key; if one of them changes the
    /// key, the forced password change stops working.
    /// </summary>
    public const string ParolaDegismeliAnahtari = "XmlAktar.ParolaDegismeli";
    public const string VarsayilanParolaUzaktanMesaji = "Varsayılan parola yalnız XmlAktar'ın kurulu olduğu "
        + "bilgisayardan kullanılabilir. O bilgisayardan girip parolayı değiştirin.";
}

/// <summary>
/// Parola değiştirmesi gereken oturumda da erişilebilen controller ya da eylemi işaretler.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class ParolaDegisimindeAcikAttribute : Attribute;

/// <summary>
/// Parola değiştirmesi gereken oturumda [ParolaDegisimindeAcik] taşımayan eylemler engellenir: sayfalar parola
/// değiştirme sayfasına yönlendirilir, AJAX istekleri 403 alır.
/// </summary>
public sealed class ParolaDegisimiZorunluFiltresi : IActionFilter
{
    public void OnActionExecuting(ActionExecutingContext baglam)
    {
        var http = baglam.HttpContext;
        // "is not true" also covers a missing key (null), so sessions without the mark pass
        // through untouched.
        if (http.Items[YerelKimlik.ParolaDegismeliAnahtari] is not true)
        {
            return;
        }

        // EndpointMetadata carries the attributes of both the controller and the action, so
        // tagging either one is enough.
        if (baglam.ActionDescriptor.EndpointMetadata.OfType<ParolaDegisimindeAcikAttribute>().Any())
        {
            return;
        }

        // Setting Result short-circuits the action. API and AJAX callers get a JSON 403 they can
        // handle, and page requests are sent to ParolaDegistirYolu.
        baglam.Result = YerelKimlik.AjaxMi(http.Request)
            ? new ObjectResult(new { hata = "Önce parolanızı değiştirin." })
                { StatusCode = StatusCodes.Status403Forbidden }
            : new RedirectResult(YerelKimlik.ParolaDegistirYolu);
    }

    public void OnActionExecuted(ActionExecutedContext baglam) { }
}

/// <summary>
/// Yalnız bu bilgisayardan (loopback) gelen isteklere izin verir; diğerleri 404 alır.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class YalnizcaYerelAttribute : Attribute, IAuthorizationFilter, IOrderedFilter
{
    // Diğer yetkilendirme filtrelerinden önce çalışır.
    public int Order => -1000;

    /// <summary>
    /// A missing remote address counts as not loopback, so the request is refused.
    /// </summary>
    public static bool LoopbackMu(HttpContext http)
    {
        var ip = http.Connection.RemoteIpAddress;
        return ip is not null && System.Net.IPAddress.IsLoopback(ip);
    }

    public void OnAuthorization(AuthorizationFilterContext context)
    {
        if (!LoopbackMu(context.HttpContext))
        {
            // Remote callers get the same 404 that ParolaKurtarSiniri gives, not a 403.
            context.Result = new NotFoundResult();
        }
    }
}
