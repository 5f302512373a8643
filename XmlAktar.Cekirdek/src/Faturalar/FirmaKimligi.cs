/*
 * Holds the tax and VAT numbers that invoice parties are matched against.
 */
namespace XmlAktar.Cekirdek.Faturalar;

public sealed record FirmaKimligi(string VergiNo, string VatNo);
