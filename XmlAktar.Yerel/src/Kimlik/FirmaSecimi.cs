/*
 * Stores and reads the chosen company and year as two claims on the user principal.
 */
using System.Globalization;
using System.Security.Claims;

namespace XmlAktar.Yerel.Kimlik;

public static class FirmaSecimi
{
    public const string FirmaClaim = "Firma";
    public const string YilClaim = "Yil";
    public const string SecimYok = "Önce firma ve yıl seçin.";

    public static (string Firma, int Yil)? Oku(ClaimsPrincipal? kisi)
    {
        var firma = kisi?.FindFirst(FirmaClaim)?.Value;
        var yilMetin = kisi?.FindFirst(YilClaim)?.Value;
        // Both claims must be present, and NumberStyles.None accepts digits only: "25" parses,
        // while "-1" or " 25" yields null.
        return !string.IsNullOrEmpty(firma) && int.TryParse(yilMetin, NumberStyles.None, CultureInfo.InvariantCulture, out var yil)
            ? (firma, yil)
            : null;
    }

    public static ClaimsPrincipal Yaz(ClaimsPrincipal kisi, string firma, int yil)
    {
        // The old Firma and Yil claims are dropped first, so a new choice replaces them instead of
        // leaving duplicates that FindFirst could return. All remaining claims go into one new
        // "Yerel" identity.
        var claimler = kisi.Claims.Where(c => c.Type != FirmaClaim && c.Type != YilClaim).ToList();
        claimler.Add(new Claim(FirmaClaim, firma));
        claimler.Add(new Claim(YilClaim, yil.ToString(CultureInfo.InvariantCulture)));
        return new ClaimsPrincipal(new ClaimsIdentity(claimler, YerelKimlik.Sema));
    }
}
