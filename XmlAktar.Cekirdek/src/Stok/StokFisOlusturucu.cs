/*
 * Takes an invoice's stock rows through a fixed path. SatirKontrolu validates a row,
 * FaturayaGoreGrupla gathers rows per invoice, and Birlestir merges rows sharing account, stock,
 * side and validation result. KaydedilebilirMi tests non-empty, all-valid and balanced. Olustur
 * builds a stock-detail draft whose side totals are summed from its kept lines. Olustur does not
 * check balance itself, so callers are expected to run KaydedilebilirMi first. TekFis passes a set
 * of drafts to AnaFisOlusturucu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using XmlAktar.Cekirdek.Faturalar;
using XmlAktar.Cekirdek.Fisler;

namespace XmlAktar.Cekirdek.Stok;

/// <summary>
/// Stok satırlarını denetler, birleştirir ve fiş taslağına çevirir.
/// </summary>
public static class StokFisOlusturucu
{
    /// <summary>Fişe alınamayan fatura için sonuç metni.</summary>
    public const string TekFiseAlinmadi = "RED-Tek fişe alınmadı (eksik bilgi veya borç-alacak eşit değil)";

    /// <summary>Satırı kontrol eder: tamsa boş, eksikse sebep.</summary>
    public static string SatirKontrolu(StokSatiri s)
    {
        // Empty means valid, and callers compare against string.Empty. A null Borc or Alacak
        // passes the sign test, because a lifted comparison with null is false.
        if (string.IsNullOrEmpty(s.HesapKodu)) return I18n.Cevir("stokFis.eksikHesapKodu");
        if (s.Borc < 0 || s.Alacak < 0) return I18n.Cevir("stokFis.tutarHata");
        return string.Empty;
    }

    /// <summary>Bir toplu işlemde dağılan satırları aynı faturaya göre bir araya getirir.</summary>
    public static IEnumerable<IGrouping<string, StokSatiri>> FaturayaGoreGrupla(IEnumerable<StokSatiri> satirlar) =>
        satirlar.GroupBy(e => e.FaturaKimligi);

    /// <summary>
    /// Satırları hesap kodu, stok kodu, stok adı, taraf ve uyarıya göre gruplayıp miktar ve tutarlarını toplar.
    /// </summary>
    public static IReadOnlyList<StokSatiri> Birlestir(IEnumerable<StokSatiri> faturaSatirlari)
    {
        var birlestirilmis = new List<StokSatiri>();
        // Blank and null stock fields are normalized so they merge together. Side is debit when
        // Borc is non-zero, and the validation text is part of the key, so valid and invalid rows
        // never merge. Example: two rows with the same account and stock, Borc 100 and 50, become
        // one row with Borc 150.
        foreach (IGrouping<(string? HesapKodu, string? StokKodu, string? StokAdi, bool Taraf, string Uyari), StokSatiri> grup
                 in faturaSatirlari.GroupBy(e => (e.HesapKodu, StokKodu: BosIseNull(e.StokKodu),
                                       StokAdi:  BosIseNull(e.StokAdi),
                                       Taraf: e.Borc.GetValueOrDefault() != 0m,
                                       Uyari: StokFisOlusturucu.SatirKontrolu(e))))
        {
            // Fields that are not summed come from the group's first row, so differing invoice
            // numbers or descriptions in later rows are not carried.
            StokSatiri ilk = grup.First();
            birlestirilmis.Add(new StokSatiri
            {
                FaturaKimligi      = ilk.FaturaKimligi,
                SiraNo             = ilk.SiraNo,
                FaturaNo           = ilk.FaturaNo,
                FaturaTarihi       = ilk.FaturaTarihi,
                Aciklama            = ilk.Aciklama,
                KarsiTarafKimlikNo = ilk.KarsiTarafKimlikNo,
                Tur                = ilk.Tur,
                MalHizmet          = ilk.MalHizmet,
                VergiKodu          = ilk.VergiKodu,
                VergiYuzde         = ilk.VergiYuzde,
                HesapKodu          = ilk.HesapKodu,
                StokKodu           = BosIseNull(ilk.StokKodu),
                StokAdi            = BosIseNull(ilk.StokAdi),
                AcilacakCari       = ilk.AcilacakCari,
                Sonuc              = ilk.Sonuc,
                Uyari              = ilk.Uyari,
                Miktar             = Topla(grup.Select(e => e.Miktar)),
                Borc               = Topla(grup.Select(e => e.Borc)),
                Alacak             = Topla(grup.Select(e => e.Alacak))
            });
        }
        return birlestirilmis;
    }

    /// <summary>Fiş kaydedilebilir mi: satır var, tüm satırlar geçerli ve borç alacağa eşit.</summary>
    public static bool KaydedilebilirMi(IReadOnlyList<StokSatiri> birlesik)
    {
        // An empty list is never savable. Null amounts count as zero, so Borc 150 against Alacak
        // 100 and 50 passes.
        if (birlesik.Count == 0) return false;
        if (birlesik.Any(s => StokFisOlusturucu.SatirKontrolu(s) != string.Empty)) return false;
        var borc   = birlesik.Sum(s => s.Borc   ?? 0m);
        var alacak = birlesik.Sum(s => s.Alacak ?? 0m);
        return borc == alacak;
    }

    /// <summary>Satırları stok detay türünde fiş taslağına çevirir.</summary>
    public static FisTaslagi Olustur(IReadOnlyList<StokSatiri> birlesik, string? karsiTarafUnvani, DateOnly faturaTarihi)
    {
        var kalemler = new List<FisSatiri>();
        foreach (StokSatiri s in birlesik)
        {
            // Rows without an account code produce no voucher line.
            if (s.HesapKodu is null) continue;
            bool taraf;
            decimal tutar;
            // A non-zero Borc makes the row a debit, and any Alacak on the same row is then
            // ignored. Otherwise the row is a credit of Alacak, or zero, and zero-amount lines are
            // dropped below.
            if (s.Borc.GetValueOrDefault() == 0m)
            {
                taraf = false;  // Alacak
                tutar = s.Alacak ?? 0m;
            }
            else
            {
                taraf = true;   // Borç
                tutar = s.Borc.Value;
            }
            if (tutar == 0m) continue;

            string aciklama = s.Aciklama ?? string.Empty;
            // Descriptions longer than 45 characters are cut to their first 45.
            if (aciklama.Length > 45) aciklama = aciklama[..45];
            // Quantity and stock code are carried together or not at all: both need a non-empty
            // code and a non-zero quantity.
            bool stokBilgisiVar = !string.IsNullOrEmpty(s.StokKodu) && (s.Miktar ?? 0m) != 0m;

            kalemler.Add(new FisSatiri(
                taraf ? FisTarafi.Borc : FisTarafi.Alacak,
                s.HesapKodu, tutar, aciklama,
                s.FaturaNo, s.FaturaTarihi,
                s.KarsiTarafKimlikNo,
                stokBilgisiVar ? s.Miktar : null, stokBilgisiVar ? s.StokKodu : null));
        }
        // Totals are recomputed from the lines actually kept, so skipped rows count on neither
        // side.
        return new FisTaslagi(
            faturaTarihi, karsiTarafUnvani,
            kalemler.Where(e => e.Taraf == FisTarafi.Borc).Sum(e => e.Tutar),
            kalemler.Where(e => e.Taraf == FisTarafi.Alacak).Sum(e => e.Tutar),
            kalemler.ToArray(),
            FisTuru.StokDetay);
    }

    /// <summary>Detay fişlerini tek fişte birleştirir.</summary>
    public static FisTaslagi TekFis(IReadOnlyList<FisTaslagi> fisler) => AnaFisOlusturucu.TekFis(fisler);

    internal static string? BosIseNull(string? deger) => string.IsNullOrEmpty(deger) ? null : deger;

    /// <summary>
    /// Returns null when the input is empty or every value is null, and otherwise the sum of the
    /// non-null values. For example, [null, 2, 3] gives 5 and [null, null] gives null, whereas LINQ
    /// Sum would give 0.
    /// </summary>
    internal static decimal? Topla(IEnumerable<decimal?> kolon)
    {
        decimal? sonuc = null;
        foreach (var deger in kolon)
        {
            if (deger.HasValue)
            {
                sonuc = sonuc.GetValueOrDefault() + deger.Value;
            }
        }
        return sonuc;
    }
}
