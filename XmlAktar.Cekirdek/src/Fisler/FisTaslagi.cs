/*
 * A voucher ready to be written: date, description, both side totals, the lines and its kind.
 */
namespace XmlAktar.Cekirdek.Fisler;

public sealed record FisTaslagi(
    DateOnly Tarih,
    string? Aciklama,
    decimal BorcToplami,
    decimal AlacakToplami,
    IReadOnlyList<FisSatiri> Satirlar,
    FisTuru Tur = FisTuru.AnaAktarim);
