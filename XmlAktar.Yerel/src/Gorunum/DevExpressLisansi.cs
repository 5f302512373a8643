/*
 * Builds, once at construction, a one-line browser script that passes the configured
 * DevExpress:LicenseKey to DevExpress.config, and returns that same string for every request.
 */
using Microsoft.Extensions.Configuration;
using System.Text.Encodings.Web;

namespace XmlAktar.Yerel.Gorunum;

/// <summary>
/// DevExpress bileşenlerinin gösterilebilmesi için yapılandırmadaki lisans anahtarından
/// tarayıcıda çalışan tek satırlık betik üretir.
/// </summary>
public sealed class DevExpressLisansi
{
    private readonly string? _betik;

    public DevExpressLisansi(IConfiguration yapilandirma)
    {
        _betik = Uret(yapilandirma["DevExpress:LicenseKey"]);
    }

    /// <summary>Ön ucun sayfadan ÖNCE yüklediği betik; anahtar yoksa null.</summary>
    public string? BetikIcerigi() => _betik;

    private static string? Uret(string? anahtar)
    {
        // Anahtar boşsa hiç betik üretilmez.
        if (string.IsNullOrWhiteSpace(anahtar)) return null;
        // The trimmed key is JavaScript-encoded so that quotes or backslashes in it cannot end the
        // string literal early.
        return "DevExpress.config({ licenseKey: \"" + JavaScriptEncoder.Default.Encode(anahtar.Trim()) + "\" });";
    }
}
