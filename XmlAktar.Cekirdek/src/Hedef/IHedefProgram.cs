/*
 * Asynchronous contract the core uses to query the target accounting program. It reads code
 * settings and finds or opens accounts for a given direction, and checks duplicates by document
 * number plus counterparty identifier. It also posts a voucher draft and reports the outcome
 * through a result type.
 */
using System.Threading.Tasks;
using XmlAktar.Cekirdek.Faturalar;
using XmlAktar.Cekirdek.Fisler;
using XmlAktar.Cekirdek.Hesaplar;

namespace XmlAktar.Cekirdek.Hedef;

/// <summary>
/// Hedef mali programa çekirdeğin sorduğu sorular. Çekirdek yalnız buna konuşur;
/// hangi programın nasıl cevapladığı dışarı sızmaz.
/// </summary>
public interface IHedefProgram
{
    Task<HesapKoduAyari> HesapKodlariniOkuAsync(Yon yon);

    Task<CariAramaSonucu> CariBulAsync(Yon yon, string kimlikNo);

    Task<HesapAcmaSonucu> CariAcAsync(Yon yon, string kimlikNo, string ad);

    Task<bool> MukerrerMiAsync(string evrakNo, string karsiTarafKimlikNo);

    Task<FisYazmaSonucu> FisYazAsync(FisTaslagi taslak);
}
