/*
 * Two invoice directions; an unset Yon defaults to Alis, the zero value.
 */
namespace XmlAktar.Cekirdek.Faturalar;

/// <summary>
/// Faturanın hedef programdaki yönü.
/// </summary>
public enum Yon
{
    Alis,
    Satis,
}
