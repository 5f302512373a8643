using System;

namespace XmlAktar.Sozlesme.Api;

/// <param name="BuroKodu">Lisans anahtarının bağlı olduğu Büro'nun kodu.</param>
/// <param name="BuroAdi">Büro'nun adı.</param>
/// <param name="AbonelikBitis">Abonelik bitiş tarihi.</param>
/// <param name="CihazAnahtari">Cihaz anahtarı.</param>
public record EtkinlestirmeYaniti(string BuroKodu, string BuroAdi, DateOnly AbonelikBitis, string CihazAnahtari);
