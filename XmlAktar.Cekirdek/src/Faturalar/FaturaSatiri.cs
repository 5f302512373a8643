/*
 * One invoice line: its goods or service text (seller's item code, separator, item name), quantity,
 * unit price and note. The amount is quantity times unit price, and the seller's item code is the
 * part of the text before the separator.
 */
namespace XmlAktar.Cekirdek.Faturalar;

public sealed record FaturaSatiri(string MalHizmet, decimal Miktar, decimal BirimFiyat, string? Aciklama)
{
    public decimal Tutar => Math.Round(Miktar * BirimFiyat, 2, MidpointRounding.AwayFromZero);

    public string? SaticiUrunKodu =>
        MalHizmet.IndexOf(I18n.Cevir("ubl.stokAdAyraci"), StringComparison.Ordinal) is > 0 and var i ? MalHizmet[..i] : null;
}
