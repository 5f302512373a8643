/*
 * Sample identity number shown in account code previews.
 */
namespace XmlAktar.Cekirdek.Guvenlik;

public static class KimlikNo
{
    public const string Ornek = "1234567890";
}
