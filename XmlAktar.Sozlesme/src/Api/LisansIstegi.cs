namespace XmlAktar.Sozlesme.Api;

/// <param name="MakineKimligi">Makine kimliği.</param>
/// <param name="KuruluSurum">Kurulu sürüm.</param>
public record LisansIstegi(string MakineKimligi, string KuruluSurum);
