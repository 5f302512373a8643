/*
 * Builds customer/supplier account codes from a direction and a CariKoduAyari. Kalip is the
 * central step: it picks the top code for the direction, validates the group for grouped formats,
 * and returns a prefix plus a digit count. Uret appends a trimmed identity number to that prefix
 * and refuses sequential templates, while Sirali appends a zero-padded running number. Ornek and
 * Onizleme reuse the same template for display, and Onizleme falls back to the default settings
 * when the given settings are rejected.
 */
using System;
using System.Globalization;
using System.Linq;
using XmlAktar.Cekirdek.Faturalar;
using XmlAktar.Cekirdek.Guvenlik;

namespace XmlAktar.Cekirdek.Hesaplar;

/// <summary>
/// Cari kodunu üretir.
/// </summary>
public static class CariKodu
{
    /// <summary>
    /// Cari kodu alanının uzunluğu.
    /// </summary>
    public const int KodBoyu = 20;

    /// <summary>
    /// Grup kodunun en çok kaç haneli olabileceği.
    /// </summary>
    public const int GrupEnCok = 4;

    /// <summary>
    /// Grup kodu geçersizken verilen ileti.
    /// </summary>
    public const string GrupHatasi = "Grup kodu 1-4 haneli rakam olmalıdır.";

    /// <summary>
    /// Purchase invoices get TemelKodlar.CariKoduAlis and all other directions get
    /// TemelKodlar.CariKoduSatis; every prefix built by Kalip starts with this value.
    /// </summary>
    public static string UstKod(Yon yon) =>
        yon == Yon.Alis ? TemelKodlar.CariKoduAlis : TemelKodlar.CariKoduSatis;

    /// <summary>
    /// Kimlik numarasından varsayılan biçimde kodu kurar.
    /// </summary>
    /// <param name="yon">Faturanın yönü.</param>
    /// <param name="kimlikNo">VKN, TCKN ya da yurtdışı VKN.</param>
    /// <returns>Cari kodu.</returns>
    public static string Uret(Yon yon, string kimlikNo) =>
        Uret(yon, kimlikNo, CariKoduAyari.Varsayilan);

    /// <summary>
    /// Kimlik numarasından ayara göre kurulmuş kodu üretir.
    /// </summary>
    public static string Uret(Yon yon, string kimlikNo, CariKoduAyari ayar)
    {
        // Null, empty or whitespace-only identity numbers are rejected before any template is
        // built, so no code ever ends in a bare separator.
        if (string.IsNullOrWhiteSpace(kimlikNo))
        {
            throw new ArgumentException(
                "Sıralı cari kod için kaçıncı fatura olduğu verilmelidir.",
                nameof(kimlikNo));
        }

        // Kalip can throw ArgumentException here when a grouped format has an invalid group for
        // this direction.
        var kalip = Kalip(yon, ayar);

        // A sequential template needs a running number that this overload does not have, so the
        // caller must build the template with Kalip and pass it to Sirali.
        if (kalip.Sirali)
        {
            throw new InvalidOperationException(
                "Bu biçim her faturada farklı kod üretir; Sirali ile alın.");
        }

        // With NoktaVkn and identity " 1234567890 ", the result is the top code, then ".", then
        // "1234567890", because surrounding spaces are trimmed.
        return kalip.Onek + kimlikNo.Trim();
    }

    /// <summary>
    /// Sıra numarasından kodu kurar.
    /// </summary>
    /// <returns>
    /// Sıra, kalıbın hane sayısına sığıyorsa kod; yoksa <c>null</c>.
    /// </returns>
    public static string? Sirali(CariKoduKalibi k, int sira)
    {
        // Invariant culture keeps the digits plain ASCII whatever the current culture is.
        var rakam = sira.ToString(CultureInfo.InvariantCulture);
        // With Hane 4, sira 7 gives the prefix plus "0007", and sira 12345 has 5 digits, which is
        // more than 4, so the result is null instead of a longer code.
        return rakam.Length > k.Hane ? null : k.Onek + rakam.PadLeft(k.Hane, '0');
    }

    /// <summary>
    /// Ayara göre kodun kalıbını kurar.
    /// </summary>
    /// <remarks>
    /// Grup, faturanın yönüne göre ayardan alınır; verilmemişse boş kalır.
    /// </remarks>
    public static CariKoduKalibi Kalip(Yon yon, CariKoduAyari ayar)
    {
        ArgumentNullException.ThrowIfNull(ayar);

        var ust = UstKod(yon);
        // A null group becomes "", which GrupGecerli rejects, so grouped formats then throw, while
        // formats without a group ignore it.
        var grup = (yon == Yon.Alis ? ayar.AlisGrup : ayar.SatisGrup)?.Trim()
                                   ?? "";

        // In grouped formats AraHesap is the prefix without its trailing separator, so for top
        // code U and group 01 the Onek is "U.01." and the AraHesap is "U.01".
        return ayar.Bicim switch
        {
            CariKoduBicimi.NoktaVkn => new(ust + ".", null, 0),
            CariKoduBicimi.NoktaGrupVkn => new(Grup(".", ust, grup) + ".", Grup(".", ust, grup), 0),
            CariKoduBicimi.NoktaSira3 => new(ust + ".", null, 3),
            CariKoduBicimi.NoktaSira4 => new(ust + ".", null, 4),
            CariKoduBicimi.NoktaSira5 => new(ust + ".", null, 5),
            CariKoduBicimi.NoktaGrupSira3 => new(Grup(".", ust, grup) + ".", Grup(".", ust, grup), 3),
            CariKoduBicimi.NoktaGrupSira4 => new(Grup(".", ust, grup) + ".", Grup(".", ust, grup), 4),
            CariKoduBicimi.BoslukVkn => new(ust + " ", null, 0),
            CariKoduBicimi.BoslukGrupVkn => new(Grup(" ", ust, grup) + " ", Grup(" ", ust, grup), 0),
            CariKoduBicimi.BoslukGrupSira4 => new(Grup(" ", ust, grup) + " ", Grup(" ", ust, grup), 4),
            _ => throw new ArgumentOutOfRangeException(nameof(ayar)),
        };
    }

    /// <summary>
    /// Üst kodu ve grubu ayraçla birleştirir.
    /// </summary>
    private static string Grup(string ayrac, string ust, string grup)
    {
        if (!GrupGecerli(grup))
        {
            // The parameter name is "ayar" because the bad group comes from the settings object,
            // not from this method's own arguments.
            throw new ArgumentException(GrupHatasi, "ayar");
        }

        return ust + ayrac + grup;
    }

    /// <summary>
    /// Sıradaki grubu verir.
    /// </summary>
    /// <remarks>
    /// Grubun bir fazlası aynı hane sayısıyla verilir; grup geçersizse ya da
    /// sonraki grup hanesine sığmıyorsa <c>null</c> döner.
    /// </remarks>
    public static string? SonrakiGrup(string grup)
    {
        if (!GrupGecerli(grup))
        {
            return null;
        }

        // The value has at most 4 ASCII digits here, so int.Parse cannot fail or overflow.
        var rakam = (int.Parse(grup, CultureInfo.InvariantCulture) + 1)
            .ToString(CultureInfo.InvariantCulture);

        // "09" becomes "10", "007" becomes "008", and "99" becomes 100, whose 3 digits exceed the
        // original 2, so the result is null.
        return rakam.Length > grup.Length ? null : rakam.PadLeft(grup.Length, '0');
    }

    /// <summary>
    /// Ayarın, verilen yönün grubu değiştirilmiş kopyası.
    /// </summary>
    public static CariKoduAyari GrupIle(CariKoduAyari ayar, Yon yon, string grup) =>
        yon == Yon.Alis
            ? ayar with { AlisGrup = grup }
            : ayar with { SatisGrup = grup };

    /// <summary>
    /// Grup kodu kullanılabilir mi.
    /// </summary>
    public static bool GrupGecerli(string? grup) =>
        !string.IsNullOrEmpty(grup) && grup.Length <= GrupEnCok && grup.All(char.IsAsciiDigit);

    /// <summary>
    /// Arayüzde gösterilecek örnek cari kodunu üretir; sıralı biçimlerde
    /// ilk sıra kullanılır.
    /// </summary>
    public static string Ornek(Yon yon, CariKoduAyari ayar)
    {
        var kalip = Kalip(yon, ayar);
        // Sirali cannot return null here, because "1" fits any template whose Hane is at least 1.
        return kalip.Sirali ? Sirali(kalip, 1)! : kalip.Onek + KimlikNo.Ornek;
    }

    /// <summary>
    /// Arayüzde gösterilen önizleme kodunu üretir.
    /// </summary>
    /// <remarks>
    /// Ayar geçersizse varsayılan ayarla kurulur.
    /// </remarks>
    public static string Onizleme(Yon yon, string kimlikNo, CariKoduAyari ayar)
    {
        CariKoduKalibi kalip;
        try
        {
            kalip = Kalip(yon, ayar);
        }
        catch (ArgumentException)
        {
            // ArgumentNullException and ArgumentOutOfRangeException both derive from
            // ArgumentException, so null settings and unknown formats also fall back to the
            // default.
            kalip = Kalip(yon, CariKoduAyari.Varsayilan);
        }

        // Sequential templates show the first number padded to their Hane, as Ornek does, so a
        // 3-digit format previews "001".
        return kalip.Sirali
            ? Sirali(kalip, 1)!
            : kalip.Onek + kimlikNo.Trim();
    }

    /// <summary>
    /// Yöne göre ara hesabın adı.
    /// </summary>
    public static string AraHesapAdi(Yon yon) =>
        yon == Yon.Alis ? TemelKodlar.CariGrupAlis : TemelKodlar.CariGrupSatis;

    /// <summary>
    /// Birden fazla cari için aynı kodun bulunduğunu bildiren ileti.
    /// </summary>
    public static string BirdenFazlaUyarisi(string kod) =>
        kod + " kodlu birden fazla cari bulunduğu için faturadaki bağıntı bulunamadı.";

    /// <summary>
    /// Ünvanın ilk 49 karakterini verir; ünvan yoksa boş.
    /// </summary>
    public static string Ad(string? unvan) =>
        unvan is { Length: > 49 } u ? u[..49] : unvan ?? "";
}
