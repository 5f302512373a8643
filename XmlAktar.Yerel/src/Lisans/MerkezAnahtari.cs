/*
 * Supplies two values: the central server's public key, read from an embedded resource, and the
 * installed version string sent with licence requests.
 */
using System.Reflection;
using XmlAktar.Sozlesme;

namespace XmlAktar.Yerel.Lisans;

/// <summary>
/// Gömülü Merkez açık anahtarı ve kurulu sürüm.
/// </summary>
public static class MerkezAnahtari
{
    /// <summary>Gömülü Merkez açık anahtarı (SPKI PEM).</summary>
    public static string AcikAnahtarPem()
    {
        // Throws when the assembly has no resource named merkez-acik.pem; the text is read again
        // on every call and is not cached.
        using var akis = typeof(MerkezAnahtari).Assembly
            .GetManifestResourceStream("merkez-acik.pem")
            ?? throw new InvalidOperationException("Gömülü Merkez açık anahtarı (merkez-acik.pem) bulunamadı.");
        using var okuyucu = new StreamReader(akis);
        return okuyucu.ReadToEnd();
    }

    /// <summary>
    /// Kurulu sürüm. Derleme sürüm bilgisindeki «+» ya da «-» ile başlayan ekler
    /// atılır, kalan kısım normalleştirilir; okunamazsa "0.0.0" döner.
    /// </summary>
    public static string KuruluSurum()
    {
        var ham = typeof(MerkezAnahtari).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        // Split keeps the text before the first '+' or '-', for example "1.4.2-beta+abc" becomes
        // "1.4.2". A missing attribute, or a null result from Normallestir, gives "0.0.0".
        return SurumNo.Normallestir(ham?.Split('+', '-')[0]) ?? "0.0.0";
    }
}
