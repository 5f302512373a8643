/*
 * Voucher kind label; an unassigned FisTuru reads as AnaAktarim, the zero value.
 */
namespace XmlAktar.Cekirdek.Fisler;

/// <summary>
/// Fişin türünün etiketi: ana aktarım ya da stok detay.
/// </summary>
public enum FisTuru
{
    AnaAktarim,
    StokDetay,
    Acilis,
}
