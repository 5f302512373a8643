// The browser pages of the web app (XmlAktar.Yerel) through its own pipeline: the forms with their antiforgery
// token, the forced password change, the login limit, users, settings, display preferences and
// the admin pages rendered in the shared layout. Requests come from loopback, as on the office PC.
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace XmlAktar.Tests;

/// <summary>
/// Most tests share the fixture's data folder, where admin's first password change happens only
/// once; Yonetici handles both states.
/// </summary>
public class SayfaTests(YerelUygulama uygulama) : IClassFixture<YerelUygulama>
{
	private const string YeniParola = "Gizli.Parola1";

	/// <summary>
	/// Puts a middleware in front of the whole pipeline that sets the remote address to loopback
	/// before any of the app's own middleware sees the request.
	/// </summary>
	private sealed class Loopback : IStartupFilter
	{
		public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> sonraki) => app =>
		{
			app.Use((c, n) => { c.Connection.RemoteIpAddress = IPAddress.Loopback; return n(c); });
			sonraki(app);
		};
	}

	/// <summary>A host of its own (so its own login limit); with taze, on an empty data folder too.</summary>
	private WebApplicationFactory<Program> Uygulama(bool taze = false) => uygulama.WithWebHostBuilder(b =>
	{
		// A new GUID folder means a first start with admin/admin and no settings.
		if (taze) b.UseSetting("Yerel:VeriKlasoru", Path.Combine(uygulama.VeriKlasoru, Guid.NewGuid().ToString("N")));
		// Each call builds a new host, so the login limit counts from zero for each test.
		b.ConfigureServices(s => s.AddSingleton<IStartupFilter, Loopback>());
	});

	/// <summary>
	/// Redirects are not followed, so tests can assert the Location header.
	/// </summary>
	private static HttpClient Istemci(WebApplicationFactory<Program> u) =>
		u.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

	/// <summary>The layout's token for this client's current sign-in (signed out: the login page's).</summary>
	private static async Task<string> Belirtec(HttpClient c)
	{
		// Signed in, /parola-degistir answers 200 and its layout holds the token. Otherwise the
		// request is redirected, and the login page's token is read instead.
		var r = await c.GetAsync("/parola-degistir");
		string html = r.StatusCode == HttpStatusCode.OK ? await r.Content.ReadAsStringAsync() : await c.GetStringAsync("/giris");
		// Yields an empty string when the page has no token meta tag.
		return Regex.Match(html, "name=\"RequestVerificationToken\" content=\"([^\"]+)\"").Groups[1].Value;
	}

	private static async Task<HttpResponseMessage> Gonder(HttpClient c, string yol, params (string, string)[] alanlar)
	{
		// The token is fetched again for each post, as signing in or out changes which token the
		// app accepts.
		string belirtec = await Belirtec(c);
		var form = alanlar.Select(a => new KeyValuePair<string, string>(a.Item1, a.Item2))
			.Append(new("__RequestVerificationToken", belirtec));
		return await c.PostAsync(yol, new FormUrlEncodedContent(form));
	}

	private static Task<HttpResponseMessage> Giris(HttpClient c, string ad, string parola) =>
		Gonder(c, "/giris", ("KullaniciAdi", ad), ("Parola", parola));

	/// <summary>Signs admin in on the shared data folder, changing the first password when it still must.</summary>
	private static async Task<HttpClient> Yonetici(WebApplicationFactory<Program> u)
	{
		HttpClient c = Istemci(u);
		// A failed login answers 200, so a redirect means YeniParola was already set on the shared
		// folder by an earlier test.
		if ((await Giris(c, "admin", YeniParola)).StatusCode == HttpStatusCode.Redirect) return c;
		Assert.Equal("/parola-degistir", (await Giris(c, "admin", "admin")).Headers.Location?.OriginalString);
		var r = await Gonder(c, "/parola-degistir", ("mevcutParola", "admin"), ("yeniParola", YeniParola), ("yeniParolaTekrar", YeniParola));
		Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
		return c;
	}

	[Fact]
	public async Task Ilk_giriste_parola_degistirilmeden_baska_sayfa_acilmaz()
	{
		// A fresh folder, so admin still has the first password admin.
		using var u = Uygulama(taze: true);
		HttpClient c = Istemci(u);
		Assert.Contains("parola <b>admin</b>", await c.GetStringAsync("/giris"));
		Assert.Equal("/parola-degistir", (await Giris(c, "admin", "admin")).Headers.Location?.OriginalString);
		Assert.Equal("/parola-degistir", (await c.GetAsync("/kullanicilar")).Headers.Location?.OriginalString);
		Assert.Contains("Devam etmeden önce parolanızı değiştirin.", await c.GetStringAsync("/parola-degistir"));

		var kisa = await Gonder(c, "/parola-degistir", ("mevcutParola", "admin"), ("yeniParola", "kisa"), ("yeniParolaTekrar", "kisa"));
		Assert.Contains("Parola en az 8 karakter olmalıdır.", await kisa.Content.ReadAsStringAsync());

		var r = await Gonder(c, "/parola-degistir", ("mevcutParola", "admin"), ("yeniParola", YeniParola), ("yeniParolaTekrar", YeniParola));
		// The licence can't be active here, so setup is still incomplete.
		Assert.Equal("/kurulum", r.Headers.Location?.OriginalString);
		string kurulum = await c.GetStringAsync("/kurulum");
		Assert.Contains("Parolanız değiştirildi.", kurulum);
		Assert.Contains("name=\"lisansAnahtari\"", kurulum);
		Assert.Contains("action=\"/cikis\"", kurulum);
		// The forms carry the token themselves (their action is named, so the form helper is told to).
		Assert.Contains("name=\"__RequestVerificationToken\"", kurulum);
	}

	[Fact]
	public async Task Yanlis_parola_reddedilir_ve_on_denemeden_sonra_429_giris_sayfasi_gelir()
	{
		using var u = Uygulama();
		HttpClient c = Istemci(u);
		// Ten wrong passwords each get 200 with the error; the eleventh is refused with 429 on the
		// login page.
		for (int i = 0; i < 10; i++)
		{
			var r = await Giris(c, "admin", "yanlis");
			Assert.Equal(HttpStatusCode.OK, r.StatusCode);
			Assert.Contains("Kullanıcı adı veya parola hatalı.", await r.Content.ReadAsStringAsync());
		}
		var red = await Giris(c, "admin", "yanlis");
		Assert.Equal(HttpStatusCode.TooManyRequests, red.StatusCode);
		string html = await red.Content.ReadAsStringAsync();
		Assert.Contains("Çok fazla deneme yapıldı.", html);
		Assert.Contains("<title>Giriş - XmlAktar</title>", html);
	}

	[Fact]
	public async Task Yonetici_kullanici_ekler_yeni_kullanici_sistem_menusunu_gormez()
	{
		using var u = Uygulama();
		HttpClient c = await Yonetici(u);
		var r = await Gonder(c, "/kullanicilar/ekle", ("kullaniciAdi", "ayse"), ("parola", "Ayse.Parola1"), ("rol", "Kullanici"));
		Assert.Equal("/kullanicilar", r.Headers.Location?.OriginalString);
		string liste = await c.GetStringAsync("/kullanicilar");
		Assert.Contains("Kullanıcı eklendi.", liste);
		Assert.Contains("<td>ayse</td>", liste);
		// The same name in upper case must be refused as a duplicate.
		await Gonder(c, "/kullanicilar/ekle", ("kullaniciAdi", "AYSE"), ("parola", "Ayse.Parola1"), ("rol", "Kullanici"));
		Assert.Contains("Bu kullanıcı adı zaten var.", await c.GetStringAsync("/kullanicilar"));

		HttpClient ayse = Istemci(u);
		// A plain user goes to /firma after login, as no password change is forced for it.
		Assert.Equal("/firma", (await Giris(ayse, "ayse", "Ayse.Parola1")).Headers.Location?.OriginalString);
		string firma = await ayse.GetStringAsync("/firma");
		Assert.Contains("href=\"/aktarim\"", firma);
		Assert.DoesNotContain("href=\"/kullanicilar\"", firma);
		// A plain user is refused admin pages with 403, not sent to the login page.
		Assert.Equal(HttpStatusCode.Forbidden, (await ayse.GetAsync("/kullanicilar")).StatusCode);
	}

	[Fact]
	public async Task Ayarlar_bos_zirve_klasorunu_reddeder_gecerliyi_kaydeder()
	{
		// A fresh folder, so the Zirve folder starts empty.
		using var u = Uygulama(taze: true);
		HttpClient c = await Yonetici(u);
		var bos = await Gonder(c, "/ayarlar", ("ZirveKlasoru", ""), ("MerkezAdresi", ""));
		Assert.Equal(HttpStatusCode.OK, bos.StatusCode);
		Assert.Contains("Zirve klasörünü girin.", await bos.Content.ReadAsStringAsync());

		string klasor = Directory.CreateDirectory(Path.Combine(uygulama.VeriKlasoru, "zirve-" + Guid.NewGuid().ToString("N"))).FullName;
		// The folder holds an empty Ayar.ini, which is enough for the form to accept it.
		File.WriteAllText(Path.Combine(klasor, "Ayar.ini"), "");
		var r = await Gonder(c, "/ayarlar", ("ZirveKlasoru", klasor), ("SqlSifresi", "sa-sifre"), ("MerkezAdresi", "http://127.0.0.1:5300"));
		Assert.Equal("/ayarlar", r.Headers.Location?.OriginalString);
		string sayfa = await c.GetStringAsync("/ayarlar");
		Assert.Contains("Ayarlar kaydedildi.", sayfa);
		Assert.Contains($"value=\"{klasor}\"", sayfa);
		Assert.Contains("SQL şifresi (kayıtlı)", sayfa);
		var firma = await c.GetAsync("/firma");
		// With settings saved, /firma goes on to read Zirve and is expected to fail with 500 and
		// the middleware's user message.
		Assert.Equal(HttpStatusCode.InternalServerError, firma.StatusCode);
		Assert.Contains(XmlAktar.Yerel.Raporlar.HataAraKatmani.KullaniciMesaji, await firma.Content.ReadAsStringAsync());
	}

	[Fact]
	public async Task Gorunum_tercihi_kaydedilir_ve_sayfalar_tema_dosyasini_yukler()
	{
		using var u = Uygulama();
		HttpClient c = await Yonetici(u);
		string belirtec = await Belirtec(c);
		var istek = new HttpRequestMessage(HttpMethod.Post, "/gorunum")
		{
			Content = new FormUrlEncodedContent(new Dictionary<string, string>
			{
				["tema"] = "koyu", ["yogunluk"] = "kompakt", ["miktarHane"] = "3", ["fiyatHane"] = "4", ["tekGrupAcik"] = "true",
			}),
		};
		// An AJAX-style post carries the token in a header, not in a form field.
		istek.Headers.Add("RequestVerificationToken", belirtec);
		istek.Headers.Add("X-Requested-With", "XMLHttpRequest");
		Assert.Equal(HttpStatusCode.OK, (await c.SendAsync(istek)).StatusCode);

		string sayfa = await c.GetStringAsync("/talep");
		// After saving koyu and kompakt, every page must load the dark compact theme file and no
		// light one.
		Assert.Contains("/lib/devextreme/css/dx.fluent.finova.dark.compact.css", sayfa);
		Assert.DoesNotContain("dx.fluent.finova.light", sayfa);
		Assert.Contains("data-miktar-hane=\"3\"", sayfa);
	}

	[Theory]
	[InlineData("/lisans", "Bu bilgisayar etkinleştirilmemiş")]
	[InlineData("/guncelleme", "Kurulacak yeni bir sürüm yok.")]
	[InlineData("/guncelleme/ilerleme?surum=9.9.9", "guncelleme-ilerleme.js")]
	[InlineData("/talep", "Gönderen: admin")]
	[InlineData("/entegrator-hesaplari", "Zirve firma listesi okunamadı")]
	[InlineData("/firma", "Program ayarları eksik.")]
	[InlineData("/parola-kurtar", "name=\"LisansAnahtari\"")]
	public async Task Yonetici_sayfasi_duzende_acilir(string yol, string beklenen)
	{
		using var u = Uygulama();
		HttpClient c = await Yonetici(u);
		var r = await c.GetAsync(yol);
		Assert.Equal(HttpStatusCode.OK, r.StatusCode);
		string html = await r.Content.ReadAsStringAsync();
		Assert.Contains(beklenen, html);
		// Each page must be rendered in the shared layout, which loads dx.all.js.
		Assert.Contains("/lib/devextreme/js/dx.all.js", html);
	}

	[Fact]
	public async Task Lisans_ve_talep_reddi_sayfada_gosterilir()
	{
		using var u = Uygulama();
		HttpClient c = await Yonetici(u);
		string anahtar = Sozlesme.Lisans.LisansAnahtari.Bicimle("ABCDEFGH", "ABCDEFGHJKMNPQRSTVWX");
		// An empty merkezAdresi leaves the activation call aimed at the address from the host's
		// settings.
		var lisans = await Gonder(c, "/lisans/etkinlestir", ("lisansAnahtari", anahtar), ("merkezAdresi", ""));
		Assert.Equal(HttpStatusCode.OK, lisans.StatusCode);
		// A well-formed key gets as far as the central server, which the tests leave unreachable.
		Assert.Contains(XmlAktar.Yerel.Lisans.Etkinlestirici.UlasilamadiMesaji, await lisans.Content.ReadAsStringAsync());

		// An empty konu must be refused on the page with its message.
		var talep = await Gonder(c, "/talep", ("konu", ""), ("aciklama", "x"));
		Assert.Contains("Konu zorunludur.", await talep.Content.ReadAsStringAsync());
	}
}
