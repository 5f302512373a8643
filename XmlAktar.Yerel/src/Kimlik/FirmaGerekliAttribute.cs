/*
 * Authorization filter that lets a request through only when the user holds a valid company and
 * year selection. Otherwise it short-circuits with a 409 JSON error for AJAX requests, or a
 * redirect to /firma for the rest.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace XmlAktar.Yerel.Kimlik;

/// <summary>
/// Firma+yıl gerektiren MVC eylemlerini/denetleyicilerini korur.
/// /firma gibi firma seçilmeden kullanılması gereken sayfalar bu özniteliği taşımaz.
/// AJAX isteklerinde 409 + {hata}; diğer isteklerde /firma sayfasına yönlendirir.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class FirmaGerekliAttribute : Attribute, IAuthorizationFilter
{
    public void OnAuthorization(AuthorizationFilterContext context)
    {
        // Parsing is the same as in FirmaSecimi.Oku, so a year claim that is present but malformed
        // counts as no selection.
        if (FirmaSecimi.Oku(context.HttpContext.User) is not null)
            return;

        // Setting Result stops the pipeline before the action runs.
        context.Result = YerelKimlik.AjaxMi(context.HttpContext.Request)
            ? new JsonResult(new { hata = FirmaSecimi.SecimYok }) { StatusCode = StatusCodes.Status409Conflict }
            : new RedirectResult("/firma");
    }
}
