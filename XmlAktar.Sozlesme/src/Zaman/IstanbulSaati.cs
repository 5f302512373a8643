/*
 * Converts instants to Türkiye local time using a zone that is resolved once, and returns either
 * the local calendar day or a fixed "dd.MM.yyyy HH:mm" text that does not depend on culture.
 */
using System.Globalization;

namespace XmlAktar.Sozlesme.Zaman;

/// <summary>
/// Türkiye saat dilimini çözer ve günü Türkiye saatine göre belirler.
/// Dilim kimliği Europe/Istanbul, yedeği Turkey Standard Time.
/// </summary>
public static class IstanbulSaati
{
    /// <summary>
    /// This runs on the first use of the type; if neither ID is found, the exception surfaces as a
    /// TypeInitializationException.
    /// </summary>
    private static readonly TimeZoneInfo Dilim = Bul();

    private static TimeZoneInfo Bul()
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul");
        }
        catch (TimeZoneNotFoundException)
        {
            // This is the Windows zone ID, tried only when the IANA ID is not found.
            return TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time");
        }
    }

    /// <summary>Anı Türkiye saatine çevirip o günün tarihini verir.</summary>
    public static DateOnly Gun(DateTimeOffset an) => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(an, Dilim).DateTime);

    /// <summary>Şimdiki an için aynı işlem.</summary>
    public static DateOnly Bugun(TimeProvider zaman) => Gun(zaman.GetUtcNow());

    /// <summary>Günlüğe düşecek insan tarafından okunur yerel saat.</summary>
    public static string Goster(DateTimeOffset an) =>
        TimeZoneInfo.ConvertTime(an, Dilim).ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
}
