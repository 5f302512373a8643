/*
 * Checks an invoice before transfer and collects every problem into one message. The checks cover
 * a tax total that disagrees with its parts, tax or base amounts with no configured account, a
 * missing counterparty account, a zero total, a date outside the working year and an invoice
 * number over 16 characters. Each failed check appends its own text, so several problems are
 * reported together.
 */
using XmlAktar.Cekirdek.Faturalar;
using XmlAktar.Cekirdek.Hesaplar;

namespace XmlAktar.Cekirdek.Kontroller;

public static class FaturaKontrolu
{
    public const string DengesizFisMesaji = "Fiş borç ve alacak toplamı eşit değil.";

    //  Faturanın aktarılmasına engel olan eksikleri tek bir metinde toplar.
    public static string? Kontrol(Fatura f, Yon yon, HesapAtamasi atama, int yil, bool hesapPlaniOlustur)
    {
        HesapKoduAyari kodlar = atama.Kodlar;
        // The result is never null; when nothing fails, it equals Uyarilar.EksikDeger.
        string hatalar = Uyarilar.EksikDeger;

        //  Toplam vergi, KDV ve ÖİV tutarlarından tevkifat düşülerek bulunan
        //  tutarla ±1 içinde tutmalı.
        if (f.ToplamVergi is { } toplamVergi)
        {
            // For example, ToplamVergi 200.50 with 220 of 20% VAT and 20 of withholding gives a
            // difference of 0.50, which passes.
            decimal fark = toplamVergi -
                (f.Kdv20Tutar + f.Kdv10Tutar + f.Kdv1Tutar + f.OivTutar -
                 (f.TevkifatTutar ?? 0));
            if (fark is > 1 or < (-1)) hatalar += Uyarilar.ToplamVergiTutmuyor();
        }

        if (f.Kdv20Tutar > 0)
        {
            // An account counts as missing only when it equals Uyarilar.EksikDeger exactly, and
            // each rate needs both its tax account and its base account.
            if (kodlar.Kdv20 == Uyarilar.EksikDeger || kodlar.Matrah20 == Uyarilar.EksikDeger)
                hatalar += Uyarilar.Kdv20HesapYok();
        }

        if (f.Kdv10Tutar > 0)
        {
            if (kodlar.Kdv10 == Uyarilar.EksikDeger || kodlar.Matrah10 == Uyarilar.EksikDeger)
                hatalar += Uyarilar.Kdv10HesapYok();
        }

        if (f.Kdv1Tutar > 0)
        {
            if (kodlar.Kdv1 == Uyarilar.EksikDeger || kodlar.Matrah1 == Uyarilar.EksikDeger)
                hatalar += Uyarilar.Kdv1HesapYok();
        }

        if (f.OivTutar > 0 && kodlar.Oiv == Uyarilar.EksikDeger)
            hatalar += Uyarilar.OivHesapYok();

        if ((f.TevkifatTutar ?? 0) > 0 && kodlar.Tevkifat == Uyarilar.EksikDeger)
            hatalar += Uyarilar.TevkifatHesapYok();

        if (f.KdvsizMatrah > 0 && kodlar.KdvsizMatrah == Uyarilar.EksikDeger)
            hatalar += Uyarilar.KdvsizMatrahHesapYok();

        // A negative rounding amount also requires the rounding account.
        if ((f.Yuvarlama ?? 0) != 0 && kodlar.Yuvarlama == Uyarilar.EksikDeger)
            hatalar += Uyarilar.YuvarlamaHesapYok();

        //  Hesap planı oluşturulmuyorsa cari hesap kodu zorunlu.
        if (!hesapPlaniOlustur)
        {
            if (string.IsNullOrEmpty(atama.CariKodu))
                hatalar += Uyarilar.CariHesapYok();
        }

        if (f.ToplamTutar == 0)
            hatalar += Uyarilar.ToplamTutarSifir();

        if (f.Tarih.Year != yil)
            hatalar += Uyarilar.YilDisiTarih();

        if (f.FaturaNo.Length > 16)
            hatalar += Uyarilar.FaturaNoUzun();

        return hatalar;
    }
}
