namespace XmlAktar.Cekirdek.Hesaplar;

/// <summary>
/// Faturada geçen vergi ve tutarların defterdeki karşılığında hangi
/// hesap koduna gideceği.
/// </summary>
public sealed record HesapKoduAyari
{
    /// <summary>
    /// %20 matrah.
    /// </summary>
    public string Matrah20 { get; init; } = "";

    /// <summary>
    /// %20 KDV.
    /// </summary>
    public string Kdv20 { get; init; } = "";

    /// <summary>
    /// %10 matrah.
    /// </summary>
    public string Matrah10 { get; init; } = "";

    /// <summary>
    /// %10 KDV.
    /// </summary>
    public string Kdv10 { get; init; } = "";

    /// <summary>
    /// %1 matrah.
    /// </summary>
    public string Matrah1 { get; init; } = "";

    /// <summary>
    /// %1 KDV.
    /// </summary>
    public string Kdv1 { get; init; } = "";

    /// <summary>
    /// KDV'siz toplam.
    /// </summary>
    public string KdvsizMatrah { get; init; } = "";

    /// <summary>
    /// ÖİV.
    /// </summary>
    public string Oiv { get; init; } = "";

    /// <summary>
    /// Tevkifat.
    /// </summary>
    public string Tevkifat { get; init; } = "";

    /// <summary>
    /// Yuvarlama farkı.
    /// </summary>
    public string Yuvarlama { get; init; } = "";

    /// <summary>
    /// Kapatılacak hesap.
    /// </summary>
    public string Kapatilacak { get; init; } = "";

    /// <summary>
    /// Hiçbir hesap kodu tanımlanmamış.
    /// </summary>
    public static HesapKoduAyari Bos { get; } = new();
}
