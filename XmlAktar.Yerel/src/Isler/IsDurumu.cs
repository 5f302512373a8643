namespace XmlAktar.Yerel.Isler;

/// <summary>Uzun bir işin durumu; dışarıya böyle verilir, iç nesne sızdırılmaz.</summary>
public sealed record IsDurumu(string Id, string Tur, string Durum, int Islenen, int Toplam, string? Mesaj, object? Sonuc);
