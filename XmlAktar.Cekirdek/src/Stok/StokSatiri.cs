/*
 * Holds one stock voucher line: the invoice it came from, its kind, its amount on one side, and
 * the account, stock and result fields filled in later.
 */
namespace XmlAktar.Cekirdek.Stok;

public sealed class StokSatiri
{
    //  Kaynak faturanın dosya yolu.
    public required string FaturaKimligi { get; set; }
    /// <summary>
    /// Numbered from 1 in creation order; gaps remain after zero lines are removed.
    /// </summary>
    public int              SiraNo       { get; set; }

    public required string      FaturaNo    { get; set; }
    public          DateOnly    FaturaTarihi { get; set; }

    //  Karşı tarafın Unvan'ı.
    public required string Aciklama          { get; set; }
    public          string? KarsiTarafKimlikNo { get; set; }

    public StokSatirTuru Tur { get; set; }

    public required string MalHizmet { get; set; }
    public          string? UrunKodu { get; set; }

    //  Vergi ve tevkifat satırlarında dolu; kalemlerde boş.
    public          string?  VergiKodu  { get; set; }
    public          decimal? VergiYuzde { get; set; }

    public decimal? Miktar { get; set; }

    /// <summary>
    /// When a line is created, exactly one of Borc and Alacak is set and the other stays null.
    /// </summary>
    public decimal? Borc   { get; set; }
    public decimal? Alacak { get; set; }

    public string? HesapKodu { get; set; }

    public bool HesapOgrenildi { get; set; }

    public string? StokKodu { get; set; }
    public string? StokAdi  { get; set; }

    //  Bu satır yeni bir cari hesap açtıracak mı.
    public bool AcilacakCari { get; set; }

    //  Cari aramasında birden çok cari bulunduğunda kullanıcıya gösterilen uyarı.
    public string? Uyari { get; set; }

    public string? Sonuc { get; set; }
}
