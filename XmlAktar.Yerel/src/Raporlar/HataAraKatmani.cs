/*
 * Catches any exception thrown further down the request pipeline and hands it to HataRaporlayici
 * on a background task. It then logs the exception and replaces the response with a fixed 500
 * body. Script requests (ajax, or an Accept header asking for JSON) get a JSON object, and all
 * other requests get the shared error view, rendered outside any controller. If rendering fails it
 * falls back to plain text. If the response had already started before the exception, it rethrows
 * instead.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;
using XmlAktar.Yerel.Kimlik;

namespace XmlAktar.Yerel.Raporlar;

/// <summary>
/// Sunucu tarafında yakalanmamış hatalar için ortak ara katman. Hata yerel log'a yazılır ve Merkeze raporlanır.
/// Tarayıcıya ASP.NET Core'un varsayılan 500 sayfası yerine kısa Türkçe bir sayfa (<c>Hata.cshtml</c>), ajax/JSON
/// isteklerine ise gövdesi <c>{"hata":...}</c> olan 500 döner. Gövde sabittir: istisna mesajı istemciye gitmez.
/// </summary>
public sealed class HataAraKatmani
{
    /// <summary>Kullanıcıya gösterilen sabit hata metni.</summary>
    public const string KullaniciMesaji =
        "Beklenmeyen bir hata oluştu. Hata kaydedildi ve destek ekibine iletildi.";

    private const string GorunumYolu = "~/Views/Shared/Hata.cshtml";

    private readonly RequestDelegate _sonraki;
    private readonly HataRaporlayici _raporlayici;
    private readonly ILogger<HataAraKatmani> _log;

    public HataAraKatmani(RequestDelegate sonraki, HataRaporlayici raporlayici, ILogger<HataAraKatmani> log)
    {
        _sonraki = sonraki;
        _raporlayici = raporlayici;
        _log = log;
    }

    /// <summary>
    /// İsteği sonraki katmana iletir; hata olursa raporu arka planda gönderir, loglar ve 500 yanıtı yazar.
    /// </summary>
    public async Task InvokeAsync(HttpContext http)
    {
        try
        {
            // On the normal path nothing is caught and the response is left untouched.
            await _sonraki(http);
            return;
        }
        catch (Exception ex)
        {
            // Hangi HTTP yöntemi, yol ve bağlantı noktasında patladığı rapor ayrıntısında görünsün.
            string islem = $"{http.Request.Method} {http.Request.Path.Value} :{http.Connection.LocalPort}";
            // Rapor gönderimi isteği bekletmez.
            _ = Task.Run(() => _raporlayici.GonderAsync(ex, islem));
            _log.LogError(ex, "İşlenmemiş hata: {Islem}", islem);
            // Once headers are sent the status code can no longer change, so the original
            // exception is rethrown.
            if (http.Response.HasStarted) throw;
            await YanitlaAsync(http);
        }
    }

    private async Task YanitlaAsync(HttpContext http)
    {
        // Clear drops the body and headers the failed handler had buffered, so the error response
        // starts empty.
        http.Response.Clear();
        http.Response.StatusCode = 500;

        try
        {
            if (YerelKimlik.AjaxMi(http.Request) || IstekJsonIstiyor(http.Request))
            {
                await http.Response.WriteAsJsonAsync(new { hata = KullaniciMesaji });
                return;
            }

            var sonuc = new ViewResult { ViewName = GorunumYolu, StatusCode = 500 };
            // A bare ActionContext with an empty ActionDescriptor lets ViewResult render the view
            // by its absolute path from middleware, using the request's route data.
            await sonuc.ExecuteResultAsync(new ActionContext(http, http.GetRouteData(), new ActionDescriptor()));
        }
        catch (Exception e)
        {
            // Only the exception type is logged here, not its message.
            _log.LogError("Hata sayfası gösterilemedi ({Tip}).", e.GetType().Name);
            // The view may have begun writing before it failed, and after that nothing more can be
            // sent.
            if (!http.Response.HasStarted)
            {
                http.Response.Clear();
                http.Response.StatusCode = 500;
                http.Response.ContentType = "text/plain; charset=utf-8";
                await http.Response.WriteAsync(KullaniciMesaji);
            }
        }
    }

    /// <summary>
    /// This is a substring test on the whole Accept header, so "application/json" anywhere in a
    /// list of types counts.
    /// </summary>
    private static bool IstekJsonIstiyor(HttpRequest istek)
        => istek.Headers.Accept.ToString().Contains("application/json", StringComparison.OrdinalIgnoreCase);
}
