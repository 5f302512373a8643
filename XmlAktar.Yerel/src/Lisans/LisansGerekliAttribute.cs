/*
 * MVC action filter for controllers or actions that must not run without a valid licence. Before
 * the action runs, it reads the current state from LisansDurumServisi.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace XmlAktar.Yerel.Lisans;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class LisansGerekliAttribute : Attribute, IActionFilter
{
    public void OnActionExecuting(ActionExecutingContext baglam)
    {
        var durum = baglam.HttpContext.RequestServices.GetRequiredService<LisansDurumServisi>();
        var gorunum = durum.Hesapla();
        // Yalnızca Gecerli geçer; diğer hâllerde tüm aktarım uçları 403 + Türkçe mesaj döner.
        if (gorunum.Hal == LisansHali.Gecerli)
            return;
        // Setting Result stops the action from running. The error text is the state's message
        // followed by KapaliEki.
        baglam.Result = new ObjectResult(new { hata = gorunum.Mesaj + " " + LisansDurumServisi.KapaliEki })
        {
            StatusCode = StatusCodes.Status403Forbidden
        };
    }

    public void OnActionExecuted(ActionExecutedContext baglam)
    {
    }
}
