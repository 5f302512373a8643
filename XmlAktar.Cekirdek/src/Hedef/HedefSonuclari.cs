/*
 * Result records returned by target-system operations: current-account lookup, account opening and
 * slip writing.
 */
using XmlAktar.Cekirdek.Faturalar;
using XmlAktar.Cekirdek.Hesaplar;
namespace XmlAktar.Cekirdek.Hedef;

public sealed record CariAramaSonucu(string Kod, string Ad, bool BirdenFazla);

public sealed record HesapAcmaSonucu(bool Basarili, string Kod, string Hata);

public sealed record FisYazmaSonucu(bool Basarili, int? Refno, string FisNo, string Hata)
{
    /// <summary>
    /// Fixed error text for a slip record that already exists.
    /// </summary>
    public const string MukerrerHatasi = "Fiş kaydı var";
}
