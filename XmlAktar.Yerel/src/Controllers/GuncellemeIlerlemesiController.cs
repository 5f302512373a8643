/*
 * Answers polling requests about how a program update toward a requested target version is going,
 * by checking several sources in turn and returning the first match as a stage name with an
 * optional message and byte counts. It checks the installed version first, then two JSON files in
 * the update service's folder written by the updater, then the version checker's live download
 * progress, and finally the stored update state, which must be approved and judged new. A file
 * that is missing, unreadable or malformed counts as absent, so the search simply moves on to the
 * next source.
 */
using XmlAktar.Sozlesme;
using XmlAktar.Sozlesme.Guncelleme;
using XmlAktar.Yerel.Guncelleme;
using XmlAktar.Yerel.Isler;
using XmlAktar.Yerel.Lisans;
using XmlAktar.Yerel.Veri;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;

namespace XmlAktar.Yerel.Controllers;

/// <summary>Yerel program güncellemesinin ilerleme durumu.</summary>
/// <remarks>
/// Sıra: kurulu sürüm hedefse "tamam"; <c>guncelleyici.json</c>daki başarısız sürüm hedefse "basarisiz";
/// <c>ilerleme.json</c>daki yeni sürüm hedefse "kuruluyor"; indirme sürüyorsa "indiriliyor", "dogrulaniyor" veya "hata";
/// onaylanmış hazır sürüm hedefse "kurulum-bekliyor"; aksi halde "yok".
/// </remarks>
[AllowAnonymous]
[Route(GuncelleyiciSozlesmesi.IlerlemeYolu)]
public sealed class GuncellemeIlerlemesiController : ControllerBase
{
    private readonly GuncellemeServisi _servis;
    private readonly SurumDenetleyici _denetleyici;
    private readonly ArkaPlanIsleri _isler;

    public GuncellemeIlerlemesiController(GuncellemeServisi servis, SurumDenetleyici denetleyici, ArkaPlanIsleri isler)
    {
        _servis = servis;
        _denetleyici = denetleyici;
        _isler = isler;
    }

    [HttpGet("")]
    public IActionResult Durum(string hedef)
    {
        string kurulu = MerkezAnahtari.KuruluSurum();
        string? no = SurumNo.Normallestir(hedef);
        // Forbids caching so that each poll sees the current stage rather than an earlier copy.
        Response.Headers.CacheControl = "no-store";

        // A target that does not normalise is answered as "yok" with a null target and no message.
        if (no is null)
        {
            return Ok(Yanit(kurulu, null, "yok"));
        }
        // Both sides are normalised before comparing, so the comparison ignores whatever
        // Normallestir discards.
        if (no == SurumNo.Normallestir(kurulu))
        {
            return Ok(Yanit(kurulu, no, "tamam", "Program güncellendi."));
        }

        string klasor = _servis.Klasor;
        // When the file is absent or unreadable, Oku returns null and the ?. makes this comparison
        // false, so the check falls through.
        if (Oku<GuncelleyiciDurumu>(Path.Combine(klasor, GuncelleyiciSozlesmesi.DurumDosyasi))?.BasarisizSurum == no)
        {
            return Ok(Yanit(kurulu, no, "basarisiz", "Güncelleme kurulamadı; önceki sürüm çalışmaya devam ediyor."));
        }

        GuncelleyiciIlerlemesi? guncelleyici = Oku<GuncelleyiciIlerlemesi>(Path.Combine(klasor, GuncelleyiciSozlesmesi.IlerlemeDosyasi));
        if (guncelleyici is not null && guncelleyici.YeniSurum == no)
        {
            return Ok(Yanit(kurulu, no, "kuruluyor", guncelleyici.Mesaj));
        }

        IndirmeIlerlemesi? indirme = _denetleyici.Ilerleme;
        // The Hazir stage is left out, so a finished download falls through to the approval check
        // further down.
        if (indirme is not null && indirme.SurumNo == no && indirme.Asama != IndirmeAsamasi.Hazir)
        {
            // While verifying, Toplam is sent as both the downloaded and the total count, so
            // progress reads as complete, for example 5000 of 5000. Any stage other than
            // Indiriliyor or Dogrulaniyor is reported as "hata" with the checker's error text.
            return Ok(indirme.Asama switch
            {
                IndirmeAsamasi.Indiriliyor => Yanit(kurulu, no, "indiriliyor", null, indirme.Inen, indirme.Toplam),
                IndirmeAsamasi.Dogrulaniyor => Yanit(kurulu, no, "dogrulaniyor", "İndirme tamamlandı. Paket doğrulanıyor.", indirme.Toplam, indirme.Toplam),
                _ => Yanit(kurulu, no, "hata", indirme.Hata),
            });
        }

        GuncellemeDurumu? durum = _servis.Durum();
        // All three conditions must hold: an approval time is set, the ready version normalises to
        // the target, and the service judges the state new.
        if (durum?.OnayZamani is not null && SurumNo.Normallestir(durum.HazirSurum) == no && _servis.YeniMi(durum))
        {
            string mesaj = _isler.AktifIsVarMi ? "Açık bir aktarım işi var; iş bitince kurulum başlayacak." : "İndirme tamamlandı. Kurulum adımına geçiliyor.";
            return Ok(Yanit(kurulu, no, "kurulum-bekliyor", mesaj));
        }

        return Ok(Yanit(kurulu, no, "yok", "Bu sürüm için başlatılmış bir güncelleme yok."));
    }

    /// <summary>
    /// Returns null for a missing file, for I/O, access or JSON errors, and for a file whose JSON
    /// is the literal null; any other exception propagates.
    /// </summary>
    private static T? Oku<T>(string yol) where T : class
    {
        try
        {
            return System.IO.File.Exists(yol) ? JsonSerializer.Deserialize<T>(System.IO.File.ReadAllText(yol), GuncelleyiciSozlesmesi.Json) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the anonymous response body; the byte counts default to 0 for stages that have no
    /// download progress.
    /// </summary>
    private static object Yanit(string kurulu, string? no, string asama, string? mesaj = null, long inen = 0, long toplam = 0) =>
        new { surum = kurulu, hedef = no, asama, mesaj, inen, toplam };
}
