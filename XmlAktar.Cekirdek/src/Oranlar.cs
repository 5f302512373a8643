/*
 * Tax type codes of UBL-TR that the core treats specially.
 */
namespace XmlAktar.Cekirdek;

public static class Oranlar
{
    /// <summary>KDV'nin vergi türü kodu.</summary>
    public const string KDV = "0015";
}
