/*
 * Masks sensitive fragments in report text with a fixed sequence of regular expressions, then cuts
 * the result to a length chosen by the caller. Temizle applies connection-string values first,
 * then drive and UNC paths, then 10 or 11 digit runs, then account codes. SifreleriMaskele applies
 * only the first of these steps.
 */
using System.Text.RegularExpressions;

namespace XmlAktar.Yerel.Raporlar;

/// <summary>
/// Raporlanan hata metnindeki duyarlı parçaları maskeler: bağlantı cümlesi değerleri (parola, sunucu,
/// veritabanı, kullanıcı), sürücü ve UNC yolları, 10-11 haneli vergi/kimlik numaraları ve cari kodları
/// (<c>120.xxx</c>/<c>320.xxx</c>).
/// </summary>
public static class RaporTemizleyici
{
    /// <summary>
    /// Group 1 keeps the key as written, and the value (quoted, or up to a semicolon or line end)
    /// is replaced, so "Server=db;Password=x" becomes "Server=***;Password=***".
    /// </summary>
    private static readonly Regex Sifre = new(
        @"\b(password|pwd|server|data source|database|initial catalog|user id|uid)\s*=\s*(""[^""]*""|'[^']*'|[^;\r\n]*)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A path runs until a quote, angle bracket, pipe or line break, so spaces are swallowed too:
    /// "C:\Veri\a b.xml kilitli" becomes just "&lt;yol&gt;".
    /// </summary>
    private static readonly Regex SurucuYolu = new(@"[A-Za-z]:\\[^""'<>|\r\n]+", RegexOptions.Compiled);
    private static readonly Regex UncYolu = new(@"\\\\[^""'<>|\r\n]+", RegexOptions.Compiled);
    /// <summary>
    /// The lookarounds require exactly 10 or 11 digits, so a 12-digit run is left entirely
    /// unmasked.
    /// </summary>
    private static readonly Regex Vkn = new(@"(?<!\d)\d{10,11}(?!\d)", RegexOptions.Compiled);
    private static readonly Regex Cari = new(@"\b[13]20\.[^\s""']+", RegexOptions.Compiled);

    /// <summary>Bağlantı cümlesindeki değerleri <c>***</c> ile maskeler.</summary>
    public static string SifreleriMaskele(string? metin)
        => string.IsNullOrEmpty(metin) ? "" : Sifre.Replace(metin, "$1=***");

    /// <summary>
    /// <paramref name="metin"/>deki duyarlı parçaları maskeler ve en çok <paramref name="azami"/> karaktere kısaltır;
    /// boş ya da null metin için boş dize döner.
    /// </summary>
    public static string Temizle(string? metin, int azami)
    {
        if (string.IsNullOrEmpty(metin)) return "";

        string s = Sifre.Replace(metin, "$1=***");
        s = SurucuYolu.Replace(s, "<yol>");
        s = UncYolu.Replace(s, "<yol>");
        s = Vkn.Replace(s, "***");
        s = Cari.Replace(s, "<cari>");

        // Truncation happens after masking, so the cap applies to the masked text.
        if (s.Length <= azami) return s;

        // Kesim noktasında yarım bir vekil çifti bırakılmasın.
        int kes = azami;
        // Example: with azami 5 and a high surrogate at s[4], four characters are returned, so the
        // pair is dropped whole rather than split.
        if (kes > 0 && char.IsHighSurrogate(s[kes - 1])) kes--;
        return s[..kes];
    }
}
