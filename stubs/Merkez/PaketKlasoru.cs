/*
 * Stand-in for the central server's release store: the newest "<version>.zip" in the package
 * folder is the offer, with notes from "<version>.txt" beside it when present, its size, its
 * SHA-256 and a signature made with the stand-in's throw-away key.
 */
using System.Security.Cryptography;
using XmlAktar.Sozlesme;
using XmlAktar.Sozlesme.Api;
using XmlAktar.Sozlesme.Imza;

namespace XmlAktar.Merkez;

public sealed class PaketKlasoru(string klasor, Imzalayici imzalayici)
{
    public SurumYaniti SonTeklif()
    {
        var son = Directory.Exists(klasor)
            ? Directory.EnumerateFiles(klasor, "*.zip")
                .Select(y => (Yol: y, No: SurumNo.Normallestir(Path.GetFileNameWithoutExtension(y))))
                .Where(p => p.No is not null)
                .MaxBy(p => Version.Parse(p.No!))
            : default;
        if (son.No is null) return new SurumYaniti(false, null, null, false, null, null, null, null, null);

        using var akis = File.OpenRead(son.Yol);
        var sha = Convert.ToHexStringLower(SHA256.HashData(akis));
        akis.Position = 0;
        var imza = imzalayici.ImzalaAkis(akis);
        var notlar = Path.ChangeExtension(son.Yol, ".txt");
        return new SurumYaniti(true, son.No, File.Exists(notlar) ? File.ReadAllText(notlar) : null, false,
            File.GetLastWriteTimeUtc(son.Yol), null, sha, imza, akis.Length);
    }

    /// <summary>Path of the package for a version number, or null when there is none.</summary>
    public string? Yol(string no) =>
        SurumNo.Normallestir(no) is { } n && Directory.Exists(klasor)
            ? Directory.EnumerateFiles(klasor, "*.zip")
                .FirstOrDefault(y => SurumNo.Normallestir(Path.GetFileNameWithoutExtension(y)) == n)
            : null;
}
