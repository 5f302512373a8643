using System;

namespace XmlAktar.Sozlesme.Guncelleme;

/// <param name="EskiSurum">Yükseltilen önceki sürüm.</param>
/// <param name="YeniSurum">Yüklenen yeni sürüm.</param>
/// <param name="Mesaj">Kurulumdaki aşama ya da durum açıklaması.</param>
/// <param name="Zaman">Olayın kaydedildiği an.</param>
public sealed record GuncelleyiciIlerlemesi(string EskiSurum, string YeniSurum, string Mesaj, DateTimeOffset Zaman);
