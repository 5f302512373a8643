namespace XmlAktar.Sozlesme.Api;

/// <param name="Hata">Kullanıcı-tarafı hata özeti.</param>
public record HataYaniti(string Hata);
