/*
 * Produces base64 ECDSA signatures over SHA-256 of a byte array or a stream, in the form that
 * ImzaDogrulayici checks.
 */
using System.IO;
using System.Security.Cryptography;

namespace XmlAktar.Sozlesme.Imza;

public sealed class Imzalayici
{
    private readonly ECDsa _ozelAnahtar;

    /// <summary>
    /// The key comes from the caller, and this class never disposes it.
    /// </summary>
    public Imzalayici(ECDsa ozelAnahtar) => _ozelAnahtar = ozelAnahtar;

    public string Imzala(byte[] veri) => Convert.ToBase64String(_ozelAnahtar.SignData(veri, HashAlgorithmName.SHA256));

    /// <summary>
    /// Akışı okuyarak imzalar.
    /// </summary>
    public string ImzalaAkis(Stream s) => Convert.ToBase64String(_ozelAnahtar.SignData(s, HashAlgorithmName.SHA256));
}
