namespace XmlAktar.Cekirdek.Hesaplar;

/// <summary>
/// e-Fatura için cari kodu nasıl üretileceği.
/// </summary>
/// <remarks>
/// Cari kodu, VKN, TCKN, yurtdışı VKN ya da bir sıra numarasının önüne bir
/// önek ve istenirse bir grup kodu getirilerek kurulur. Alış ve satış için
/// ayrı ayrı grup verilebilir.
/// </remarks>
/// <param name="Bicim">Cari kodunun nasıl kurulacağı.</param>
/// <param name="AlisGrup">Alış tarafının grup kodu; grupsuz bicimlerde kullanılmaz.</param>
/// <param name="SatisGrup">Satış tarafının grup kodu; grupsuz bicimlerde kullanılmaz.</param>
public sealed record CariKoduAyari(
    CariKoduBicimi Bicim,
    string AlisGrup = "01",
    string SatisGrup = "01")
{
    /// <summary>
    /// Noktayla ayrılmış, kimlik numaralı biçim.
    /// </summary>
    public static readonly CariKoduAyari Varsayilan = new(CariKoduBicimi.NoktaVkn);
}
