namespace XmlAktar.Zirve.StokEslesme;

/// <summary>Zirve stok eşleme anahtarı + hedefi.</summary>
public sealed record StokEslesmeKaydi(
    string GelenGiden,
    string KarsiVkn,
    string AnahtarTuru,
    string Anahtar,
    string OrijinalAd,
    string HesapKodu,
    string StokKodu,
    string StokAdi);
