/*
 * Turns one invoice into stock voucher lines in a fixed order: items, tax subtotals, rounding,
 * withholdings and the total payable. Each amount lands on the debit or credit side depending on
 * the direction and on whether it is a document-side entry. After that, a small debit/credit
 * difference is pushed into the rounding line, and a negative rounding amount is moved to the
 * opposite side. Lines with nothing on either side are dropped before the list is returned.
 */
using XmlAktar.Cekirdek.Faturalar;

namespace XmlAktar.Cekirdek.Stok;

public static class StokSatirUretici
{
    public const string YuvarlamaMetni = "Yuvarlama - Tutarı";
    public const string KapatmaMetni   = "KAPATMA - HESABI";

    //  Faturanın kalem, vergi, yuvarlama, tevkifat ve ödenecek toplam tutarlarını
    //  stok fişi satırlarına çevirir.
    public static IReadOnlyList<StokSatiri> Uret(Fatura f, Yon yon)
    {
        bool alis = yon == Yon.Alis;

        //  Alış: karşı taraf SATICI; Satış: karşı taraf ALICI.
        Taraf karsiTaraf = alis ? f.Satici : f.Alici;

        var satirlar  = new List<StokSatiri>();
        int  siraNo   = 0;

        foreach (FaturaSatiri s in f.Satirlar)
            Ekle(StokSatirTuru.MalHizmet, s.MalHizmet, s.Tutar, false, miktar: s.Miktar, urunKodu: s.SaticiUrunKodu);

        foreach (VergiAltToplami v in f.VergiAltToplamlari)
            Ekle(StokSatirTuru.Vergi, v.Ad ?? Uyarilar.EksikDeger, v.Tutar, false, v.Kod, v.Yuzde);

        // The rounding line is kept so that it can be adjusted once every other line exists.
        StokSatiri? yuvarlama = f.Yuvarlama is { } y
            ? Ekle(StokSatirTuru.Yuvarlama, StokSatirUretici.YuvarlamaMetni, y, false)
            : null;

        //  Satır tevkifatları varsa onlar, yoksa fatura tevkifatları yazılır.
        foreach (VergiAltToplami t in f.SatirTevkifatlari.Count > 0 ? f.SatirTevkifatlari : f.FaturaTevkifatlari)
            Ekle(StokSatirTuru.Tevkifat, t.Ad ?? Uyarilar.EksikDeger, t.Tutar, true, t.Kod, t.Yuzde);

        Ekle(StokSatirTuru.Kapatma, StokSatirUretici.KapatmaMetni, f.ToplamOdenecek, true);

        // This must run after the total line is added, because the difference is taken over all
        // lines.
        if (yuvarlama is not null) Dengele(satirlar, yuvarlama, alis);

        // This runs after balancing, since the added difference can turn the amount negative; for
        // example, Alacak -0.02 becomes Borc 0.02.
        if (yuvarlama is not null) TersTarafaTasi(yuvarlama);

        // Zero lines, including a rounding line balanced to zero, are removed, and SiraNo is not
        // renumbered.
        satirlar.RemoveAll(s => (s.Borc ?? 0) == 0 && (s.Alacak ?? 0) == 0);

        return satirlar;

        StokSatiri Ekle(
            StokSatirTuru       tur,
            string              malHizmet,
            decimal             tutar,
            bool                belgede,
            string?             vergiKodu  = null,
            decimal?            vergiYuzde = null,
            decimal?            miktar     = null,
            string?             urunKodu   = null)
        {
            // A purchase puts regular entries on debit and document-side entries (withholding,
            // total) on credit; a sale does the reverse. For example, alis true and belgede true
            // give negatif, so the amount goes to Alacak.
            bool negatif = alis == belgede;

            var s = new StokSatiri
            {
                FaturaKimligi = f.DosyaYolu,
                SiraNo        = ++siraNo,
                FaturaNo      = f.FaturaNo,
                FaturaTarihi  = f.Tarih,
                Aciklama      = karsiTaraf.Unvan ?? Uyarilar.EksikDeger,
                KarsiTarafKimlikNo = karsiTaraf.KimlikNo,

                Tur           = tur,
                MalHizmet     = malHizmet,
                UrunKodu      = urunKodu,

                VergiKodu     = vergiKodu,
                VergiYuzde    = vergiYuzde,
                Miktar        = miktar,

                Borc          = negatif ? null : tutar,
                Alacak        = negatif ? tutar : null,
            };

            satirlar.Add(s);
            return s;
        }
    }

    //  Borç/alacak farkı sıfırdan farklı ve ±1'den küçükse yuvarlama satırına eklenir.
    private static void Dengele(List<StokSatiri> satirlar, StokSatiri yuvarlama, bool alis)
    {
        decimal borc  = satirlar.Sum(s => s.Borc  ?? 0);
        decimal alac  = satirlar.Sum(s => s.Alacak ?? 0);

        // The difference is measured toward the side the rounding line takes. For example, on a
        // purchase with credits of 100.40 and debits of 100.00, the difference is 0.40 and it is
        // added to the rounding debit.
        decimal fark = alis ? alac - borc : borc - alac;

        // A difference of a whole unit or more is left as it is.
        if (fark == 0 || fark <= -1 || fark >= 1) return;

        if (alis) yuvarlama.Borc   = (yuvarlama.Borc   ?? 0) + fark;
        else      yuvarlama.Alacak = (yuvarlama.Alacak ?? 0) + fark;
    }

    //  Negatif tutar ters tarafa pozitif olarak taşınır.
    private static void TersTarafaTasi(StokSatiri yuvarlama)
    {
        if (yuvarlama.Borc is < 0)
        {
            yuvarlama.Alacak = -yuvarlama.Borc;
            yuvarlama.Borc   = null;
        }
        else if (yuvarlama.Alacak is < 0)
        {
            yuvarlama.Borc     = -yuvarlama.Alacak;
            yuvarlama.Alacak   = null;
        }
    }
}
