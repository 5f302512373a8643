/*
 * Builds the response for login attempts rejected by the "yerel-giris" rate-limit policy: the
 * login view with an error message instead of a bare 429. ReddetAsync sets the status code and
 * Retry-After, then runs a ViewResult through an ActionContext it builds itself with an empty
 * ActionDescriptor, so no controller action is needed. GirisModeli is the model that view binds
 * to.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace XmlAktar.Yerel.Kimlik;

/// <summary>
/// Giriş denemeleri için hız sınırı politikasının adı ve reddetme yanıtı.
/// </summary>
public static class GirisSiniri
{
    public const string Politika = "yerel-giris";
    public const string Mesaj = "Çok fazla deneme yapıldı. Bir dakika sonra tekrar deneyin.";

    /// <summary>Reddetme yanıtı: düz "çok fazla istek" yerine giriş ekranının kendisi — kullanıcı ne yapacağını bilir.</summary>
    public static async ValueTask ReddetAsync(HttpContext http)
    {
        http.Response.StatusCode = StatusCodes.Status429TooManyRequests;
        // Sixty seconds matches the "one minute" stated in Mesaj.
        http.Response.Headers.RetryAfter = "60";

        var model = new GirisModeli { Hata = Mesaj };
        // The absolute "~/" view path means view lookup does not depend on which controller the
        // route names.
        var view = new ViewResult
        {
            ViewName = "~/Views/Giris/Index.cshtml",
            StatusCode = StatusCodes.Status429TooManyRequests,
            ViewData = new ViewDataDictionary<GirisModeli>(
                http.RequestServices.GetRequiredService<IModelMetadataProvider>(), new ModelStateDictionary())
            {
                Model = model
            }
        };

        // The current route data may be empty here, and the absolute view path still resolves the
        // view.
        var routeData = http.GetRouteData();
        var actionContext = new ActionContext(http, routeData, new ActionDescriptor());
        await view.ExecuteResultAsync(actionContext);
    }
}

/// <summary>
/// Giriş ekranı Razor görünümünün (Views/Giris/Index.cshtml) modeli.
/// </summary>
public sealed class GirisModeli
{
    public string? KullaniciAdi { get; set; }
    public string? Parola { get; set; }
    public string? ReturnUrl { get; set; }
    public string? Hata { get; set; }
    public bool VarsayilanKullaniciBilgisi { get; set; }
}
