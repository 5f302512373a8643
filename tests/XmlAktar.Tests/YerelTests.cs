// Tests for the web app (XmlAktar.Yerel): its start, the password-reset command and the sign-in redirect
// through the app as Program.cs joins it, then the rules those jobs rest on, each on a database of
// its own in memory.
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using XmlAktar.Cekirdek.Faturalar;
using XmlAktar.Cekirdek.Stok;
using XmlAktar.Cekirdek.Ubl;
using XmlAktar.Yerel.Calisma;
using XmlAktar.Yerel.Controllers;
using XmlAktar.Yerel.Gorunum;
using XmlAktar.Yerel.Guvenlik;
using XmlAktar.Yerel.Kimlik;
using XmlAktar.Yerel.Lisans;
using XmlAktar.Yerel;
using XmlAktar.Yerel.Log;
using XmlAktar.Yerel.Merkez;
using XmlAktar.Yerel.Veri;
using XmlAktar.Zirve.StokEslesme;

namespace XmlAktar.Tests;

/// <summary>
/// The class fixture shares one running app and one temp data folder across these tests. Tests that
/// go through it see each other's users; the rest build their own database with Bellek.
/// </summary>
public class YerelTests(YerelUygulama uygulama) : IClassFixture<YerelUygulama>
{
	/// <summary>
	/// The sample invoice is read from the Veri folder next to the test assembly.
	/// </summary>
	private static readonly byte[] FaturaXml = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Veri", "fatura.xml"));
	// The test invoice's buyer, so it is a purchase (Alis) for this firm.
	private static readonly FirmaKimligi Alici = new("22222222222", "");

	/// <summary>
	/// An in-memory SQLite database lives only while its connection is open. So the connection is
	/// opened first and handed to the context to own, and disposing the context drops the database.
	/// Migrate builds the same schema the app uses.
	/// </summary>
	private static YerelDbContext Bellek()
	{
		var baglanti = new SqliteConnection("Data Source=:memory:");
		baglanti.Open();
		var db = new YerelDbContext(new DbContextOptionsBuilder<YerelDbContext>().UseSqlite(baglanti, contextOwnsConnection: true).Options);
		db.Database.Migrate();
		return db;
	}

	/// <summary>
	/// A clock whose time the test sets and moves by hand, so log entries get known timestamps.
	/// </summary>
	private sealed class SabitZaman : TimeProvider
	{
		public DateTimeOffset An { get; set; }
		public override DateTimeOffset GetUtcNow() => An;
	}

	[Fact]
	public async Task Baslar_gocleri_uygular_admini_ekler_saglik_yanitlar()
	{
		Assert.Equal("ok", await uygulama.CreateClient().GetStringAsync("/saglik"));
		// Kapsamda needs a result type, so the check returns a throwaway 0.
		await uygulama.Kapsamda(async sp =>
		{
			var db = sp.GetRequiredService<YerelDbContext>();
			Assert.Empty(await db.Database.GetPendingMigrationsAsync());
			var admin = await db.Kullanicilar.SingleAsync(k => k.KullaniciAdi == "admin");
			// The first start seeds an enabled administrator named admin who must change the
			// password.
			Assert.Equal((YerelRoller.Yonetici, true, true), (admin.Rol, admin.Etkin, admin.ParolaDegismeli));
			Assert.True(await db.BuroAyarlari.AnyAsync(x => x.Id == 1));
			return 0;
		});
		Assert.True(File.Exists(Path.Combine(uygulama.VeriKlasoru, "yerel.db")));
	}

	[Theory]
	[InlineData(false, HttpStatusCode.Redirect)]
	[InlineData(true, HttpStatusCode.Unauthorized)]
	public async Task Oturumsuz_istek_girise_gonderilir(bool ajax, HttpStatusCode beklenen)
	{
		using var istek = new HttpRequestMessage(HttpMethod.Get, "/firma");
		if (ajax) istek.Headers.Add("X-Requested-With", "XMLHttpRequest");
		// Auto-redirect is off so the 302 itself, and its Location header, can be checked.
		var yanit = await uygulama.CreateClient(new() { AllowAutoRedirect = false }).SendAsync(istek);
		Assert.Equal(beklenen, yanit.StatusCode);
		// Only the browser request is redirected, to /giris with the path URL-encoded as
		// ReturnUrl. The XMLHttpRequest variant gets a bare 401.
		if (!ajax) Assert.EndsWith("/giris?ReturnUrl=%2Ffirma", yanit.Headers.Location!.ToString());
	}

	[Fact]
	public async Task Parola_sifirla_etkin_yoneticinin_parolasini_yeniler()
	{
		// The user is added through the running app, so it lands in the same yerel.db in the
		// shared data folder that the command opens.
		await uygulama.Kapsamda(sp => sp.GetRequiredService<KullaniciServisi>().EkleAsync("sifirlanan", "eski-parola", YerelRoller.Yonetici));
		var cikti = new StringWriter();
		Assert.Equal(ParolaSifirlayici.Tamam, await ParolaSifirlayici.CalistirAsync(["parola-sifirla", "sifirlanan"], uygulama.VeriKlasoru, cikti, TextWriter.Null));
		// The new password is read back from the "Yeni parola:" line the command writes to its
		// output writer.
		var parola = Regex.Match(cikti.ToString(), "Yeni parola: (\\S+)").Groups[1].Value;
		Assert.Equal(ParolaSifirlayici.ParolaUzunlugu, parola.Length);
		Assert.NotNull(await uygulama.Kapsamda(sp => sp.GetRequiredService<KullaniciServisi>().DogrulaAsync("sifirlanan", parola)));
		Assert.Null(await uygulama.Kapsamda(sp => sp.GetRequiredService<KullaniciServisi>().DogrulaAsync("sifirlanan", "eski-parola")));
		// An unknown user and a data folder that is not a full path are refused with their own codes.
		Assert.Equal(ParolaSifirlayici.KullaniciHatasi, await ParolaSifirlayici.CalistirAsync(["parola-sifirla", "yok"], uygulama.VeriKlasoru, TextWriter.Null, TextWriter.Null));
		// "veri" is a relative path, which the command refuses with its database error code.
		Assert.Equal(ParolaSifirlayici.VeritabaniHatasi, await ParolaSifirlayici.CalistirAsync(["parola-sifirla", "sifirlanan"], "veri", TextWriter.Null, TextWriter.Null));
	}

	[Fact]
	public void Yeni_kurulumda_lisans_yok_ve_aktarim_kapali()
	{
		var lisans = uygulama.Services.GetRequiredService<LisansDurumServisi>();
		var gorunum = lisans.Hesapla();
		Assert.Equal((LisansHali.Yok, LisansDurumServisi.EtkinDegilMesaji), (gorunum.Hal, gorunum.Mesaj));
		Assert.False(lisans.AktarimAcikMi);
	}

	[Fact]
	public async Task Kullanici_servisi_admini_bir_kez_ekler_dogrular_ve_parola_degisimi_ister()
	{
		using var db = Bellek();
		var servis = new KullaniciServisi(db);
		// Calling it twice must still leave a single admin row.
		await servis.VarsayilanYoneticiyiOlusturAsync();
		await servis.VarsayilanYoneticiyiOlusturAsync();
		var admin = Assert.Single(db.Kullanicilar);
		Assert.True(admin.ParolaDegismeli);
		// The user name is matched after trimming and regardless of case.
		Assert.NotNull(await servis.DogrulaAsync(" ADMIN ", KullaniciServisi.VarsayilanParola));
		Assert.Null(await servis.DogrulaAsync("admin", "yanlis-parola"));
		// A wrong current password throws. In the next line a four-character new password throws
		// too, and neither clears ParolaDegismeli.
		await Assert.ThrowsAsync<ArgumentException>(() => servis.KendiParolasiniDegistirAsync(admin.Id, "yanlis", "yeni-parola-1", "yeni-parola-1"));
		await Assert.ThrowsAsync<ArgumentException>(() => servis.KendiParolasiniDegistirAsync(admin.Id, "admin", "kisa", "kisa"));
		await servis.KendiParolasiniDegistirAsync(admin.Id, "admin", "yeni-parola-1", "yeni-parola-1");
		Assert.False((await db.Kullanicilar.SingleAsync()).ParolaDegismeli);
		Assert.Null(await servis.DogrulaAsync("admin", "admin"));
	}

	[Fact]
	public async Task Admin_kilitli_ve_son_etkin_yonetici_kalir()
	{
		using var db = Bellek();
		var servis = new KullaniciServisi(db);
		await servis.VarsayilanYoneticiyiOlusturAsync();
		var admin = await db.Kullanicilar.SingleAsync();
		// The default admin's role cannot be changed, even though it is the only user.
		var hata = await Assert.ThrowsAsync<InvalidOperationException>(() => servis.RolDegistirAsync(admin.Id, YerelRoller.Kullanici));
		Assert.Equal(KullaniciServisi.VarsayilanYoneticiKilitliHatasi, hata.Message);

		using var db2 = Bellek();
		var servis2 = new KullaniciServisi(db2);
		var ali = await servis2.EkleAsync("ali", "ali-parola", YerelRoller.Yonetici);
		// Disabling the only enabled administrator is refused. Once a second administrator, veli,
		// exists, the same call succeeds.
		hata = await Assert.ThrowsAsync<InvalidOperationException>(() => servis2.EtkinlikAsync(ali.Id, false));
		Assert.Equal(KullaniciServisi.SonYoneticiHatasi, hata.Message);
		await servis2.EkleAsync("veli", "veli-parola", YerelRoller.Yonetici);
		await servis2.EtkinlikAsync(ali.Id, false);
		Assert.False((await db2.Kullanicilar.SingleAsync(k => k.Id == ali.Id)).Etkin);
	}

	[Fact]
	public void Sifre_kasasi_cozer_bozulani_cozmez()
	{
		var kasa = new SifreKasasi();
		var sifreli = kasa.Sifrele("gizli-şifre");
		Assert.Equal("gizli-şifre", kasa.Coz(sifreli));
		// Flipping one bit of the last byte, or passing no bytes at all, makes Coz return null
		// instead of throwing.
		sifreli[^1] ^= 1;
		Assert.Null(kasa.Coz(sifreli));
		Assert.Null(kasa.Coz([]));
	}

	[Fact]
	public async Task Islem_logu_kapsaminda_yazar_yeniden_eskiye_listeler_ve_temizler()
	{
		using var db = Bellek();
		// The second entry is written one day earlier, at 1 March 10:00. It is listed after YENI
		// although it was written later, because the list runs newest first by time.
		var zaman = new SabitZaman { An = new DateTimeOffset(2025, 3, 2, 10, 0, 0, TimeSpan.Zero) };
		var log = new IslemLogcusu(db, zaman);
		await log.YazAsync(1, "F", 2025, "YENI", "a", "Alış", "a.xml");
		zaman.An = zaman.An.AddDays(-1);
		// Null for the last two values is accepted when writing.
		await log.YazAsync(1, "F", 2025, "ESKI", "b", null!, null!);
		await log.YazAsync(2, "F", 2025, "BASKA", "c", "Satış", "c.xml");
		Assert.Equal(["YENI", "ESKI"], (await log.ListeleAsync(1, "F", 2025)).Select(l => l.Fatura));
		await log.TemizleAsync(1, "F", 2025);
		Assert.Empty(await log.ListeleAsync(1, "F", 2025));
		// Clearing firm 1 leaves firm 2's entry under the same "F" and year untouched.
		Assert.Single(await log.ListeleAsync(2, "F", 2025));
	}

	[Theory]
	[InlineData("koyu", "kompakt", 0, 6, true)]
	[InlineData("dark", "normal", 2, 2, false)]
	[InlineData("acik", "siki", 2, 7, false)]
	public async Task Gorunum_ayari_varsayilanla_okunur_yalniz_gecerli_deger_kaydedilir(string tema, string yogunluk, int miktar, int fiyat, bool gecerli)
	{
		using var db = Bellek();
		var servis = new GorunumAyarServisi(db);
		// Saving what OkuAsync returns for a user with no settings shows the defaults themselves
		// pass validation.
		await servis.KaydetAsync(5, await servis.OkuAsync(5));
		// Row 1 is valid with 0 and 6 digits. Row 2 has an unknown theme, and row 3 pairs an
		// unknown density with 7 price digits; both must throw and leave the stored values alone.
		var yeni = new GorunumAyari { Tema = tema, Yogunluk = yogunluk, MiktarHane = miktar, FiyatHane = fiyat };
		if (!gecerli)
		{
			await Assert.ThrowsAsync<ArgumentException>(() => servis.KaydetAsync(5, yeni));
			return;
		}
		await servis.KaydetAsync(5, yeni);
		var okunan = await servis.OkuAsync(5);
		Assert.Equal((tema, yogunluk, miktar, fiyat), (okunan.Tema, okunan.Yogunluk, okunan.MiktarHane, okunan.FiyatHane));
	}

	/// <summary>
	/// Firm 1, code "F", the fixed buyer identity and a guard that never blocks are filled in, and
	/// only the result part of the returned pair is kept.
	/// </summary>
	private static async Task<EklemeSonucu> Ekle(CalismaAlani alan, IslemLogcusu log, string ad, byte[] xml, int yil = 2025)
		=> (await FaturaEkleyici.EkleAsync<object?>(alan, log, 1, "F", yil, () => Alici, ad, xml, _ => null)).Sonuc;

	[Fact]
	public async Task Fatura_ekleyici_ekler_tekrari_xml_olmayani_ve_reddedileni_almaz()
	{
		using var db = Bellek();
		var log = new IslemLogcusu(db, TimeProvider.System);
		var alan = new CalismaAlanlari().Al(1, "F", 2025);
		Assert.Equal(EklemeDurumu.Eklendi, (await Ekle(alan, log, "a.xml", FaturaXml)).Durum);
		var kayit = Assert.Single(alan.Kayitlar);
		// The file path stored on the record is its Id, not the uploaded name.
		Assert.Equal((Yon.Alis, kayit.Id), (kayit.Yon, kayit.Fatura.DosyaYolu));
		// The same XML under another name counts as a repeat, so duplicates are not spotted by
		// file name.
		Assert.Equal(EklemeDurumu.Tekrar, (await Ekle(alan, log, "b.xml", FaturaXml)).Durum);
		// A .txt name is refused even with valid invoice bytes, and the next line refuses
		// malformed XML under a .xml name.
		Assert.Equal(EklemeDurumu.XmlDegil, (await Ekle(alan, log, "a.txt", FaturaXml)).Durum);
		Assert.Equal(EklemeDurumu.XmlDegil, (await Ekle(alan, log, "c.xml", "<yok"u8.ToArray())).Durum);
		// The invoice dated 2025 is rejected for a 2024 workspace with the year reason.
		var red = await Ekle(alan, log, "d.xml", FaturaXml, 2024);
		Assert.Equal((EklemeDurumu.Reddedildi, FaturaKabul.YilRed), (red.Durum, red.Kabul!.RedNedeni));
		// A guard that returns a message blocks the add. The message comes back as the second
		// value and no record is added.
		var (_, engel) = await FaturaEkleyici.EkleAsync(alan, log, 1, "F", 2025, () => Alici, "e.xml", FaturaXml, _ => "meşgul");
		Assert.Equal("meşgul", engel);
		Assert.Single(alan.Kayitlar);
		// The log is listed newest first, so reversing it and taking three gives the first three
		// outcomes in the order they happened.
		Assert.Equal([AktarimController.Eklendi, AktarimController.Tekrar, AktarimController.XmlDegil],
			(await log.ListeleAsync(1, "F", 2025)).Select(l => l.Aciklama).Reverse().Take(3));
	}

	[Fact]
	public async Task Fatura_ekleyici_dolu_listeye_eklemez()
	{
		using var db = Bellek();
		var alan = new CalismaAlanlari().Al(1, "F", 2025);
		var fatura = UblOkuyucu.Oku(Path.Combine(AppContext.BaseDirectory, "Veri", "fatura.xml"));
		// The area is filled to its limit with ids from SiraAl, so the next add must be refused
		// without growing it.
		for (var i = 0; i < CalismaAlani.EnCokKayit; i++)
			alan.Ekle(new FaturaKaydi(alan.SiraAl(), fatura, Yon.Satis, [], "x.xml"));
		Assert.Equal(EklemeDurumu.AlanDolu, (await Ekle(alan, new IslemLogcusu(db, TimeProvider.System), "a.xml", FaturaXml)).Durum);
		Assert.Equal(CalismaAlani.EnCokKayit, alan.Kayitlar.Count);
	}

	private static StokSatiri Kalem(string ad, string? urunKodu = null) => new()
	{
		FaturaKimligi = "1", FaturaNo = "A1", Aciklama = "Satıcı", MalHizmet = ad, UrunKodu = urunKodu,
		KarsiTarafKimlikNo = "1111111111", Tur = StokSatirTuru.MalHizmet,
	};

	[Fact]
	public void Stok_hafizasi_ogrenileni_uygular_ve_aktarilandan_ogrenir()
	{
		// Three learned mappings: by product code U1 for the counterparty, by the upper-case name
		// SİLGİ to a stock code with no card, and by name DEFTER to account 999.
		var kayitlar = new[]
		{
			new StokEslesmeKaydi("Gelen", "1111111111", StokHesapHafizasi.UrunKodu, "U1", "kalem", "153.01", "S1", "Stok 1"),
			new StokEslesmeKaydi("Gelen", "", StokHesapHafizasi.Ad, "SİLGİ", "silgi", "153.02", "YOK", "Yok"),
			new StokEslesmeKaydi("Gelen", "", StokHesapHafizasi.Ad, "DEFTER", "defter", "999", "", ""),
		};
		var satirlar = new List<StokSatiri> { Kalem("kalem", "U1"), Kalem("silgi"), Kalem("defter") };
		// The first set is the accounts that may be applied and the second the existing stock card
		// codes.
		StokHesapHafizasi.Uygula(satirlar, kayitlar, new HashSet<string> { "153.01", "153.02" }, new HashSet<string> { "S1" });
		Assert.Equal(("153.01", "S1", true), (satirlar[0].HesapKodu, satirlar[0].StokKodu, satirlar[0].HesapOgrenildi));
		// A learned stock code without a card is dropped with a warning, and the account's own stock is looked up.
		Assert.Equal(("153.02", null), (satirlar[1].HesapKodu, satirlar[1].StokKodu));
		Assert.StartsWith(StokHesapHafizasi.StokKartiYokUyarisi, satirlar[1].Uyari);
		Assert.True(StokHesapHafizasi.StokYenidenBulunacak(satirlar[1]));
		// 999 is not a detail account, so nothing is applied.
		Assert.Null(satirlar[2].HesapKodu);

		satirlar[2].HesapKodu = "770";
		satirlar.ForEach(s => s.Sonuc = "OK");
		// After the user sets 770 on the defter line and every line is marked OK, only that line
		// comes back to be learned. For a purchase the record carries "Gelen", the upper-case name
		// as key and an empty counterparty.
		Assert.Equal([new StokEslesmeKaydi("Gelen", "", StokHesapHafizasi.Ad, "DEFTER", "defter", "770", "", "")],
			StokHesapHafizasi.Ogrenilecekler(satirlar, Yon.Alis));
	}

	/// <summary>
	/// One object serves as both factory and handler. Passing false keeps a disposed client from
	/// disposing the shared handler.
	/// </summary>
	private sealed class Istemciler(Func<HttpRequestMessage, HttpResponseMessage> yanit) : HttpMessageHandler, IHttpClientFactory
	{
		public HttpClient CreateClient(string ad) => new(this, false);
		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage istek, CancellationToken ct) => Task.FromResult(yanit(istek));
	}

	[Theory]
	[InlineData(HttpStatusCode.OK, 5, true)]
	[InlineData(HttpStatusCode.OK, 4, false)]
	[InlineData(HttpStatusCode.NotFound, 5, false)]
	public async Task Paket_indirme_cihaz_anahtariyla_ister_ve_boyutu_denetler(HttpStatusCode durum, long beklenen, bool basarili)
	{
		using var db = Bellek();
		var kasa = new SifreKasasi();
		// Settings row 1 holds the device key encrypted. The client must decrypt it and send
		// "cihaz.1" in the X-Cihaz-Anahtari header.
		db.BuroAyarlari.Add(new BuroAyari { Id = 1, CihazAnahtariSifreli = kasa.Sifrele("cihaz.1") });
		await db.SaveChangesAsync();
		string? anahtar = null;
		var istemci = new MerkezIstemcisi(new Istemciler(istek =>
		{
			anahtar = istek.Headers.GetValues("X-Cihaz-Anahtari").Single();
			return new HttpResponseMessage(durum) { Content = new ByteArrayContent([1, 2, 3, 4, 5]) };
		}), db, kasa, Options.Create(new YerelAyarlari { MerkezAdresi = "http://127.0.0.1:9" }), NullLogger<MerkezIstemcisi>.Instance);
		var dosya = Path.GetTempFileName();
		long inen = 0;
		// Five bytes come back. An expected size of 5 succeeds and reports 5 through the progress
		// callback, while 4 or a 404 fails.
		var sonuc = await istemci.DosyaIndirAsync("/api/v1/surum/1.0.1/paket", dosya, beklenen, default, n => inen = n);
		// The decrypted key is sent even when the download then fails.
		Assert.Equal((basarili, "cihaz.1"), (sonuc.Basarili, anahtar));
		if (basarili)
		{
			Assert.Equal([1, 2, 3, 4, 5], File.ReadAllBytes(dosya));
			Assert.Equal(5, inen);
		}
		File.Delete(dosya);
	}
}
