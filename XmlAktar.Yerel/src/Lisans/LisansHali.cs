/*
 * The licence states LisansDurumServisi reports, in the order its checks run; only Gecerli opens
 * new transfers.
 */
namespace XmlAktar.Yerel.Lisans;

public enum LisansHali
{
    Yok,
    ImzaGecersiz,
    BaskaBilgisayarda,
    SaatGeriAlindi,
    BelgeSuresiDoldu,
    AbonelikBitti,
    Gecerli,
}
