/*
 * Builds a double-entry slip draft from one invoice. For a purchase, tax bases, tax amounts and
 * extra charges go to debit and the party's current account to credit; a sale mirrors the sides.
 * Olustur collects lines through its local Ekle, and Insa totals each side. DengeliMi compares
 * those totals, and TekFis merges several drafts into one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using XmlAktar.Cekirdek.Faturalar;
using XmlAktar.Cekirdek.Hesaplar;
namespace XmlAktar.Cekirdek.Fisler;

public static class AnaFisOlusturucu
{
    public static FisTaslagi Olustur(Fatura f, Yon yon, HesapAtamasi atama)
    {
        // Example: a purchase with base 100 and VAT 20, totalling 120, gives debit lines of 100
        // and 20 and a credit line of 120 on the current account, so DengeliMi returns true.
        var karsiTaraf = yon == Yon.Alis ? FisTarafi.Borc : FisTarafi.Alacak;
        var anaTaraf = yon == Yon.Alis ? FisTarafi.Alacak : FisTarafi.Borc;
        // A purchase takes the seller and a sale the buyer; that party's title and ID number go on
        // every line.
        var taraf = yon == Yon.Alis ? f.Satici : f.Alici;
        var aciklama = (taraf.Unvan ?? string.Empty);
        // Titles over 45 characters are cut, so a 60-character title keeps only its first 45.
        if (aciklama.Length > 45) aciklama = aciklama[..45];

        var satirlar = new List<FisSatiri>();
        var kodlar = atama.Kodlar;

        // A base is posted only when its rate's tax amount is positive; a base at that rate with
        // zero tax gets no line.
        if (f.Kdv20Tutar > 0)
        {
            Ekle(karsiTaraf, kodlar.Matrah20, f.Kdv20Matrah);
            Ekle(karsiTaraf, kodlar.Kdv20, f.Kdv20Tutar);
        }
        if (f.Kdv10Tutar > 0)
        {
            Ekle(karsiTaraf, kodlar.Matrah10, f.Kdv10Matrah);
            Ekle(karsiTaraf, kodlar.Kdv10, f.Kdv10Tutar);
        }
        if (f.Kdv1Tutar > 0)
        {
            Ekle(karsiTaraf, kodlar.Matrah1, f.Kdv1Matrah);
            Ekle(karsiTaraf, kodlar.Kdv1, f.Kdv1Tutar);
        }
        if (f.OivTutar > 0)
        {
            Ekle(karsiTaraf, kodlar.Oiv, f.OivTutar);
        }
        if (f.KdvsizMatrah > 0)
        {
            Ekle(karsiTaraf, kodlar.KdvsizMatrah, f.KdvsizMatrah);
        }

        var yuvarlama = f.Yuvarlama ?? 0m;
        // Positive rounding sits with the tax lines; negative rounding moves to the main side as
        // its absolute value, so -0.03 is posted there as 0.03.
        if (yuvarlama > 0)
        {
            Ekle(karsiTaraf, kodlar.Yuvarlama, yuvarlama);
        }
        else if (yuvarlama < 0)
        {
            Ekle(anaTaraf, kodlar.Yuvarlama, Math.Abs(yuvarlama));
        }

        var tevkifat = f.TevkifatTutar ?? 0m;
        if (tevkifat > 0)
        {
            // Withheld tax goes on the main side beside the current account.
            Ekle(anaTaraf, kodlar.Tevkifat, tevkifat);
        }

        Ekle(anaTaraf, atama.CariKodu, f.ToplamOdenecek);

        return Insa(f.Tarih, aciklama, satirlar);

        void Ekle(FisTarafi fisTarafi, string hesap, decimal tutar)
        {
            // Zero amounts produce no line; negative amounts are still added.
            if (tutar == 0) return;
            satirlar.Add(new FisSatiri(fisTarafi, hesap, tutar, aciklama, f.FaturaNo, f.Tarih, taraf.KimlikNo));
        }
    }

    public static bool DengeliMi(FisTaslagi t) => t.BorcToplami == t.AlacakToplami;

    public static FisTaslagi TekFis(IReadOnlyList<FisTaslagi> fisler)
    {
        if (fisler.Count == 0) throw new ArgumentException("Kaynaklı oluşturmak için en az bir fatura gerekir.", nameof(fisler));
        // Date, description and type come from the first draft; the totals are recomputed from all
        // merged lines.
        var ilk = fisler[0];
        var satirlar = fisler.SelectMany(c => c.Satirlar).ToList();
        return Insa(ilk.Tarih, ilk.Aciklama, satirlar, ilk.Tur);
    }

    /// <summary>
    /// Totals are summed from the given lines, so they always match the lines stored in the draft;
    /// the type defaults to AnaAktarim.
    /// </summary>
    private static FisTaslagi Insa(DateOnly tarih, string aciklama, List<FisSatiri> satirlar, FisTuru tur = FisTuru.AnaAktarim)
        => new(tarih, aciklama,
            satirlar.Where(c => c.Taraf == FisTarafi.Borc).Sum(c => c.Tutar),
            satirlar.Where(c => c.Taraf == FisTarafi.Alacak).Sum(c => c.Tutar),
            satirlar.ToArray(),
            tur);
}
