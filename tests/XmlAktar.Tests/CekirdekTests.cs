// Tests for the core (XmlAktar.Cekirdek): reading UBL-TR, acceptance, checks, voucher drafts, customer codes,
// stock lines and the transfer service against a test double of the target program.
using System.Text;
using XmlAktar.Cekirdek;
using XmlAktar.Cekirdek.Aktarim;
using XmlAktar.Cekirdek.Faturalar;
using XmlAktar.Cekirdek.Fisler;
using XmlAktar.Cekirdek.Hedef;
using XmlAktar.Cekirdek.Hesaplar;
using XmlAktar.Cekirdek.Kontroller;
using XmlAktar.Cekirdek.Stok;
using XmlAktar.Cekirdek.Ubl;

namespace XmlAktar.Tests;

/// <summary>
/// Most tests read the same fixture invoice and check its parsed values, the voucher drafts built
/// from it, and the transfer service writing them into SahteHedef.
/// </summary>
public class CekirdekTests
{
	/// <summary>
	/// Resolved from the test output folder, so fatura.xml must be copied there under Veri.
	/// </summary>
	internal static readonly string FaturaYolu = Path.Combine(AppContext.BaseDirectory, "Veri", "fatura.xml");

	/// <summary>
	/// Each code is distinct, so tests can tell voucher lines apart by account; SahteHedef also
	/// returns this set as the target's own account codes.
	/// </summary>
	private static readonly HesapKoduAyari Kodlar = new()
	{
		Matrah20 = "153.20", Kdv20 = "191.20", Matrah10 = "153.10", Kdv10 = "191.10", Matrah1 = "153.01",
		Kdv1 = "191.01", Oiv = "770.01", Tevkifat = "360.01", Yuvarlama = "646.01", Kapatilacak = "329.01",
	};

	private static Fatura Oku() => UblOkuyucu.Oku(FaturaYolu);

	/// <summary>
	/// The default customer code is the seller's tax number under 320, which is what the NoktaVkn
	/// format gives for a purchase. Passing "" leaves the customer account unassigned.
	/// </summary>
	private static HesapAtamasi Atama(string cari = "320.1111111111") => new(Kodlar, cari);

	[Fact]
	public void UblOkuyucu_VergileriTevkifatiTaraflariVeSatirlariOkur()
	{
		Fatura f = Oku();

		Assert.Equal(("ABC2025000000001", new DateOnly(2025, 3, 15), "TL"), (f.FaturaNo, f.Tarih, f.ParaBirimi));
		// The totals reconcile: taxes 100 + 20 + 1 + 5 = 126, minus 50 withholding, give 76; 800 +
		// 76 + 0.40 rounding = 876.40 payable.
		Assert.Equal((800m, 876.40m, 76m, 10m, 0.40m), (f.ToplamTutar, f.ToplamOdenecek, f.ToplamVergi!.Value, f.Iskonto!.Value, f.Yuvarlama!.Value));
		// Each rate's amount is its base times the rate: 500 × 20% = 100, 200 × 10% = 20, 100 × 1%
		// = 1.
		Assert.Equal((100m, 500m, 20m, 200m, 1m, 100m), (f.Kdv20Tutar, f.Kdv20Matrah, f.Kdv10Tutar, f.Kdv10Matrah, f.Kdv1Tutar, f.Kdv1Matrah));
		Assert.Equal((5m, 50m, 50m, 50m), (f.OivTutar, f.OivMatrah, f.TevkifatTutar!.Value, f.TevkifatYuzde!.Value));
		Assert.Equal(new Taraf("1111111111", "Satıcı Ticaret A.Ş."), f.Satici);
		Assert.Equal(new Taraf("22222222222", "Ali Veli"), f.Alici);
		Assert.Equal(4, f.VergiAltToplamlari.Count);
		Assert.Equal("KDV %20", f.VergiAltToplamlari[0].Ad);
		Assert.Equal("603", Assert.Single(f.FaturaTevkifatlari).Kod);
		Assert.Empty(f.SatirTevkifatlari);

		Assert.Equal(3, f.Satirlar.Count);
		Assert.Equal(("A1", 500m, "Renkli"), (f.Satirlar[0].SaticiUrunKodu, f.Satirlar[0].Tutar, f.Satirlar[0].Aciklama));
		Assert.Null(f.Satirlar[1].SaticiUrunKodu);
		Assert.EndsWith("Hizmet", f.Satirlar[1].MalHizmet);
		// Two reads of the same file are equal by content.
		Assert.Equal(f, Oku());
	}

	/// <summary>
	/// In order: XML that does not parse, a root other than Invoice, a missing invoice ID, and a
	/// date not in ISO form.
	/// </summary>
	[Theory]
	[InlineData("<Invoice><cbc:ID>1</Invoice>")]
	[InlineData("<CreditNote xmlns='urn:x'><ID>1</ID></CreditNote>")]
	[InlineData("<Invoice xmlns:cbc='urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2'><cbc:IssueDate>2025-01-01</cbc:IssueDate></Invoice>")]
	[InlineData("<Invoice xmlns:cbc='urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2'><cbc:ID>1</cbc:ID><cbc:IssueDate>01.01.2025</cbc:IssueDate></Invoice>")]
	public void UblOkuyucu_BozukXmlKokVeyaEksikAlan_FaturaOkumaHatasi(string xml)
	{
		Assert.Throws<FaturaOkumaHatasi>(() => UblOkuyucu.Oku(new MemoryStream(Encoding.UTF8.GetBytes(xml)), "x.xml"));
	}

	/// <summary>
	/// The fixture's buyer gives a purchase, its seller a sale, an unrelated tax number is refused
	/// as another firm, and year 2024 is refused because the invoice is dated 2025.
	/// </summary>
	[Theory]
	[InlineData("22222222222", 2025, null)]
	[InlineData("1111111111", 2025, null)]
	[InlineData("3333333333", 2025, FaturaKabul.FirmaRed)]
	[InlineData("22222222222", 2024, FaturaKabul.YilRed)]
	public void FaturaKabul_FirmaVeYilaGoreKabulVeyaRed(string vergiNo, int yil, string? red)
	{
		KabulSonucu k = FaturaKabul.Degerlendir(Oku(), new FirmaKimligi(vergiNo, ""), yil);

		Assert.Equal((red is null, red), (k.Kabul, k.RedNedeni));
		if (red is null) Assert.Equal(vergiNo == "1111111111" ? Yon.Satis : Yon.Alis, Assert.Single(k.Yonler));
	}

	[Fact]
	public void FaturaKontrolu_EksikHesaplariVeUzunNumarayiToplar()
	{
		Fatura f = Oku();
		// An empty result means the invoice passes every check.
		Assert.Equal("", FaturaKontrolu.Kontrol(f, Yon.Alis, Atama(), 2025, false));

		// A 17-digit number, year 2024, empty 10% VAT and OIV accounts and an empty customer code
		// should each add their own warning, while the 20% VAT account is still set.
		string hatalar = FaturaKontrolu.Kontrol(f with { FaturaNo = new string('9', 17) }, Yon.Alis,
			new HesapAtamasi(Kodlar with { Kdv10 = "", Oiv = "" }, ""), 2024, false)!;
		foreach (var beklenen in new[] { Uyarilar.Kdv10HesapYok(), Uyarilar.OivHesapYok(), Uyarilar.CariHesapYok(), Uyarilar.YilDisiTarih(), Uyarilar.FaturaNoUzun() })
			Assert.Contains(beklenen, hatalar);
		Assert.DoesNotContain(Uyarilar.Kdv20HesapYok(), hatalar);
		// Opening a customer account makes the missing customer code acceptable.
		Assert.DoesNotContain(Uyarilar.CariHesapYok(), FaturaKontrolu.Kontrol(f, Yon.Alis, Atama(""), 2025, true));
	}

	[Fact]
	public void AnaFisOlusturucu_DengeliFisVeTekFis()
	{
		FisTaslagi fis = AnaFisOlusturucu.Olustur(Oku(), Yon.Alis, Atama());

		Assert.True(AnaFisOlusturucu.DengeliMi(fis));
		// Debits are the three bases, four taxes and 0.40 rounding: 800 + 126 + 0.40 = 926.40.
		// Credits are the 50 withholding plus 876.40 to the supplier.
		Assert.Equal(926.40m, fis.BorcToplami);
		Assert.Equal(new[] { "153.20", "191.20", "153.10", "191.10", "153.01", "191.01", "770.01", "646.01", "360.01", "320.1111111111" },
			fis.Satirlar.Select(s => s.HesapKodu));
		FisSatiri cari = fis.Satirlar[^1];
		Assert.Equal((FisTarafi.Alacak, 876.40m, "ABC2025000000001", "1111111111"), (cari.Taraf, cari.Tutar, cari.EvrakNo, cari.VergiNo));

		// Merging the same ten-line voucher twice doubles both the line count and the totals.
		FisTaslagi tek = AnaFisOlusturucu.TekFis([fis, fis]);
		Assert.Equal((20, 1852.80m, 1852.80m), (tek.Satirlar.Count, tek.BorcToplami, tek.AlacakToplami));
	}

	/// <summary>
	/// Sequence formats pad the number 7 to their width; tax-number formats trim the spaces from "
	/// 1111111111 ". Purchases use 320 and sales 120, and only the group formats report an
	/// intermediate account.
	/// </summary>
	[Theory]
	[InlineData(CariKoduBicimi.NoktaVkn, Yon.Alis, "320.1111111111", null)]
	[InlineData(CariKoduBicimi.BoslukGrupVkn, Yon.Satis, "120 05 1111111111", "120 05")]
	[InlineData(CariKoduBicimi.NoktaSira4, Yon.Satis, "120.0007", null)]
	[InlineData(CariKoduBicimi.NoktaGrupSira3, Yon.Alis, "320.05.007", "320.05")]
	public void CariKodu_SiraliVergiNumarali(CariKoduBicimi bicim, Yon yon, string beklenen, string? araHesap)
	{
		var ayar = new CariKoduAyari(bicim, "05", "05");
		CariKoduKalibi kalip = CariKodu.Kalip(yon, ayar);

		Assert.Equal(beklenen, kalip.Sirali ? CariKodu.Sirali(kalip, 7) : CariKodu.Uret(yon, " 1111111111 ", ayar));
		Assert.Equal(araHesap, kalip.AraHesap);
	}

	[Fact]
	public void CariKodu_GecersizGrupVeTasanSira()
	{
		// A five-character group is refused; a sequence format cannot build a code from a tax
		// number; 1000 does not fit three digits; the group after 09 is 10 and 99 has none.
		Assert.Throws<ArgumentException>(() => CariKodu.Kalip(Yon.Alis, new CariKoduAyari(CariKoduBicimi.NoktaGrupVkn, "12345")));
		Assert.Throws<InvalidOperationException>(() => CariKodu.Uret(Yon.Alis, "1", new CariKoduAyari(CariKoduBicimi.NoktaSira3)));
		Assert.Null(CariKodu.Sirali(CariKodu.Kalip(Yon.Alis, new CariKoduAyari(CariKoduBicimi.NoktaSira3)), 1000));
		Assert.Equal("10", CariKodu.SonrakiGrup("09"));
		Assert.Null(CariKodu.SonrakiGrup("99"));
	}

	[Fact]
	public async Task StokSatirlari_DengeliUretilirVeHesaplariAtanir()
	{
		Fatura f = Oku();
		var satirlar = StokSatirUretici.Uret(f, Yon.Alis).ToList();

		// Three item lines, four tax lines, rounding, withholding, then the closing line that
		// credits the whole payable amount.
		Assert.Equal(new[] { StokSatirTuru.MalHizmet, StokSatirTuru.MalHizmet, StokSatirTuru.MalHizmet, StokSatirTuru.Vergi, StokSatirTuru.Vergi,
			StokSatirTuru.Vergi, StokSatirTuru.Vergi, StokSatirTuru.Yuvarlama, StokSatirTuru.Tevkifat, StokSatirTuru.Kapatma }, satirlar.Select(s => s.Tur));
		Assert.Equal(satirlar.Sum(s => s.Borc ?? 0), satirlar.Sum(s => s.Alacak ?? 0));
		Assert.Equal((876.40m, StokSatirUretici.KapatmaMetni), (satirlar[^1].Alacak!.Value, satirlar[^1].MalHizmet));

		// The search reports 320.9 with its flag set, so the closing line takes 320.9 along with
		// the several-matches warning.
		await StokHesapAtayici.AtaAsync(satirlar, Yon.Alis, Kodlar, HesapKoduAyari.Bos,
			kimlik => Task.FromResult(new CariAramaSonucu("320.9", "Satıcı", true)), kapatmaKullan: true, hesapPlaniOlustur: false);

		// The fourth tax line gets no account from these settings.
		Assert.Equal(new[] { "191.20", "191.10", "191.01", null }, satirlar.Where(s => s.Tur == StokSatirTuru.Vergi).Select(s => s.HesapKodu));
		Assert.Equal(("320.9", CariKodu.BirdenFazlaUyarisi("320.9")), (satirlar[^1].HesapKodu, satirlar[^1].Uyari));
		Assert.Equal("646.01", satirlar.Single(s => s.Tur == StokSatirTuru.Yuvarlama).HesapKodu);

		// Without a match and without the closing account, a new customer code is made when asked.
		await StokHesapAtayici.AtaAsync(satirlar, Yon.Alis, Kodlar, Kodlar,
			_ => Task.FromResult(new CariAramaSonucu("", "", false)), kapatmaKullan: false, hesapPlaniOlustur: true);
		Assert.Equal(("320.1111111111", true), (satirlar[^1].HesapKodu, satirlar[^1].AcilacakCari));
		// Using the closing account and creating chart accounts together is refused, as in the
		// test at the end.
		await Assert.ThrowsAsync<ArgumentException>(() => StokHesapAtayici.AtaAsync(satirlar, Yon.Alis, Kodlar, Kodlar, _ => null!, true, true));
	}

	[Fact]
	public async Task AktarimServisi_EslestirirVeAktarir()
	{
		var hedef = new SahteHedef();
		var servis = new AktarimServisi(hedef, 2025);
		Fatura f = Oku();

		EslestirmeSonucu e = Assert.Single(await servis.EslestirAsync([(f, Yon.Alis)], new AktarimSecenekleri()));
		// SahteHedef finds 320.5 for the seller's tax number, and the empty Kontrol means no
		// warnings.
		Assert.Equal(("320.5", "", "Satıcı", false), (e.Atama.CariKodu, e.Kontrol, e.CariAdi, e.AcilacakCari));

		FaturaAktarimSonucu r = Assert.Single(await servis.AnaAktarAsync([(f, Yon.Alis, e.Atama)], new AktarimSecenekleri()));
		// The invoice is identified by its file path.
		Assert.Equal((FaturaYolu, "OK"), (r.FaturaKimligi, r.KayitDurumu));
		FisTaslagi yazilan = Assert.Single(hedef.Yazilanlar);
		Assert.True(AnaFisOlusturucu.DengeliMi(yazilan));

		// The same invoice again is a duplicate in the target.
		hedef.Mukerrer = true;
		Assert.Equal(AktarimServisi.MukerrerAna, (await servis.AnaAktarAsync([(f, Yon.Alis, e.Atama)], new AktarimSecenekleri()))[0].KayitDurumu);
	}

	[Fact]
	public async Task AktarimServisi_TekFisteBirYazmaVeCariAcilir()
	{
		var hedef = new SahteHedef();
		Fatura f = Oku();
		Fatura ikinci = f with { DosyaYolu = "ikinci.xml", FaturaNo = "ABC2025000000002" };

		var sonuclar = await new AktarimServisi(hedef, 2025).AnaAktarAsync(
			[(f, Yon.Alis, Atama("")), (ikinci, Yon.Alis, Atama()), (f, Yon.Alis, Atama())], new AktarimSecenekleri(HesapPlaniOlustur: true, TekFis: true));

		// The third entry repeats the first invoice. It is reported as a duplicate although
		// SahteHedef.Mukerrer is false, so the duplicate is caught within the batch.
		Assert.Equal(new[] { "OK", "OK", AktarimServisi.MukerrerAna }, sonuclar.Select(s => s.KayitDurumu));
		Assert.Equal("320.1111111111 cari hesabı açıldı", sonuclar[0].Log);
		FisTaslagi tek = Assert.Single(hedef.Yazilanlar);
		// Both invoices go into one voucher: 10 + 10 lines and credits of 2 × 926.40.
		Assert.Equal((20, 1852.80m), (tek.Satirlar.Count, tek.AlacakToplami));
		// Both supplier credits use the account opened for the first invoice.
		Assert.Equal(new[] { "320.1111111111", "320.1111111111" }, tek.Satirlar.Where(s => s.Tutar == 876.40m).Select(s => s.HesapKodu));
	}

	/// <summary>
	/// A failed write is reported with its message. The message "kayıt zaten var" is reported as a
	/// duplicate instead, and single-voucher mode gives the same status.
	/// </summary>
	[Theory]
	[InlineData("bağlantı koptu", false, "Fiş kaydı başarısız: bağlantı koptu")]
	[InlineData("kayıt zaten var", false, AktarimServisi.MukerrerAna)]
	[InlineData("bağlantı koptu", true, "Fiş kaydı başarısız: bağlantı koptu")]
	public async Task AktarimServisi_YazmaHatasi(string hata, bool tekFis, string durum)
	{
		var hedef = new SahteHedef { YazmaHatasi = hata };

		var sonuclar = await new AktarimServisi(hedef, 2025).AnaAktarAsync([(Oku(), Yon.Alis, Atama())], new AktarimSecenekleri(TekFis: tekFis));

		Assert.Equal(durum, sonuclar[0].KayitDurumu);
	}

	[Fact]
	public async Task AktarimServisi_StokFisiTekFisteYazilir()
	{
		var hedef = new SahteHedef();
		Fatura f = Oku();
		var satirlar = StokSatirUretici.Uret(f, Yon.Alis).ToList();
		// Lines the producer left without an account get 153.01, so every line has one before
		// writing.
		foreach (var s in satirlar) s.HesapKodu ??= "153.01";
		var faturalar = new Dictionary<string, (Fatura, Yon)> { [f.DosyaYolu] = (f, Yon.Alis) };

		var sonuclar = await new AktarimServisi(hedef, 2025).StokAktarAsync(satirlar, faturalar, new AktarimSecenekleri(TekFis: true));

		Assert.Equal("OK", Assert.Single(sonuclar).KayitDurumu);
		Assert.All(satirlar, s => Assert.Equal("OK", s.Sonuc));
		FisTaslagi fis = Assert.Single(hedef.Yazilanlar);
		// The stock voucher balances at the same 926.40 as the main voucher built from this
		// invoice.
		Assert.Equal((FisTuru.StokDetay, 926.40m, 926.40m), (fis.Tur, fis.BorcToplami, fis.AlacakToplami));
	}

	[Fact]
	public async Task AktarimSecenekleri_KapatmaIleHesapPlaniBirlikteReddedilir()
	{
		// The first two positional options are the closing account and chart creation; setting
		// both is refused before any matching.
		await Assert.ThrowsAsync<ArgumentException>(() => new AktarimServisi(new SahteHedef(), 2025)
			.EslestirAsync([(Oku(), Yon.Alis)], new AktarimSecenekleri(true, true)));
	}

	/// <summary>Target program double: finds one customer, opens accounts, records written vouchers.</summary>
	private sealed class SahteHedef : IHedefProgram
	{
		public bool Mukerrer { get; set; }
		public string? YazmaHatasi { get; set; }
		public List<FisTaslagi> Yazilanlar { get; } = [];

		public Task<HesapKoduAyari> HesapKodlariniOkuAsync(Yon yon) => Task.FromResult(Kodlar);

		/// <summary>
		/// Only the fixture seller's tax number is found; any other gives an empty result.
		/// </summary>
		public Task<CariAramaSonucu> CariBulAsync(Yon yon, string kimlikNo) =>
			Task.FromResult(kimlikNo == "1111111111" ? new CariAramaSonucu("320.5", "Satıcı", false) : new CariAramaSonucu("", "", false));

		/// <summary>
		/// Opening always succeeds, with the code CariKodu.Uret gives for the default setting.
		/// </summary>
		public Task<HesapAcmaSonucu> CariAcAsync(Yon yon, string kimlikNo, string ad) =>
			Task.FromResult(new HesapAcmaSonucu(true, CariKodu.Uret(yon, kimlikNo), ""));

		public Task<bool> MukerrerMiAsync(string evrakNo, string karsiTarafKimlikNo) => Task.FromResult(Mukerrer);

		public Task<FisYazmaSonucu> FisYazAsync(FisTaslagi taslak)
		{
			// A set YazmaHatasi fails every write and records nothing.
			if (YazmaHatasi is not null) return Task.FromResult(new FisYazmaSonucu(false, null, "", YazmaHatasi));
			Yazilanlar.Add(taslak);
			// The record number is the running count of written vouchers.
			return Task.FromResult(new FisYazmaSonucu(true, Yazilanlar.Count, Yazilanlar.Count.ToString(), ""));
		}
	}
}
