/*
 * Accepts only three dot-separated groups of ASCII digits and rewrites them through
 * System.Version, so "01.2.003" becomes "1.2.3".
 */
using System.Text.RegularExpressions;

namespace XmlAktar.Sozlesme;

/// <summary>Sürüm numarasının biçimini denetler ve normal biçimine indirger.</summary>
public static class SurumNo
{
    /// <summary>
    /// The \z anchor rejects a trailing newline, and a part beyond int range fails TryParse, which
    /// gives null.
    /// </summary>
    private static readonly Regex Desen = new(@"^[0-9]+\.[0-9]+\.[0-9]+\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Sürüm numarasını normal biçimine indirger; biçimi hatalıysa <c>null</c> döndürür.
    /// </summary>
    public static string? Normallestir(string? s) =>
        s is not null && Desen.IsMatch(s) && System.Version.TryParse(s, out var v) ? v.ToString() : null;
}
