/*
 * Stand-in for the central server (Merkezi Sunucu) that XmlAktar.Yerel's MerkezIstemcisi and LisansBirakici
 * call under /api/v1. It holds no office and no licence key, so every licence call (activate,
 * renew, release) is refused with 401 and GecersizAnahtar. The other paths take the device-key
 * header as given: the version offer and package come from PaketKlasoru (see PaketKlasoru), and
 * update reports, error reports and support requests are stored under KayitKlasoru with real ids
 * (see KayitDeposu). Listens on http://127.0.0.1:5300 unless --urls says otherwise.
 */
using System.Security.Cryptography;
using System.Text.Json;
using XmlAktar.Sozlesme;
using XmlAktar.Sozlesme.Api;
using XmlAktar.Sozlesme.Imza;

namespace XmlAktar.Merkez;

public static class MerkezUygulamasi
{
    public const string VarsayilanAdres = "http://127.0.0.1:5300";

    public static void Main(string[] args) => Olustur(args).Run();

    public static WebApplication Olustur(string[] args)
    {
        var yapici = WebApplication.CreateBuilder(args);
        if (string.IsNullOrWhiteSpace(yapici.Configuration["urls"]))
            yapici.WebHost.UseUrls(VarsayilanAdres);
        string Klasor(string ad) => Path.GetFullPath(yapici.Configuration[ad] is { Length: > 0 } k ? k
            : throw new InvalidOperationException($"--{ad} <klasör> verilmeli."));

        // Throw-away signing key made at each start and never written anywhere: the app's
        // signature check (against the embedded public key) refuses what it signs.
        var anahtar = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var paketler = new PaketKlasoru(Klasor("PaketKlasoru"), new Imzalayici(anahtar));
        var kayitlar = new KayitDeposu(Klasor("KayitKlasoru"));

        var uygulama = yapici.Build();
        var api = uygulama.MapGroup("/api/v1");

        // Licence calls: no key or device is known here, so each ends in the refusal.
        api.MapPost("/etkinlestir", async (HttpRequest istek) =>
            await OkuAsync<EtkinlestirmeIstegi>(istek) is { LisansAnahtari.Length: > 0 } ? Ret() : Hata(400, ApiHataKodlari.GecersizIstek));
        api.MapPost("/lisans", () => Ret());
        api.MapPost("/cihaz/birak", () => Ret());

        var cihazli = api.MapGroup("").AddEndpointFilter(async (b, sonraki) =>
            string.IsNullOrWhiteSpace(b.HttpContext.Request.Headers[ApiBasliklari.CihazAnahtari])
                ? Ret() : await sonraki(b));

        cihazli.MapGet("/surum/son", (string? mevcut) =>
            SurumNo.Normallestir(mevcut) is null ? Hata(400, ApiHataKodlari.GecersizSurum) : Json(paketler.SonTeklif()));

        cihazli.MapGet("/surum/{no}/paket", (string no) =>
            paketler.Yol(no) is { } yol ? Results.File(yol, "application/zip", Path.GetFileName(yol)) : Results.NotFound());

        cihazli.MapPost("/surum/rapor", async (HttpRequest istek) =>
            await OkuAsync<GuncellemeRaporuIstegi>(istek) is { } r
                && SurumNo.Normallestir(r.EskiSurum) is not null && SurumNo.Normallestir(r.YeniSurum) is not null
                ? Json(new TalepYaniti(kayitlar.Yaz("rapor", Cihaz(istek), r, null)))
                : Hata(400, ApiHataKodlari.GecersizSurum));

        cihazli.MapPost("/hata", async (HttpRequest istek) =>
            await OkuAsync<HataRaporuIstegi>(istek) is { Tur.Length: > 0, Mesaj.Length: > 0 } r
                ? Json(new TalepYaniti(kayitlar.Yaz("hata", Cihaz(istek), r, null)))
                : Hata(400, ApiHataKodlari.GecersizIstek));

        cihazli.MapPost("/talep", async (HttpRequest istek) =>
        {
            if (!istek.HasFormContentType) return Hata(400, ApiHataKodlari.GecersizIstek);
            var form = await istek.ReadFormAsync();
            string konu = form["konu"].ToString().Trim();
            if (konu.Length == 0) return Hata(400, ApiHataKodlari.GecersizIstek);
            var talep = new { Konu = konu, Aciklama = form["aciklama"].ToString(), Ekler = form.Files.Select(d => d.FileName).ToArray() };
            return Json(new TalepYaniti(kayitlar.Yaz("talep", Cihaz(istek), talep, form.Files)));
        }).DisableAntiforgery();

        return uygulama;
    }

    private static string Cihaz(HttpRequest istek) => istek.Headers[ApiBasliklari.CihazAnahtari].ToString();

    private static IResult Ret() => Hata(401, ApiHataKodlari.GecersizAnahtar);

    private static IResult Hata(int durum, string kod) => Results.Json(new HataYaniti(kod), SozlesmeJson.Ayar, statusCode: durum);

    private static IResult Json(object veri) => Results.Json(veri, SozlesmeJson.Ayar);

    /// <summary>Reads the JSON body; an empty or malformed body gives null.</summary>
    private static async Task<T?> OkuAsync<T>(HttpRequest istek) where T : class
    {
        try { return await istek.ReadFromJsonAsync<T>(SozlesmeJson.Ayar); }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { return null; }
    }
}
