/*
 * One invoice in a workspace list, for one direction: the parsed invoice, its raw XML and the
 * matching and transfer state the screens edit. Id is also the invoice's DosyaYolu, so the core's
 * results, keyed by DosyaYolu, find their record again.
 */
using XmlAktar.Cekirdek.Faturalar;
using XmlAktar.Cekirdek.Hesaplar;

namespace XmlAktar.Yerel.Calisma;

public sealed class FaturaKaydi
{
    public FaturaKaydi(int siraNo, Fatura fatura, Yon yon, byte[] xml, string orijinalAd)
    {
        SiraNo = siraNo;
        Id = siraNo.ToString(System.Globalization.CultureInfo.InvariantCulture);
        Fatura = fatura with { DosyaYolu = Id };
        Yon = yon;
        Xml = xml;
        OrijinalAd = orijinalAd;
    }

    public string Id { get; }
    public int SiraNo { get; }
    public Fatura Fatura { get; }
    public Yon Yon { get; }
    public byte[] Xml { get; }
    /// <summary>Yüklenen dosyanın adı.</summary>
    public string OrijinalAd { get; }

    public bool Sec { get; set; }
    /// <summary>Aktarım sonucu; aktarılmışsa "OK".</summary>
    public string? KayitDurumu { get; set; }
    public HesapAtamasi? Atama { get; set; }
    /// <summary>Kullanıcının elle girdiği cari kodu; eşleşen kodun önüne geçer.</summary>
    public string? ElleCari { get; set; }
    public bool AcilacakCari { get; set; }
    public string? CariAdi { get; set; }
    public string? Uyari { get; set; }
    /// <summary>Fatura kontrolünün sonucu; boşsa fiş oluşturulabilir.</summary>
    public string? Kontrol { get; set; }

    /// <summary>Karşı tarafın kimlik numarası: alışta satıcı, satışta alıcı.</summary>
    public static string? KarsiKimlik(Fatura f, Yon yon) => yon == Yon.Alis ? f.Satici.KimlikNo : f.Alici.KimlikNo;
}
