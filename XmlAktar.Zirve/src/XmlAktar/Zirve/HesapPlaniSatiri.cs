/*
 * Immutable account-plan row for the Zirve accounting program. Init properties re-expose the
 * positional parameters, and PrintMembers controls what the record's ToString prints.
 */
using System.Text;

namespace XmlAktar.Zirve;

/// <summary>
/// Zirve muhasebe programı için hesap planı satırı.
/// </summary>
/// <param name="Kod">Hesap planı satır kodu.</param>
/// <param name="Ad">Hesap adı.</param>
/// <param name="VergiNo">Vergi numarası.</param>
/// <param name="Detay">Tablo detayı.</param>
public sealed record HesapPlaniSatiri(string Kod, string Ad, string VergiNo, string Detay)
{
    /// <summary>
    /// Hesap planı satır kodu.
    /// </summary>
    public string Kod { get; init; } = Kod;

    /// <summary>
    /// Hesap adı.
    /// </summary>
    public string Ad { get; init; } = Ad;

    /// <summary>
    /// Vergi numarası.
    /// </summary>
    public string VergiNo { get; init; } = VergiNo;

    /// <summary>
    /// Tablo detayı.
    /// </summary>
    public string Detay { get; init; } = Detay;

    /// <summary>
    /// Nesne düzenleyici (yazdırmaç).
    /// </summary>
    /// <param name="sb">String oluşturucu nesnesi.</param>
    private bool PrintMembers(StringBuilder sb)
    {
        // Uses nameof so the labels follow renames; for example Kod "100", Ad "Kasa" prints "Kod =
        // 100, Ad = Kasa, VergiNo = ..., Detay = ...".
        sb.Append($"{nameof(Kod)} = ");
        sb.Append(Kod);
        sb.Append($", {nameof(Ad)} = ");
        sb.Append(Ad);
        sb.Append($", {nameof(VergiNo)} = ");
        sb.Append(VergiNo);
        sb.Append($", {nameof(Detay)} = ");
        sb.Append(Detay);

        // Returning true tells ToString that members were written, so it adds a space before the
        // closing brace.
        return true;
    }
}
