// Tests for Zirve access (XmlAktar.Zirve): only the rules that run before any server is reached.
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using ReceiptExport;
using XmlAktar.Cekirdek.Faturalar;
using XmlAktar.Zirve;
using XmlAktar.Zirve.Fisler;
using XmlAktar.Zirve.StokEslesme;
using XmlAktar.Zirve.Yedek;

namespace XmlAktar.Tests;

public class ZirveTests
{
	// Every test here must finish without opening a connection.
	private static SqlConnection Sunucusuz() => throw new InvalidOperationException("Sunucuya gidilmemeli.");

	/// <summary>
	/// Rows cover null, empty, a two-digit year, a wrong prefix, a trailing underscore and injected
	/// SQL. All must be refused with the parameter name and shared message before the connection
	/// factory runs.
	/// </summary>
	[Theory]
	[InlineData(null)]
	[InlineData("")]
	[InlineData("ws23")]
	[InlineData("firma2023")]
	[InlineData("zirve2023_")]
	[InlineData("ws2023]; DROP DATABASE x")]
	public async Task ZirveYedek_GecersizVeritabaniAdi_SunucuyaGitmedenReddedilir(string? ad)
	{
		var hata = await Assert.ThrowsAsync<ArgumentException>(() => new ZirveYedek(Sunucusuz).AlAsync(ad!, "/yedek"));
		Assert.Equal("veritabani", hata.ParamName);
		Assert.StartsWith(PaylasilanMesajlar.SqlTanimlayiciGecersiz, hata.Message);
	}

	[Fact]
	public void ZirveYedek_DosyaAdi_KulturdenBagimsizZamanDamgasiTasir()
	{
		var onceki = CultureInfo.CurrentCulture;
		// Thai culture uses the Buddhist calendar, so a culture-bound format would write 2024 as
		// 2567. The name must still carry 2024.
		CultureInfo.CurrentCulture = new CultureInfo("th-TH");
		try
		{
			// The name is the database name, then yyyyMMdd_HHmmss of the given time, then .bak.
			Assert.Equal("ws2024_20240105_093007.bak", ZirveYedek.DosyaAdi("ws2024", new DateTime(2024, 1, 5, 9, 30, 7)));
		}
		finally
		{
			// The culture is restored even if the assertion fails, so other tests on the thread
			// are not affected.
			CultureInfo.CurrentCulture = onceki;
		}
	}

	[Fact]
	public void ConnectionCache_KomutParametreleriSiraylaVeNullDBNullOlarakBaglar()
	{
		// The connection is never opened; building a command and its parameters needs no server.
		using var baglanti = new SqlConnection();
		// A null value must be bound as DBNull.Value, keeping the declared NVarChar size of 11,
		// and parameters keep the order they were passed in.
		using var komut = ConnectionCache.CreateCommand(baglanti, "SELECT 1",
			ConnectionCache.CreateNVarCharParameter("@a", null!, 11),
			ConnectionCache.CreateNVarCharParameter("@b", "x", 20));

		Assert.Same(baglanti, komut.Connection);
		Assert.Equal(["@a", "@b"], komut.Parameters.Cast<SqlParameter>().Select(p => p.ParameterName));
		Assert.Equal((SqlDbType.NVarChar, 11, DBNull.Value), (komut.Parameters[0].SqlDbType, komut.Parameters[0].Size, komut.Parameters[0].Value));
		Assert.Equal("x", komut.Parameters[1].Value);
	}

	/// <summary>
	/// A missing document number or tax number, a 17-character number or a 12-digit tax number each
	/// give false without a query.
	/// </summary>
	[Theory]
	[InlineData(null, "1234567890")]
	[InlineData("ABC2024000000001", null)]
	[InlineData("ABC20240000000012", "1234567890")]
	[InlineData("ABC2024000000001", "123456789012")]
	public async Task MukerrerDenetimi_SiniriAsanAnahtar_SorgusuzYokDoner(string? evrakNo, string? vergiNo)
	{
		Assert.False(await new ZirveHedefProgrami(Sunucusuz).MukerrerMiAsync(evrakNo!, vergiNo!));
	}

	[Fact]
	public async Task ZirveHedefProgrami_BosYaDaUzunKimlik_SorgusuzBulunamaz()
	{
		var program = new ZirveHedefProgrami(Sunucusuz);

		// A blank id and a 12-digit id find no account without a query, and a 21-character account
		// code finds no stock.
		Assert.Null((await program.CariBulAsync(Yon.Alis, "   ")).Kod);
		Assert.Null((await program.CariBulAsync(Yon.Satis, "123456789012")).Kod);
		Assert.Equal((null, null), await program.HesabinStokuAsync(new string('1', 21)));
	}

	[Theory]
	[InlineData(0)]
	[InlineData(13)]
	public async Task FisListesi_GecersizAy_Reddedilir(int ay)
	{
		// Months 0 and 13 are outside 1 to 12 and are refused before any connection.
		await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => new ZirveFisDeposu(Sunucusuz).ListeleAsync(2024, ay));
	}

	[Fact]
	public async Task BosSilmeVeKayitListeleri_SunucuyaGitmez()
	{
		// Empty delete and save lists finish without a connection. A blank firm name makes the
		// mapping store's constructor throw.
		Assert.Equal(0, await new ZirveFisDeposu(Sunucusuz).SilAsync([]));
		var eslesmeler = new StokEslesmeDeposu(Sunucusuz, "FIRMA_GENEL");
		Assert.Equal(0, await eslesmeler.SilAsync([]));
		await eslesmeler.KaydetAsync([], "admin");
		Assert.Throws<ArgumentException>(() => new StokEslesmeDeposu(Sunucusuz, " "));
	}
}
