namespace XmlAktar.Sozlesme.Api;

/// <param name="EskiSurum">Yükseltilen önceki sürüm.</param>
/// <param name="YeniSurum">Yüklenen yeni sürüm.</param>
/// <param name="Basarili">Kurulumun başarıyla tamamlandığı.</param>
/// <param name="HataMesaji">Başarısız kurulumdaki hata açıklaması.</param>
public record GuncellemeRaporuIstegi(string EskiSurum, string YeniSurum, bool Basarili, string HataMesaji);
