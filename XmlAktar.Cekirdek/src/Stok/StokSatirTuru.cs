/*
 * Kinds of stock lines produced from an invoice; an uninitialized value reads as MalHizmet.
 */
namespace XmlAktar.Cekirdek.Stok;

/// <summary>
/// Faturanın stok hareketine dönüşmüş satırlarının türü.
/// </summary>
public enum StokSatirTuru
{
    MalHizmet,
    Vergi,

    Yuvarlama,

    Tevkifat,

    Kapatma,
}
