namespace XmlAktar.Yerel.Controllers;

/// <summary>Stok satırı güncellemesi.</summary>
public sealed record StokSatirGuncelleme(string HesapKodu, string? StokKodu, string? StokAdi, decimal? Miktar)
{
    /// <summary>Hesap kodu.</summary>
    public string HesapKodu { get; init; } = HesapKodu;

    /// <summary>Stok kodu.</summary>
    public string? StokKodu { get; init; } = StokKodu;

    /// <summary>Stok adı.</summary>
    public string? StokAdi { get; init; } = StokAdi;

    /// <summary>Miktar.</summary>
    public decimal? Miktar { get; init; } = Miktar;
}
