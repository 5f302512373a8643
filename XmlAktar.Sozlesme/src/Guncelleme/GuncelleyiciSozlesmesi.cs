/*
 * Fixes the folder, file names and progress path that the updater and the application both use,
 * together with shared JSON options and the records for the update result and the updater state.
 */
using System.Text.Json;

namespace XmlAktar.Sozlesme.Guncelleme;

/// <summary>
/// Güncelleyici ile uygulamanın paylaştığı klasör, dosya adları ve JSON ayarları.
/// </summary>
public static class GuncelleyiciSozlesmesi
{
    public const string Klasor = "guncelleme";
    public const string SonucDosyasi = "sonuc.json";
    public const string DurumDosyasi = "guncelleyici.json";
    public const string YedekKlasoru = "yedek";
    /// <summary>
    /// Güncelleyicinin ilerlemesini yazdığı dosya.
    /// </summary>
    public const string IlerlemeDosyasi = "ilerleme.json";

    /// <summary>
    /// İlerleme durumunun okunduğu yol.
    /// </summary>
    public const string IlerlemeYolu = "/guncelleme/ilerleme/durum";

    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively, so both sides
    /// must use these options and no others.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}

/// <summary>
/// Güncelleyicinin sonucu.
/// </summary>
public sealed record GuncellemeSonucu(
    string EskiSurum,
    string YeniSurum,
    bool Basarili,
    string? HataMesaji,
    DateTimeOffset Zaman);

/// <summary>
/// Both fields are nullable, so the record can be written with neither value set.
/// </summary>
public sealed record GuncelleyiciDurumu(string? BasarisizSurum, DateTimeOffset? Zaman);
