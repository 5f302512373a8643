/*
 * Outcome of a connection attempt: a success flag with an optional message, and Tamam as the
 * shared success value.
 */
namespace XmlAktar.Zirve.Ortam;

/// <param name="Mesaj">Kullanıcıya gösterilebilecek kısa sürüm; SQL hata numaraları
/// ve sunucu iletileri bunun kapsamı dışındadır.</param>
public sealed record ZirveBaglantiSonucu(bool Basarili, string? Mesaj)
{
    public static ZirveBaglantiSonucu Tamam { get; } = new(true, null);
}
