namespace XmlAktar.Guncelleyici;

/// <summary>Sürmekte olan güncelleme işlemi: eski ve yeni sürüm.</summary>
internal sealed record SurenIslem(string EskiSurum, string YeniSurum);
