namespace XmlAktar.Cekirdek.Hesaplar;

/// <summary>
/// Bir biçimin kodu nasıl kuracağı.
/// </summary>
/// <remarks>
/// Sıralı bir biçimde öneğin sonrasına, belirtilen haneye sıfırlarla
/// doldurulmuş bir sıra numarası eklenir; değilse kimlik numarası eklenir.
/// </remarks>
/// <param name="Onek">Kimlik numarasının ya da sıra numarasının önüne gelen parça.</param>
/// <param name="AraHesap">Üst kod ile grup kodundan oluşan parça; grupsuzlarda null.</param>
/// <param name="Hane">Sıralı biçimlerde sıra numarasının kaç haneye doldurulduğu; değilse 0.</param>
public sealed record CariKoduKalibi(
    string Onek,
    string? AraHesap,
    int Hane)
{
    /// <summary>
    /// Kod bir sıra numarasıyla mı kuruluyor.
    /// </summary>
    public bool Sirali => Hane > 0;
}
