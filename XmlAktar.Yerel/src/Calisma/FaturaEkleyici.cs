/*
 * Adds one uploaded or downloaded invoice file to a workspace list under the workspace lock. The
 * caller's block check runs first; a non-XML name or unreadable XML, a full list, a rejection by
 * FaturaKabul and an invoice already listed all stop the add. Every outcome except a block and a
 * full list is written to the operation log. An accepted invoice becomes one record per direction
 * it takes for the company.
 */
using XmlAktar.Cekirdek.Faturalar;
using XmlAktar.Cekirdek.Ubl;
using XmlAktar.Yerel.Controllers;
using XmlAktar.Yerel.Log;

namespace XmlAktar.Yerel.Calisma;

public enum EklemeDurumu
{
    Eklendi,
    Tekrar,
    AlanDolu,
    Reddedildi,
    XmlDegil,
}

/// <summary>Ekleme sonucu; <see cref="Kabul"/> fatura okunabildiyse doludur.</summary>
public sealed record EklemeSonucu(EklemeDurumu Durum, KabulSonucu? Kabul = null);

public static class FaturaEkleyici
{
    /// <summary>
    /// <paramref name="engel"/> null dışında bir değer verirse hiçbir şey eklenmez ve o değer döner.
    /// Firma kimliği yalnız fatura okunabildiyse istenir.
    /// </summary>
    public static async Task<(EklemeSonucu Sonuc, T Engel)> EkleAsync<T>(CalismaAlani alan, IslemLogcusu log,
        int kullanici, string firma, int yil, Func<FirmaKimligi> kimlik, string ad, byte[] xml, Func<CalismaAlani, T> engel)
    {
        await alan.Kilit.WaitAsync().ConfigureAwait(false);
        try
        {
            if (engel(alan) is { } sorun)
                return (null!, sorun);
            if (!ad.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) || xml.Length == 0)
                return await Kaydet(EklemeDurumu.XmlDegil, "-", AktarimController.XmlDegil);
            if (alan.Kayitlar.Count >= CalismaAlani.EnCokKayit)
                return (new EklemeSonucu(EklemeDurumu.AlanDolu), default!);

            Fatura fatura;
            try
            {
                using var akis = new MemoryStream(xml, writable: false);
                fatura = UblOkuyucu.Oku(akis, ad);
            }
            catch (FaturaOkumaHatasi ex)
            {
                return await Kaydet(EklemeDurumu.XmlDegil, "-", ex.Message);
            }

            var kabul = FaturaKabul.Degerlendir(fatura, kimlik(), yil);
            if (!kabul.Kabul)
                return await Kaydet(EklemeDurumu.Reddedildi, fatura.FaturaNo, kabul.RedNedeni ?? "", kabul: kabul);

            // The same invoice number from the same seller in the same direction is listed once.
            var yeniYonler = kabul.Yonler.Where(y => !alan.Kayitlar.Any(k => k.Yon == y
                && k.Fatura.FaturaNo == fatura.FaturaNo && k.Fatura.Satici.KimlikNo == fatura.Satici.KimlikNo)).ToList();
            if (yeniYonler.Count == 0)
                return await Kaydet(EklemeDurumu.Tekrar, fatura.FaturaNo, AktarimController.Tekrar, kabul.Yonler[0], kabul);
            if (alan.Kayitlar.Count + yeniYonler.Count > CalismaAlani.EnCokKayit)
                return (new EklemeSonucu(EklemeDurumu.AlanDolu, kabul), default!);
            foreach (var y in yeniYonler)
                alan.Ekle(new FaturaKaydi(alan.SiraAl(), kabul.Fatura, y, xml, ad));
            return await Kaydet(EklemeDurumu.Eklendi, fatura.FaturaNo, AktarimController.Eklendi, yeniYonler[0], kabul);
        }
        finally
        {
            alan.Kilit.Release();
        }

        async Task<(EklemeSonucu, T)> Kaydet(EklemeDurumu durum, string faturaNo, string aciklama, Yon? yon = null, KabulSonucu? kabul = null)
        {
            await log.YazAsync(kullanici, firma, yil, faturaNo, aciklama,
                yon is null ? null! : yon == Yon.Alis ? "Alış" : "Satış", ad).ConfigureAwait(false);
            return (new EklemeSonucu(durum, kabul), default!);
        }
    }
}
