using System.Net;

namespace XmlAktar.Yerel.Merkez;

/// <summary>
/// Merkezi Sunucu çağrısının sonucu. <see cref="Ulasilamadi"/> doğruysa istek sunucuya ulaşmamıştır ve
/// açıklama <see cref="Mesaj"/>'dadır.
/// </summary>
public sealed record MerkezYaniti<T>(bool Ulasilamadi, HttpStatusCode? Durum, T? Veri, string? HataKodu, string? Mesaj)
{
    /// <summary>Sunucuya ulaşıldı ve 2xx durum kodu döndü.</summary>
    public bool Basarili => !Ulasilamadi && Durum is { } d && (int)d >= 200 && (int)d < 300;
}
