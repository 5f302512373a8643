namespace XmlAktar.Sozlesme.Api;

/// <param name="Tur">Hatanın türü.</param>
/// <param name="Mesaj">Hatanın metni.</param>
/// <param name="YiginIzi">Yığın izi.</param>
/// <param name="Islem">Hatanın oluştuğu işlem.</param>
/// <param name="Surum">Kurulu sürüm.</param>
public record HataRaporuIstegi(string Tur, string Mesaj, string YiginIzi, string Islem, string Surum);
