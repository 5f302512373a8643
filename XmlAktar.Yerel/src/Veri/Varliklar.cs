/*
 * The rows of the local database and the two role names. BuroAyari is the single office-settings
 * row (Id 1): licence data, Zirve folder and encrypted SQL password, central-server address, backup
 * root and the customer-code format. Encrypted values are the bytes SifreKasasi returns.
 */
using XmlAktar.Cekirdek.Hesaplar;

namespace XmlAktar.Yerel.Veri;

public static class YerelRoller
{
    public const string Yonetici = "Yonetici";
    public const string Kullanici = "Kullanici";
}

public sealed class Kullanici
{
    public int Id { get; set; }
    public string KullaniciAdi { get; set; } = "";
    public string ParolaHash { get; set; } = "";
    public string Rol { get; set; } = YerelRoller.Kullanici;
    public bool Etkin { get; set; }
    /// <summary>Doğruysa kullanıcı ilk girişte parolasını değiştirmelidir.</summary>
    public bool ParolaDegismeli { get; set; }
}

public sealed class BuroAyari
{
    public int Id { get; set; }
    public string? BuroKodu { get; set; }
    public string? BuroAdi { get; set; }
    public byte[]? CihazAnahtariSifreli { get; set; }
    public string? MerkezAdresi { get; set; }
    public string? ZirveKlasoru { get; set; }
    public byte[]? SqlSifresiSifreli { get; set; }
    public string? YedekKokKlasoru { get; set; }
    /// <summary><see cref="Cekirdek.Hesaplar.CariKoduBicimi"/> üyesinin adı.</summary>
    public string CariKoduBicimi { get; set; } = nameof(Cekirdek.Hesaplar.CariKoduBicimi.NoktaVkn);
    public string CariAlisGrup { get; set; } = "01";
    public string CariSatisGrup { get; set; } = "01";

    /// <summary>Kayıtlı cari kodu ayarı; tanınmayan biçim adı varsayılan biçime düşer.</summary>
    public CariKoduAyari CariKoduAyari() => new(
        Enum.TryParse(CariKoduBicimi, out Cekirdek.Hesaplar.CariKoduBicimi b) && Enum.IsDefined(b) ? b : Cekirdek.Hesaplar.CariKoduAyari.Varsayilan.Bicim,
        CariAlisGrup, CariSatisGrup);
}

/// <summary>Kullanıcı başına bir satır; varsayılanlar GorunumAyarServisi'nin kabul ettiği değerlerdir.</summary>
public sealed class GorunumAyari
{
    public int KullaniciId { get; set; }
    public string Tema { get; set; } = "acik";
    public string Yogunluk { get; set; } = "normal";
    public int MiktarHane { get; set; } = 2;
    public int FiyatHane { get; set; } = 2;
    public bool TekGrupAcik { get; set; }
}

/// <summary>İndirilip hazırlanmış güncelleme paketinin durumu (en çok bir satır).</summary>
public sealed class GuncellemeDurumu
{
    public int Id { get; set; }
    public string? HazirSurum { get; set; }
    public string? Notlar { get; set; }
    public bool Zorunlu { get; set; }
    public DateTimeOffset? UygulamaSonTarihi { get; set; }
    public string? PaketYolu { get; set; }
    public string? Sha256 { get; set; }
    public string? OnaylayanKullanici { get; set; }
    public DateTimeOffset? OnayZamani { get; set; }
}

public sealed class IslemLogu
{
    public int Id { get; set; }
    public int KullaniciId { get; set; }
    public string Firma { get; set; } = "";
    public int Yil { get; set; }
    public DateTimeOffset Zaman { get; set; }
    public string Fatura { get; set; } = "";
    public string Aciklama { get; set; } = "";
    public string? FaturaTuru { get; set; }
    public string? DosyaAdi { get; set; }
}

/// <summary>Firma ve entegratör türü başına bir hesap; Tur, EntegratorTuru üyesinin adıdır.</summary>
public sealed class EntegratorHesabi
{
    public int Id { get; set; }
    public string Firma { get; set; } = "";
    public string Tur { get; set; } = "";
    public string KullaniciAdi { get; set; } = "";
    public byte[] SifreSifreli { get; set; } = [];
    public string? PostaKutusu { get; set; }
    public bool TestOrtami { get; set; }
    public DateTimeOffset Guncelleme { get; set; }
}
