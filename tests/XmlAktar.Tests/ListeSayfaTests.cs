// Tests for the transfer screen and the list pages of the web app (XmlAktar.Yerel) through the app as
// Program.cs joins it: each page sits behind the firm and year choice and renders with its script
// for a user who holds them; an invoice of the list renders its view page and its F1 popup.
// The user is signed in with a cookie made by the app's own cookie options and key ring.
using System.Net;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using XmlAktar.Cekirdek.Faturalar;
using XmlAktar.Cekirdek.Ubl;
using XmlAktar.Yerel.Calisma;
using XmlAktar.Yerel.Kimlik;
using XmlAktar.Yerel.Veri;

namespace XmlAktar.Tests;

public class ListeSayfaTests(YerelUygulama uygulama) : IClassFixture<YerelUygulama>
{
	private const string Firma = "F01";
	private const int Yil = 2025;

	// The first start's admin (id 1), with the forced password change done, signed in with or
	// without the firm and year claims.
	private async Task<HttpClient> Istemci(bool firmali)
	{
		await uygulama.Kapsamda(async sp =>
		{
			var db = sp.GetRequiredService<YerelDbContext>();
			db.Kullanicilar.Single(k => k.Id == 1).ParolaDegismeli = false;
			return await db.SaveChangesAsync();
		});
		var kisi = new ClaimsPrincipal(new ClaimsIdentity(new[]
		{
			new Claim(ClaimTypes.NameIdentifier, "1"), new Claim(ClaimTypes.Name, "admin"), new Claim(ClaimTypes.Role, "Yonetici"),
		}, YerelKimlik.Sema));
		if (firmali)
			kisi = FirmaSecimi.Yaz(kisi, Firma, Yil);
		var bicim = uygulama.Services.GetRequiredService<IOptionsMonitor<CookieAuthenticationOptions>>().Get(YerelKimlik.Sema).TicketDataFormat;
		var istemci = uygulama.CreateClient(new() { AllowAutoRedirect = false });
		istemci.DefaultRequestHeaders.Add("Cookie", YerelKimlik.CerezAdi + "=" + bicim.Protect(new AuthenticationTicket(kisi, YerelKimlik.Sema)));
		return istemci;
	}

	[Theory]
	[InlineData("/aktarim", "/js/aktarim.js")]
	[InlineData("/stok", "/js/stok.js")]
	[InlineData("/stok-eslesmeleri", "/js/stok-eslesme.js")]
	[InlineData("/fisler", "/js/fisler.js")]
	[InlineData("/hesap-kodlari", "/js/hesap-kodlari.js")]
	[InlineData("/log", "/js/log.js")]
	[InlineData("/yedek", "/js/yedek.js")]
	[InlineData("/hesap-plani", "/js/hesap-plani.js")]
	public async Task Sayfa_firma_secimi_ister_secilince_betigiyle_acilir(string adres, string betik)
	{
		var secimsiz = await (await Istemci(false)).GetAsync(adres);
		Assert.Equal((HttpStatusCode.Redirect, "/firma"), (secimsiz.StatusCode, secimsiz.Headers.Location?.OriginalString));

		var yanit = await (await Istemci(true)).GetAsync(adres);
		Assert.Equal(HttpStatusCode.OK, yanit.StatusCode);
		Assert.Contains("src=\"" + betik, await yanit.Content.ReadAsStringAsync());
	}

	[Fact]
	public async Task Listedeki_fatura_sayfasi_ve_hesap_plani_penceresi_acilir()
	{
		var istemci = await Istemci(true);
		var alan = uygulama.Services.GetRequiredService<CalismaAlanlari>().Al(1, Firma, Yil);
		var fatura = UblOkuyucu.Oku(Path.Combine(AppContext.BaseDirectory, "Veri", "fatura.xml"));
		var ilk = new FaturaKaydi(alan.SiraAl(), fatura, Yon.Alis, [], "a.xml");
		var ikinci = new FaturaKaydi(alan.SiraAl(), fatura, Yon.Alis, [], "b.xml");
		alan.Ekle(ilk);
		alan.Ekle(ikinci);

		var sayfa = await istemci.GetStringAsync("/fatura/" + ikinci.Id);
		Assert.Contains("src=\"/fatura/" + ikinci.Id + "/html?tur=Kendi\"", sayfa);
		Assert.Contains("href=\"/fatura/" + ilk.Id + "\"", sayfa);
		Assert.DoesNotContain("Sonraki", sayfa);

		// Without a customer code the popup opens on the direction's parent account, named after
		// the seller of this purchase.
		var pencere = await istemci.GetStringAsync("/hesap-plani/popup?id=" + ilk.Id);
		var ust = XmlAktar.Cekirdek.Hesaplar.CariKodu.UstKod(Yon.Alis);
		Assert.Contains("data-ust=\"" + ust + "\"", pencere);
		Assert.Contains("name=\"kod\" value=\"" + ust + "\"", pencere);
		Assert.Contains("data-hp=\"sec\"", pencere);
	}
}
