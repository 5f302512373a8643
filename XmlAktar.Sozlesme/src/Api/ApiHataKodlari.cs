/*
 * String constants whose values match their own member names; consts are embedded into callers at
 * compile time, so a changed value only reaches code rebuilt against it.
 */
namespace XmlAktar.Sozlesme.Api;

public static class ApiHataKodlari
{
    public const string GecersizIstek = "GecersizIstek";
    public const string GecersizSurum = "GecersizSurum";
    public const string BaskaBilgisayardaEtkin = "BaskaBilgisayardaEtkin";
    public const string Mesgul = "Mesgul";
    public const string GecersizAnahtar = "GecersizAnahtar";
    public const string BilgisayarHakkiDolu = "BilgisayarHakkiDolu";
    public const string CokFazlaIstek = "CokFazlaIstek";
    public const string BuroPasif = "BuroPasif";
}
