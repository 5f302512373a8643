/*
 * Root accounts of the Turkish chart of accounts under which customer and supplier accounts are
 * opened: 320 Satıcılar for purchases, 120 Alıcılar for sales.
 */
namespace XmlAktar.Cekirdek;

public static class TemelKodlar
{
    public const string CariKoduAlis = "320";
    public const string CariKoduSatis = "120";
    public const string CariGrupAlis = "SATICILAR";
    public const string CariGrupSatis = "ALICILAR";
}
