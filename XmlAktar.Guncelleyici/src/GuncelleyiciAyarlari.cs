/*
 * Holds the options bound from the Guncelleyici section and derives paths from them: the update
 * folder sits under the data root. An empty or whitespace UygulamaKlasoru makes the install folder
 * the parent of the updater's own directory. For example, an exe in a guncelleyici subfolder
 * resolves to the folder above it. DenetimAraligiSn is not clamped here; the loop applies the
 * 10-second floor.
 */
using XmlAktar.Sozlesme.Guncelleme;

namespace XmlAktar.Guncelleyici;

/// <summary>Güncelleyici hizmeti ayarları (appsettings.json → "Guncelleyici").</summary>
public sealed class GuncelleyiciAyarlari
{
    /// <summary>
    /// Program.cs binds the configuration section with this name to the class.
    /// </summary>
    public const string Bolum = "Guncelleyici";

    /// <summary>Uygulamanın kurulu olduğu klasör; boşken güncelleyicinin üst klasörü kullanılır.</summary>
    public string? UygulamaKlasoru { get; set; }

    /// <summary>Veri kökü.</summary>
    public string VeriKlasoru { get; set; } = @"C:\ProgramData\XmlAktar";

    /// <summary>Yerel uç nokta adresi.</summary>
    public string? YerelAdres { get; set; }

    /// <summary>Güncelleme yönergesinin bulunduğu yer (gelen kutusu).</summary>
    public string GuncellemeKlasoru => Path.Combine(VeriKlasoru, GuncelleyiciSozlesmesi.Klasor);

    /// <summary>Uygulamanın kurulu olduğu klasörün tam yolu.</summary>
    public string ProgramKlasoru()
        => !string.IsNullOrWhiteSpace(UygulamaKlasoru)
            ? Path.GetFullPath(UygulamaKlasoru)
            : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));  // exe: <kurulum>/guncelleyici/

    /// <summary>Uygulama hizmetinin adı.</summary>
    public string ServisAdi { get; set; } = "XmlAktarYerel";

    /// <summary>Güncelleme denetim aralığı (saniye); 10'dan kısası 10 sayılır.</summary>
    public int DenetimAraligiSn { get; set; } = 60;

    /// <summary>Hizmeti durdurma süresi (saniye).</summary>
    public int DurdurmaSuresiSn { get; set; } = 90;

    /// <summary>Sağlık denetimi süresi (saniye).</summary>
    public int SaglikSuresiSn { get; set; } = 120;
}
