/*
 * Decides whether an invoice is listed for a company and year. It returns either a fixed rejection
 * message or the directions the invoice takes for that company, with tax amounts cleared when
 * nothing beyond the total is payable.
 */
namespace XmlAktar.Cekirdek.Faturalar;

public static class FaturaKabul
{
	public const string IadeRed = "iade faturası olduğu için alınmadı";
	public const string FirmaRed = "Fatura giriş yapılan firmaya ait olmadığı için listeye alınmadı";
	public const string YilRed = "Fatura tarihi ile giriş yapılan firma yılı farklı olduğu için listeye alınmadı";
	public const string ParaBirimiRed = "Fatura para birimi 'TL' olmadığı için listeye alınmadı";

	public static KabulSonucu Degerlendir(
		Fatura fatura,
		FirmaKimligi firma,
		int yil)
	{
		// The checks run in a fixed order and the first failure gives the reason.
		if (fatura.Tur == "IADE" || fatura.Tur == "IADEFATURASI")
			return Red(fatura, IadeRed);

		// One matcher serves both parties. The invoice passes this check if the company is the
		// buyer, the seller or both.
		var aliciUyeli = FirmayaAitMi(fatura.Alici.KimlikNo, firma);
		var saticiUyeli = FirmayaAitMi(fatura.Satici.KimlikNo, firma);
		if (!aliciUyeli && !saticiUyeli)
			return Red(fatura, FirmaRed);

		if (fatura.Tarih.Year != yil)
			return Red(fatura, YilRed);

		// A null currency is rejected too, because only the exact string TL passes.
		if (fatura.ParaBirimi != "TL")
			return Red(fatura, ParaBirimiRed);

		// A buyer match adds Alis and a seller match adds Satis. If the company is on both sides,
		// both are added, in that order.
		var yonler = new List<Yon>(2);
		if (aliciUyeli) yonler.Add(Yon.Alis);
		if (saticiUyeli) yonler.Add(Yon.Satis);

		// When both amounts are 118, the tax amounts are set to zero on a copy and KdvsizMatrah
		// becomes 118.
		if (fatura.ToplamOdenecek == fatura.ToplamTutar)
		{
			fatura = fatura with
			{
				Kdv1Tutar = 0m,
				Kdv10Tutar = 0m,
				Kdv20Tutar = 0m,
				OivTutar = 0m,
				TevkifatTutar = 0m,
				ToplamVergi = 0m,
				KdvsizMatrah = fatura.ToplamOdenecek
			};
		}

		return new KabulSonucu(true, null, yonler, fatura);
	}

	private static KabulSonucu Red(Fatura fatura, string neden) => new(false, neden, [], fatura);

	/// <summary>
	/// A match needs exact ordinal equality with a tax or VAT number that is not blank, so a blank
	/// company number never matches.
	/// </summary>
	private static bool FirmayaAitMi(string? kimlikNo, FirmaKimligi firma) =>
		kimlikNo is not null &&
		((!string.IsNullOrWhiteSpace(firma.VergiNo) && string.Equals(kimlikNo, firma.VergiNo, StringComparison.Ordinal)) ||
		 (!string.IsNullOrWhiteSpace(firma.VatNo) && string.Equals(kimlikNo, firma.VatNo, StringComparison.Ordinal)));
}
