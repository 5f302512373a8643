/*
 * Fills in the ledger account of each stock voucher line. Tax lines get the account for their VAT
 * rate, rounding lines get a rounding account, and closing lines get the counterparty's account.
 * The direction decides whether the incoming or the outgoing settings apply. Closing lines look up
 * the counterparty through the supplied delegate and fall back to the closing account or to a
 * newly generated account code. Lines of any other kind are left as they are.
 */
using XmlAktar.Cekirdek.Faturalar;
using XmlAktar.Cekirdek.Hedef;
using XmlAktar.Cekirdek.Hesaplar;

namespace XmlAktar.Cekirdek.Stok;

//  Stok satırlarına hesap kodu atar.

public static class StokHesapAtayici
{
    private const string VarsayilanKod = "0015";

    public static async Task AtaAsync(
        IList<StokSatiri> satirlar,
        Yon yon,
        HesapKoduAyari gelen,
        HesapKoduAyari giden,
        Func<string, Task<CariAramaSonucu>> cariBul,
        bool kapatmaKullan,
        bool hesapPlaniOlustur)
    {
        //  Kapatma hesabı ile hesap planı oluşturma birlikte seçilemez.
        if (kapatmaKullan && hesapPlaniOlustur)
            throw new ArgumentException(Uyarilar.SecenekCakismasi());

        bool alis = yon == Yon.Alis;
        // Tax and closing accounts come only from this set: gelen for a purchase, giden for a
        // sale.
        HesapKoduAyari hedef = alis ? gelen : giden;

        foreach (StokSatiri satir in satirlar)
        {
            switch (satir.Tur)
            {
                case StokSatirTuru.Vergi:
                    //  Yalnızca KDV oranlarının (1, 10, 20) hesap ayarı var.
                    if (satir.VergiKodu != Oranlar.KDV || satir.VergiYuzde is not { } yuzde) break;

                    // A rate other than 1, 10 or 20 keeps the account the line already had, while
                    // a blank setting turns into null and clears it.
                    satir.HesapKodu = yuzde switch
                    {
                        1M => Bos(hedef.Kdv1),
                        10M => Bos(hedef.Kdv10),
                        20M => Bos(hedef.Kdv20),
                        _ => satir.HesapKodu
                    };
                    break;

                case StokSatirTuru.Yuvarlama:
                    // The side the amount sits on picks the setting. For example, a purchase
                    // rounding line with only Alacak 0.3 set fails the Borc test and gets
                    // giden.Yuvarlama.
                    satir.HesapKodu = Bos(alis ? satir.Borc is > 0 ? gelen.Yuvarlama : giden.Yuvarlama
                                               : satir.Alacak is > 0 ? giden.Yuvarlama : gelen.Yuvarlama);
                    break;

                case StokSatirTuru.Kapatma:
                    // Each line is awaited before the next one starts, so lookups run one at a
                    // time in list order.
                    await KapatmaAsync(satir, yon, hedef, cariBul, kapatmaKullan, hesapPlaniOlustur).ConfigureAwait(false);
                    break;
            }
        }
    }

    //  Satırın hesabı karşı tarafın cari kodudur; bulunamazsa kapatılacak hesap,
    //  o da yoksa hesap planı için yeni bir cari kodu üretilir.
    private static async Task KapatmaAsync(
        StokSatiri s,
        Yon yon,
        HesapKoduAyari ayar,
        Func<string, Task<CariAramaSonucu>> cariBul,
        bool kapatmaKullan,
        bool hesapPlaniOlustur)
    {
        // Both fields are reset first, so a line assigned again never keeps an earlier warning or
        // new-account flag.
        s.AcilacakCari = false;
        s.Uyari = null;

        string? kimlikNo = s.KarsiTarafKimlikNo;
        bool kimlikVar = !string.IsNullOrWhiteSpace(kimlikNo);
        string? kod = null;

        if (kimlikVar)
        {
            var sonuc = await cariBul(kimlikNo!).ConfigureAwait(false);
            // A null result or a blank code both count as no match.
            kod = Bos(sonuc?.Kod);

            //  Birden çok cari eşleştiyse seçim yapılmıyor, kullanıcı uyarılıyor.
            if (kod is not null && sonuc!.BirdenFazla)
                s.Uyari = CariKodu.BirdenFazlaUyarisi(kod);
        }

        if (kod is null)
        {
            if (kapatmaKullan)
                kod = Bos(ayar.Kapatilacak);

            // A new code is generated only when no closing account applied, the option is on and
            // an identity number exists; otherwise kod stays null.
            if (kod is null && hesapPlaniOlustur && kimlikVar)
            {
                kod = CariKodu.Uret(yon, kimlikNo!);
                s.AcilacakCari = true;
            }
        }

        s.HesapKodu = kod;
    }

    /// <summary>
    /// Turns blank settings into null, so the callers' null checks treat them as unset.
    /// </summary>
    private static string? Bos(string? ayar) =>
        string.IsNullOrWhiteSpace(ayar) ? null : ayar;
}
