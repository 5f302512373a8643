/*
 * Voucher line sides; an unset FisTarafi defaults to Borc, the zero value.
 */
namespace XmlAktar.Cekirdek.Fisler;

/// <summary>
/// Fiş satırının belgenin hangi tarafı olduğu.
/// </summary>
public enum FisTarafi
{
    Borc,
    Alacak,
}
