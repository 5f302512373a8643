namespace XmlAktar.Zirve.StokEslesme;

/// <summary>Zirve kalıcı stok eşlemesi; anlık görüntü satırı.</summary>
public sealed record StokEslesmeSatiri(
    int Id,
    string GelenGiden,
    string KarsiVkn,
    string AnahtarTuru,
    string Anahtar,
    string OrijinalAd,
    string HesapKodu,
    string StokKodu,
    string StokAdi,
    int KullanimSayisi,
    DateTime SonKullanim,
    string Kaydeden,
    DateTime KayitTarihi);
