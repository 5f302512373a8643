/*
 * Handles requests rejected by the "parola-kurtar" rate-limit policy. Non-loopback callers get a
 * bare 404, and local callers get the recovery view with a wait message and status 429. The view
 * is run the same way as in GirisSiniri, through an ActionContext built by hand around
 * ParolaKurtarModeli.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using XmlAktar.Yerel.Controllers;

namespace XmlAktar.Yerel.Kimlik;

/// <summary>
/// Parola kurtarma denemeleri için hız sınırı: uzak istekler 404, yerel istekler kurtarma ekranıyla 429 alır
/// (<see cref="GirisSiniri"/> ile aynı iskelet).
/// </summary>
public static class ParolaKurtarSiniri
{
    public const string Politika = "parola-kurtar";

    public static async ValueTask ReddetAsync(HttpContext http)
    {
        // This uses the same loopback test as YalnizcaYerelAttribute, so a remote caller sees the
        // same 404 whether or not the limit was hit.
        if (!YalnizcaYerelAttribute.LoopbackMu(http))
        {
            // Uzak istemciye ucun varlığı belli edilmez.
            http.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        http.Response.StatusCode = StatusCodes.Status429TooManyRequests;
        // Sixty seconds matches the "one minute" in GirisSiniri.Mesaj, the message below.
        http.Response.Headers.RetryAfter = "60";

        var view = new ViewResult
        {
            ViewName = "~/Views/ParolaKurtar/Index.cshtml",
            StatusCode = StatusCodes.Status429TooManyRequests,
            ViewData = new ViewDataDictionary<ParolaKurtarModeli>(
                http.RequestServices.GetRequiredService<IModelMetadataProvider>(), new ModelStateDictionary())
            {
                Model = new ParolaKurtarModeli
                {
                    Hata = GirisSiniri.Mesaj
                }
            }
        };

        // The empty ActionDescriptor lets the view run with no controller action behind it.
        await view.ExecuteResultAsync(new ActionContext(http, http.GetRouteData(), new ActionDescriptor()));
    }
}
