/*
 * One tax or withholding subtotal: tax type code, percent as written in the file, tax amount,
 * taxable base and calculation rate. The percent is parsed on demand, and the name shown on stock
 * lines is built from the code and the percent.
 */
using System.Globalization;

namespace XmlAktar.Cekirdek.Faturalar;

public sealed record VergiAltToplami(string Kod, string? YuzdeMetni, decimal Tutar, decimal Matrah, decimal Oran)
{
    public decimal? Yuzde =>
        decimal.TryParse(YuzdeMetni, NumberStyles.Number, CultureInfo.InvariantCulture, out var y) ? y : null;

    /// <summary>Vergi türünün adı ve oranı, ör. "KDV %20"; kod boşsa null.</summary>
    public string? Ad
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Kod)) return null;
            var ad = Kod == Oranlar.KDV ? "KDV"
                : Kod == I18n.Cevir("ubl.kodlar.oiv8017") || Kod == I18n.Cevir("ubl.kodlar.oiv9015") ? "ÖİV"
                : Kod;
            return Yuzde is { } y ? ad + " %" + y.ToString("0.##", CultureInfo.InvariantCulture) : ad;
        }
    }
}
