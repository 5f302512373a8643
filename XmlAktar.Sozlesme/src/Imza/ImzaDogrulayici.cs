/*
 * Checks ECDSA signatures over SHA-256 with a public key imported from PEM. The check works on
 * bytes, on streams or on a signed license envelope. BelgeyiDogrula verifies the signature over
 * the UTF-8 bytes of the JSON text exactly as carried, and only then parses it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using XmlAktar.Sozlesme.Lisans;

namespace XmlAktar.Sozlesme.Imza;

public sealed class ImzaDogrulayici
{
    private readonly ECDsa _acikAnahtar = ECDsa.Create();

    public ImzaDogrulayici(string acikAnahtarPem) => _acikAnahtar.ImportFromPem(acikAnahtarPem);

    public bool Dogrula(byte[] veri, string imzaBase64)
    {
        // A null input or an empty or malformed base64 signature gives false instead of throwing.
        if (veri is null) return false;
        var imza = Coz(imzaBase64);
        return imza is not null && _acikAnahtar.VerifyData(veri, imza, HashAlgorithmName.SHA256);
    }

    public bool DogrulaAkis(Stream s, string imzaBase64)
    {
        if (s is null) return false;
        var imza = Coz(imzaBase64);
        return imza is not null && _acikAnahtar.VerifyData(s, imza, HashAlgorithmName.SHA256);
    }

    public bool BelgeyiDogrula(ImzaliBelge? b, out LisansBelgesi? belge)
    {
        belge = null;
        if (b is null || string.IsNullOrEmpty(b.BelgeJson) || string.IsNullOrEmpty(b.Imza))
            return false;
        // The check must run on the received text itself, because reserializing the parsed record
        // might not reproduce the signed bytes.
        if (!Dogrula(Encoding.UTF8.GetBytes(b.BelgeJson), b.Imza))
            return false;
        try
        {
            belge = LisansBelgesiJson.Oku(b.BelgeJson);
        }
        catch (JsonException)
        {
            // belge stays null here because the assignment never completed.
            return false;
        }
        return true;
    }

    private static byte[]? Coz(string? base64)
    {
        if (string.IsNullOrEmpty(base64)) return null;
        try
        {
            return Convert.FromBase64String(base64);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
