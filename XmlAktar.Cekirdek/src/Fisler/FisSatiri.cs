/*
 * One voucher line: side, account, amount, description, the source document's number and date,
 * the counterparty's tax number and, for stock lines, quantity and stock code.
 */
namespace XmlAktar.Cekirdek.Fisler;

public sealed record FisSatiri(
    FisTarafi Taraf,
    string HesapKodu,
    decimal Tutar,
    string? Aciklama,
    string? EvrakNo,
    DateOnly EvrakTarihi,
    string? VergiNo,
    decimal? Miktar = null,
    string? StokKodu = null);
