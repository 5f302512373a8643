namespace XmlAktar.Yerel.Entegrator;

/// <summary>Entegratör türünün kullanıcıya gösterilen adı ve kalıcı ayardan okunması.</summary>
public static class EntegratorAdlari
{
    /// <summary>Türün kullanıcıya gösterilen adı.</summary>
    public static string Ad(EntegratorTuru t) => t switch
    {
        EntegratorTuru.ZirveDonusum => "Zirve Dönüşüm",
        EntegratorTuru.Sovos => "Sovos",
        EntegratorTuru.Mikrogrup => "Mikrogrup Portal",
        EntegratorTuru.Edm => "EDM",
        EntegratorTuru.Uyumsoft => "Uyumsoft",
        EntegratorTuru.Qnb => "QNB eFinans",
        EntegratorTuru.Bilgi => "Bilgi E-Dönüşüm",
        _ => t.ToString(),
    };

    /// <summary>Depoda (kalıcı ayar) saklanan tür adından çıkarır; tanınmıyorsa false.</summary>
    public static bool Oku(string deger, out EntegratorTuru tur)
        => Enum.TryParse(deger, true, out tur) && Enum.IsDefined(tur);
}
