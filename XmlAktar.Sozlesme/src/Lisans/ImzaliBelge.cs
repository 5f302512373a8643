namespace XmlAktar.Sozlesme.Lisans;

/// <summary>
/// İmzalanmış lisans belgesi zarfı. İmzalı ayrıntı düz metin JSON olarak taşınır: aynı
/// nesneyi iki taraf da serileştirince baytı tutmayabiliyor.
/// </summary>
public record ImzaliBelge(string BelgeJson, string Imza);
