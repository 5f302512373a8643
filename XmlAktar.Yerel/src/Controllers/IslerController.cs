/*
 * Returns a background job's status as JSON, looked up by job id together with the caller's
 * numeric user id, or 404 when Durum finds nothing.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using XmlAktar.Yerel.Isler;

namespace XmlAktar.Yerel.Controllers;

/// <summary>Yerel arka plan işlerinin durumu — sayfa yenilense bile devam eden iş takibi buradan sürer.</summary>
public sealed class IslerController : Controller
{
    private readonly ArkaPlanIsleri _isler;
    public IslerController(ArkaPlanIsleri isler) => _isler = isler;

    [HttpGet("/isler/{id}")]
    public IActionResult Durum(string id)
    {
        // Throws when the claim is missing or not an integer; the ! only silences the nullable
        // warning.
        var kullanici = int.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
        var is_ = _isler.Durum(id, kullanici);
        return is_ is null ? NotFound(new { hata = "İş bulunamadı." }) : Json(is_);
    }
}
