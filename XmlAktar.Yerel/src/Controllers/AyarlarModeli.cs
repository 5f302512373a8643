/*
 * View model for the settings page. It carries the folder, server and backup values, a status text
 * in place of the stored SQL password, an optional validation error and the listening addresses.
 */
using XmlAktar.Yerel.Calisma;

namespace XmlAktar.Yerel.Controllers;

/// <summary>
/// SQL şifresi sayfaya geri yazılmaz: girildiyse kaydedilirken şifrelenir,
/// boşsa mevcut şifreli değere dokunulmaz.
/// </summary>
public sealed class AyarlarModeli
{
    public string ZirveKlasoru { get; set; } = null!;

    public string SqlSifresiDurumu { get; set; } = "";
    /// <summary>
    /// Input only: the controller clears it before re-rendering and saves it only when it is
    /// non-empty.
    /// </summary>
    public string? SqlSifresi { get; set; }

    /// <summary>Merkezi Sunucu adresi (http:// ya da https://). Gerekmiyorsa boş.</summary>
    public string? MerkezAdresi { get; set; }

    /// <summary>Yedek kök klasörü. Boş bırakılabilir.</summary>
    public string? YedekKokKlasoru { get; set; }

    /// <summary>Doğrulama hatası; varsa sayfada gösterilir.</summary>
    public string? Hata { get; set; }

    /// <summary>Sunucunun dinlediği adresler.</summary>
    public AgErisimBilgisi Ag { get; set; } = null!;
}
