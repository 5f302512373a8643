/*
 * The "Yerel" configuration section. VeriKlasoru holds the database, the data-protection keys,
 * lisans.json and the update packages; VeriKlasorunuDogrula refuses a folder that is blank or not
 * an absolute path before anything under it is opened.
 */
namespace XmlAktar.Yerel;

public sealed class YerelAyarlari
{
    /// <summary>Yerel veri klasörü; güncelleyicinin varsayılanıyla aynıdır.</summary>
    public string VeriKlasoru { get; set; } = @"C:\ProgramData\XmlAktar";

    /// <summary>Büro ayarında adres yoksa kullanılan Merkezi Sunucu adresi.</summary>
    public string MerkezAdresi { get; set; } = "http://127.0.0.1:5300";

    /// <summary>Görünüm sürecinin yolu; boşsa uygulama klasöründeki <c>XmlAktar.GorunumSureci.exe</c>.</summary>
    public string? GorunumSureciYolu { get; set; }

    public int GorunumZamanAsimiSn { get; set; } = 30;

    public bool LisansYenileyiciEtkin { get; set; } = true;

    /// <summary>Lisans sorgusunun saat cinsinden aralığı.</summary>
    public int LisansSorguSaat { get; set; } = 6;

    public bool SurumDenetleyiciEtkin { get; set; } = true;

    /// <summary>Veri klasörü boşsa ya da tam yol değilse <see cref="InvalidOperationException"/>.</summary>
    public static void VeriKlasorunuDogrula(string? veriKlasoru)
    {
        if (string.IsNullOrWhiteSpace(veriKlasoru))
            throw new InvalidOperationException("Veri klasörü ayarı (Yerel:VeriKlasoru) boş.");
        if (!Path.IsPathFullyQualified(veriKlasoru))
            throw new InvalidOperationException($"Veri klasörü ayarı (Yerel:VeriKlasoru) tam bir yol olmalıdır: {veriKlasoru}");
    }
}
