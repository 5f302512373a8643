/*
 * Texts of the pre-transfer check. EksikDeger is the empty string, which stands both for an unset
 * account and for a check that found nothing; each message ends with a separator so that several
 * can be joined.
 */
namespace XmlAktar.Cekirdek;

public static class Uyarilar
{
    public const string EksikDeger = "";

    public static string ToplamVergiTutmuyor() => "Toplam vergi tutarı KDV, ÖİV ve tevkifat tutarlarıyla tutmuyor. ";
    public static string Kdv20HesapYok() => "%20 KDV veya matrah hesap kodu tanımlı değil. ";
    public static string Kdv10HesapYok() => "%10 KDV veya matrah hesap kodu tanımlı değil. ";
    public static string Kdv1HesapYok() => "%1 KDV veya matrah hesap kodu tanımlı değil. ";
    public static string OivHesapYok() => "ÖİV hesap kodu tanımlı değil. ";
    public static string TevkifatHesapYok() => "Tevkifat hesap kodu tanımlı değil. ";
    public static string KdvsizMatrahHesapYok() => "KDV'siz matrah hesap kodu tanımlı değil. ";
    public static string YuvarlamaHesapYok() => "Yuvarlama hesap kodu tanımlı değil. ";
    public static string CariHesapYok() => "Cari hesap kodu yok. ";
    public static string ToplamTutarSifir() => "Fatura toplam tutarı sıfır. ";
    public static string YilDisiTarih() => "Fatura tarihi çalışılan yılın dışında. ";
    public static string FaturaNoUzun() => "Fatura numarası 16 karakterden uzun. ";
    public static string SecenekCakismasi() => "Kapatma hesabı kullanımı ile hesap planı oluşturma birlikte seçilemez.";
}
