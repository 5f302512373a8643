/*
 * Stands for the two voucher queries used by ZirveFisDeposu. They name Zirve's voucher tables,
 * which stand only in the hidden string table, so neither text is part of this source and each
 * member throws a NotSupportedException saying so.
 */
namespace XmlAktar.Zirve.Sql;

internal static class Sorgular
{
    private static NotSupportedException Yok(string ad) =>
        new($"Zirve fiş sorgusu {ad} bu kaynak kodunun parçası değil (tablo adları gizli metin tablosundadır).");

    /// <summary>@Yil ve isteğe bağlı @Ay ile fiş listesi.</summary>
    public static string FisListele => throw Yok(nameof(FisListele));

    /// <summary>@Refno fişini hareketleriyle siler; @SilinenHarSayisi çıkışı.</summary>
    public static string FisSilHarIleTopluca => throw Yok(nameof(FisSilHarIleTopluca));
}
