/*
 * Licence states as string constants, each value matching its member name.
 */
namespace XmlAktar.Sozlesme.Lisans;

public static class LisansDurumu
{
    public const string Gecerli = "Gecerli";
    public const string SuresiDoldu = "SuresiDoldu";
}
