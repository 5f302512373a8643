/*
 * Builds and reads license keys made of the prefix and 30 alphabet characters, written in
 * dash-separated groups of five: an 8-character büro kodu, a 20-character secret and a 2-character
 * check that Denetim derives from the first 28. Bicimle validates both parts, appends the check
 * and inserts the dashes. Coz reverses this by stripping separators, upper-casing, and checking
 * the prefix, alphabet and check before it splits the parts. Both rely on Gecerli, so only
 * uppercase Alfabe characters pass.
 */
using System.Security.Cryptography;
using System.Text;

namespace XmlAktar.Sozlesme.Lisans;

/// <summary>
/// Lisans anahtarı biçimi "XA-XXXXX-..." — XA öneki, Crockford alfabesinde 8 karakterlik büro kodu,
/// 20 karakterlik gizli kısım ve 2 karakterlik denetim. Alfabede I/L/O ve U yoktur; kopyalarken
/// tireler Unicode tire benzerleriyle de gelebilir.
/// </summary>
public static class LisansAnahtari
{
    /// <summary>Crockford taban 32 alfabesi; I/L/O/U yok.</summary>
    public const string Alfabe = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>Gövdenin önüne gelen XA öneki; kaba hataları ayıklamak için var.</summary>
    public const string Onek = "XA-";

    /// <summary>Anahtara gömülü büro kodunun uzunluğu.</summary>
    public const int BuroKoduUzunlugu = 8;
    /// <summary>Büro kodundan sonraki gizli kısmın uzunluğu.</summary>
    public const int GizliUzunluk = 20;
    /// <summary>Sondaki denetim karakterlerinin sayısı.</summary>
    public const int DenetimUzunlugu = 2;
    /// <summary>Öneki hariç 30 karakterlik gövde.</summary>
    public const int GovdeUzunlugu = 30;
    /// <summary>
    /// The 30-character body splits into exactly 6 groups of 5.
    /// </summary>
    private const int GrupUzunlugu = 5;

    /// <summary>
    /// Throws instead of returning null when either part has the wrong length or a character
    /// outside Alfabe, including any lowercase letter.
    /// </summary>
    public static string Bicimle(string buroKodu, string gizli)
    {
        if (!Gecerli(buroKodu, BuroKoduUzunlugu) || !Gecerli(gizli, GizliUzunluk))
            throw new ArgumentException("Büro kodu ya da gizli kısım geçersiz.");
        var govde = buroKodu + gizli;
        var tam = govde + Denetim(govde);
        // The capacity is exact: 3 prefix characters, 30 body characters and 5 dashes between the
        // 6 groups, 38 in all.
        var sb = new StringBuilder(Onek.Length + GovdeUzunlugu + GovdeUzunlugu / GrupUzunlugu - 1);
        sb.Append(Onek);
        // The loop needs the body length to be a multiple of GrupUzunlugu; a shorter last group
        // would make Append throw.
        for (var i = 0; i < tam.Length; i += GrupUzunlugu)
        {
            if (i > 0) sb.Append('-');
            sb.Append(tam, i, GrupUzunlugu);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Kopyalanmış anahtarı alır; tireleri, tire benzerlerini ve boşlukları siler, harfleri büyütür.
    /// Biçimi hatalıysa ya da denetimi tutmuyorsa null döndürür.
    /// </summary>
    public static (string BuroKodu, string Gizli)? Coz(string? girdi)
    {
        if (girdi is null) return null;
        var sb = new StringBuilder(girdi.Length);
        foreach (var c in girdi)
        {
            // Separators are dropped wherever they stand, so an ungrouped or oddly grouped key is
            // accepted too.
            if (c == '-' || char.IsWhiteSpace(c) || IsTireBenzeri(c)) continue;
            sb.Append(char.ToUpperInvariant(c));
        }
        var temiz = sb.ToString();
        // The prefix's own dash was stripped with the others, so a cleaned key is "XA" plus the
        // 30-character body.
        if (temiz.Length != TemizUzunluk || !temiz.StartsWith(Onek[..2], StringComparison.Ordinal)) return null;
        var govde = temiz[2..];
        if (!Gecerli(govde, GovdeUzunlugu)) return null;
        // 28 is the body length minus the check length, so the check covers only the büro kodu and
        // the secret.
        var denetim = Denetim(govde[..28]);
        if (!string.Equals(denetim, govde[^DenetimUzunlugu..], StringComparison.Ordinal)) return null;
        return (govde[..BuroKoduUzunlugu], govde[BuroKoduUzunlugu..28]);
    }

    /// <summary>
    /// 28 karakterin SHA-256 özetinin ilk on bitinden iki Crockford karakteri üretir.
    /// </summary>
    public static string Denetim(string ilk28)
    {
        var h = SHA256.HashData(Encoding.ASCII.GetBytes(ilk28));
        // a takes the top 5 bits of the first hash byte, and b joins its low 3 bits with the top 2
        // bits of the second byte. Both values fall in 0..31, so they always index Alfabe. For
        // example, h[0]=0xFF and h[1]=0x00 give a=31 and b=28, which are '9' and '6'.
        var a = h[0] >> 3;
        var b = ((h[0] & 0b111) << 2) | (h[1] >> 6);
        return new string([Alfabe[a], Alfabe[b]]);
    }

    /// <summary>Unicode tire benzeri karakterler; kopyalarken ayraç olarak gelebilir.</summary>
    private static bool IsTireBenzeri(char c) => c is >= '\u2010' and <= '\u2015' or '\u2212';

    /// <summary>Ayraçlar silindikten sonra önek harfleriyle birlikte anahtarın uzunluğu.</summary>
    private const int TemizUzunluk = 32;

    private static bool Gecerli(string? s, int uzunluk)
    {
        if (s is null || s.Length != uzunluk) return false;
        foreach (var c in s)
            if (Alfabe.IndexOf(c) < 0) return false;
        return true;
    }
}
