/*
 * Holds the outcome of checking one invoice: verdict, reason, directions and resulting invoice.
 */
namespace XmlAktar.Cekirdek.Faturalar;

public sealed record KabulSonucu(bool Kabul, string? RedNedeni, IReadOnlyList<Yon> Yonler, Fatura Fatura);
