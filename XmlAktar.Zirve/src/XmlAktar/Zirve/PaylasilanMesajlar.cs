/*
 * User messages shared by the Zirve parts for input rejected before any server is reached.
 */
namespace XmlAktar.Zirve;

public static class PaylasilanMesajlar
{
    public const string YedekKlasoruGerekli = "Yedek klasörü boş olamaz. SQL Server'ın çalıştığı bilgisayarda bir klasör belirtin.";
    public const string SqlTanimlayiciGecersiz = "Veritabanı adı geçerli bir SQL tanımlayıcısı değil.";
}
