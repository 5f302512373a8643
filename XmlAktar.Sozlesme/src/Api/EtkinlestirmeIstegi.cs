namespace XmlAktar.Sozlesme.Api;

/// <param name="LisansAnahtari">Kullanıcının yazılım içine yazdığı lisans anahtarı.</param>
/// <param name="MakineKimligi">Makine kimliği.</param>
/// <param name="CihazAdi">Cihazın kullanıcıya gösterilen adı.</param>
/// <param name="KuruluSurum">Kurulu sürüm.</param>
public record EtkinlestirmeIstegi(string LisansAnahtari, string MakineKimligi, string CihazAdi, string KuruluSurum);
