/*
 * Encrypts the SQL password with Windows DPAPI in machine scope, adding a fixed entropy value.
 * Decryption tries machine scope first and then current-user scope, and returns null for empty
 * data or data that neither scope can decrypt. Temporary plaintext byte buffers are zeroed after
 * use.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace XmlAktar.Yerel.Guvenlik;

/// <summary>
/// SQL sunucu parolasını diskte açık tutmamak için Windows DPAPI kasası.
///
/// Şifreleme makine kapsamında yapılır; çözerken önce makine, sonra kullanıcı kapsamı denenir.
/// Ek olarak uygulamaya özel bir entropi değeri kullanılır.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SifreKasasi
{
    /// <summary>Uygulamaya özel ek maske; tüm şifrelenmiş değerler için sabittir.</summary>
    private static readonly byte[] Entropi = Encoding.UTF8.GetBytes("XmlAktar.Yerel");

    /// <summary>Açık parolayı saklamak için şifreler.</summary>
    public byte[] Sifrele(string acik)
    {
        ArgumentNullException.ThrowIfNull(acik);
        byte[] ham = Encoding.UTF8.GetBytes(acik);
        try
        {
            return ProtectedData.Protect(ham, Entropi, DataProtectionScope.LocalMachine);
        }
        finally
        {
            // The UTF-8 copy is zeroed in finally, even if Protect throws; the caller's string
            // itself stays in memory.
            CryptographicOperations.ZeroMemory(ham);
        }
    }

    /// <summary>Şifrelenmiş değeri çözer; veri yoksa/bozuksa null döner.</summary>
    public string? Coz(byte[]? sifreli)
    {
        if (sifreli is null || sifreli.Length == 0)
        {
            return null;
        }

        // Falls back to current-user scope for values protected under that scope, and returns null
        // if both attempts fail.
        return CozKapsamla(sifreli, DataProtectionScope.LocalMachine)
               ?? CozKapsamla(sifreli, DataProtectionScope.CurrentUser);
    }

    private static string? CozKapsamla(byte[] sifreli, DataProtectionScope kapsam)
    {
        try
        {
            byte[] ham = ProtectedData.Unprotect(sifreli, Entropi, kapsam);
            try
            {
                return Encoding.UTF8.GetString(ham);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(ham);
            }
        }
        catch (CryptographicException)
        {
            // Only CryptographicException is turned into null; other exceptions propagate to the
            // caller.
            return null;
        }
    }
}
