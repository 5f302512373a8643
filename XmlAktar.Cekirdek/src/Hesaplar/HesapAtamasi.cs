namespace XmlAktar.Cekirdek.Hesaplar;

/// <summary>
/// Bir mükellefe uygulanan hesap kodları ve cari kodu.
/// </summary>
public sealed record HesapAtamasi(
    HesapKoduAyari Kodlar,
    string CariKodu);
