/*
 * Produces a stable per-machine identifier: the lowercase hex SHA-256 of the Windows MachineGuid,
 * or of the machine name when that registry value can't be read or is blank. It is computed once
 * per process and then reused.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace XmlAktar.Yerel.Lisans;

/// <summary>
/// Bilgisayara özgü, kişisel veri taşımayan kimlik.
/// Windows'un makine kimliğinin (MachineGuid) özetidir; yalnız özet iletilir,
/// özgün değer makineden çıkmaz. Kayıt okunamazsa bilgisayar adı kullanılır.
/// </summary>
[SupportedOSPlatform("windows")]
public static class MakineKimligi
{
    /// <summary>
    /// Lazy's default thread-safe mode runs Uret at most once, even when several threads ask at the
    /// same time.
    /// </summary>
    private static readonly Lazy<string> Onbellek = new(Uret);

    public static string Hesapla() => Onbellek.Value;

    private static string Uret()
    {
        string? ham = null;
        try
        {
            // The 64-bit view is opened explicitly so that a 32-bit process reads the same key and
            // not a redirected one.
            using var taban = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var anahtar = taban.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            ham = anahtar?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException or PlatformNotSupportedException)
        {
            // Kayıt okunamadı; bilgisayar adı yedekte kullanılır.
        }

        if (string.IsNullOrWhiteSpace(ham)) ham = Environment.MachineName;

        // 32 hash bytes become 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ham))).ToLowerInvariant();
    }
}
