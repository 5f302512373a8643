/*
 * Gives the running local program one read-only snapshot: the installed version, whether a
 * transfer job is active, the service's verdict on whether the update should be applied, and the
 * ready version with its hash.
 */
using XmlAktar.Sozlesme;
using XmlAktar.Yerel.Guncelleme;
using XmlAktar.Yerel.Isler;
using XmlAktar.Yerel.Kimlik;
using XmlAktar.Yerel.Lisans;
using XmlAktar.Yerel.Veri;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace XmlAktar.Yerel.Controllers;

/// <summary>Açık olan yerel programa sorulan durum ucu.</summary>
[AllowAnonymous]
[YalnizcaYerel]
[Route("yerel")]
public sealed class YerelDurumController : ControllerBase
{
    private readonly GuncellemeServisi _servis;
    private readonly ArkaPlanIsleri _isler;

    public YerelDurumController(GuncellemeServisi servis, ArkaPlanIsleri isler)
    {
        _servis = servis;
        _isler = isler;
    }

    [HttpGet("durum")]
    public IActionResult Durum()
    {
        GuncellemeDurumu? durum = _servis.Durum();
        // The ready version and the SHA-256 value are exposed only when YeniMi accepts the state;
        // otherwise both are sent as null.
        bool yeni = _servis.YeniMi(durum);
        return Ok(new
        {
            surum = MerkezAnahtari.KuruluSurum(),
            aktifIs = _isler.AktifIsVarMi,
            uygulanmali = _servis.Degerlendir(durum),
            hazirSurum = yeni ? durum.HazirSurum : null,
            sha256 = yeni ? durum.Sha256 : null,
        });
    }
}
