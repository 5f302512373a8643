/*
 * The central-server jobs of XmlAktar.Yerel (licence, password recovery, updates, support requests, error
 * reports) run through the app's own services and controllers as its host joins them, against the
 * stand-in stubs/Merkez started in-process on a free loopback port. A few refusals that the
 * stand-in never gives (it knows no key) come from a double in front of the "Merkez" client.
 * The device key is put into the settings row by the tests only, as activation would store it.
 */
#pragma warning disable CA1416
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using XmlAktar.Merkez;
using XmlAktar.Sozlesme.Api;
using XmlAktar.Sozlesme.Lisans;
using XmlAktar.Yerel.Controllers;
using XmlAktar.Yerel.Guncelleme;
using XmlAktar.Yerel.Guvenlik;
using XmlAktar.Yerel.Kimlik;
using XmlAktar.Yerel.Lisans;
using XmlAktar.Yerel.Merkez;
using XmlAktar.Yerel.Raporlar;
using XmlAktar.Yerel.Veri;

namespace XmlAktar.Tests;

/// <summary>
/// A class fixture shared by all MerkezTests: it starts MerkezUygulamasi in-process and builds the
/// web app host aimed at it. State on disk and in the settings row carries over from test to test,
/// which is why each test sets the settings row first.
/// </summary>
public sealed class MerkezOrtami : IAsyncLifetime
{
    public string Kok { get; } = Directory.CreateTempSubdirectory("xmlaktar-merkez-").FullName;
    /// <summary>
    /// Handed to Merkez as --PaketKlasoru; tests drop zip and txt files here to make a version
    /// available.
    /// </summary>
    public string Paketler => Path.Combine(Kok, "paketler");
    /// <summary>
    /// Merkez stores its records here, one folder per kind, such as hata or talep, with one
    /// numbered subfolder per record.
    /// </summary>
    public string Kayitlar => Path.Combine(Kok, "kayitlar");
    public string Veri => Path.Combine(Kok, "veri");
    /// <summary>
    /// Empty until InitializeAsync reads the real address after the start.
    /// </summary>
    public string Adres { get; private set; } = "";
    /// <summary>When set and it answers, the double replies instead of the stand-in.</summary>
    public Func<HttpRequestMessage, HttpResponseMessage?>? Cevap { get; set; }
    public WebApplicationFactory<Program> Yerel { get; private set; } = null!;
    private WebApplication _merkez = null!;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Paketler);
        // Port 0 lets the OS pick the port; the address in use is read back from Urls once the app
        // has started.
        _merkez = MerkezUygulamasi.Olustur(["--urls", "http://127.0.0.1:0", "--PaketKlasoru", Paketler,
            "--KayitKlasoru", Kayitlar, "--Logging:LogLevel:Default", "Warning"]);
        await _merkez.StartAsync();
        Adres = _merkez.Urls.Single();
        // Both background jobs are switched off by their Etkin settings, so only the tests call
        // LisansYenileyici and SurumDenetleyici.
        Yerel = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
            .UseSetting("Yerel:VeriKlasoru", Veri)
            .UseSetting("Yerel:MerkezAdresi", Adres)
            .UseSetting("Yerel:LisansYenileyiciEtkin", "false")
            .UseSetting("Yerel:SurumDenetleyiciEtkin", "false")
            .ConfigureServices(s => s.AddHttpClient(MerkezIstemcisi.IstemciAdi)
                .ConfigurePrimaryHttpMessageHandler(() => new Cift(this))));
        // Reading Services builds and starts the host now, inside the fixture, rather than in the
        // first test that uses it.
        _ = Yerel.Services;
    }

    public async Task DisposeAsync()
    {
        // The local app is disposed before Merkez and before the folder is deleted, since it still
        // holds files in Veri.
        await Yerel.DisposeAsync();
        await _merkez.DisposeAsync();
        Directory.Delete(Kok, true);
    }

    /// <summary>
    /// Returns 0 until Merkez creates the kind's folder. Tests read the count before and after a
    /// call to see whether exactly one record was added.
    /// </summary>
    public int Sayi(string tur) => Directory.Exists(Path.Combine(Kayitlar, tur)) ? Directory.GetDirectories(Path.Combine(Kayitlar, tur)).Length : 0;

    /// <summary>
    /// Tests take the newest record's id to be its count, for example the record after 3 errors is
    /// read as Kayit("hata", 4).
    /// </summary>
    public string Kayit(string tur, int id) => File.ReadAllText(Path.Combine(Kayitlar, tur, id.ToString(), "kayit.json"));

    /// <summary>Sets the office code and the device key as activation would have stored them.</summary>
    public async Task AyarlaAsync(string? buroKodu, string? cihazAnahtari)
    {
        // The DbContext is scoped, so each call opens its own scope; the settings row always has
        // Id 1.
        using var k = Yerel.Services.CreateScope();
        var db = k.ServiceProvider.GetRequiredService<YerelDbContext>();
        var a = await db.BuroAyarlari.SingleAsync(x => x.Id == 1);
        a.BuroKodu = buroKodu;
        // A null key clears the column, which is the state of a machine that was never activated.
        a.CihazAnahtariSifreli = cihazAnahtari is null ? null : new SifreKasasi().Sifrele(cihazAnahtari);
        await db.SaveChangesAsync();
    }

    public async Task<BuroAyari> AyarAsync()
    {
        using var k = Yerel.Services.CreateScope();
        // AsNoTracking returns what is stored at this moment, not an entity that an earlier scope
        // changed.
        return await k.ServiceProvider.GetRequiredService<YerelDbContext>().BuroAyarlari.AsNoTracking().SingleAsync(x => x.Id == 1);
    }

    private sealed class Cift(MerkezOrtami o) : DelegatingHandler(new SocketsHttpHandler())
    {
        /// <summary>
        /// When Cevap is unset or returns null for a request, that request goes on to the real
        /// Merkez.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
            => o.Cevap?.Invoke(r) ?? await base.SendAsync(r, ct);
    }
}

public sealed class MerkezTests : IClassFixture<MerkezOrtami>
{
    private const string BuroKodu = "ABCDEFGH";
    private static readonly string Anahtar = LisansAnahtari.Bicimle(BuroKodu, "ABCDEFGHJKMNPQRSTVWX");
    private readonly MerkezOrtami _o;

    /// <summary>
    /// xUnit builds a new instance for each test, but the fixture is shared, so the double and any
    /// packages left by the previous test are cleared here.
    /// </summary>
    public MerkezTests(MerkezOrtami o)
    {
        _o = o;
        _o.Cevap = null;
        foreach (var f in Directory.GetFiles(o.Paketler)) File.Delete(f);
    }

    /// <summary>
    /// Serialising with the runtime type and the contract's options produces the same JSON Merkez
    /// would send.
    /// </summary>
    private static HttpResponseMessage Yanit(HttpStatusCode durum, object govde)
        => new(durum) { Content = JsonContent.Create(govde, govde.GetType(), null, SozlesmeJson.Ayar) };

    /// <summary>
    /// Builds a controller outside routing: its services come from the scope, its user is admin and
    /// its TempData works, so action methods can be called directly.
    /// </summary>
    private static T Denetleyici<T>(IServiceScope k) where T : Controller
    {
        var c = ActivatorUtilities.CreateInstance<T>(k.ServiceProvider);
        var http = new DefaultHttpContext { RequestServices = k.ServiceProvider };
        http.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, "admin")], "Yerel"));
        c.ControllerContext = new ControllerContext { HttpContext = http };
        c.TempData = k.ServiceProvider.GetRequiredService<ITempDataDictionaryFactory>().GetTempData(http);
        return c;
    }

    [Theory]
    [InlineData(0, null, "Lisans anahtarı geçersiz.")]
    [InlineData(409, "BilgisayarHakkiDolu", "Bu lisansın bilgisayar hakkı dolu.")]
    [InlineData(403, "BuroPasif", "Bu lisans durdurulmuş.")]
    [InlineData(429, "CokFazlaIstek", "Çok fazla deneme yapıldı.")]
    [InlineData(409, "Mesgul", "Merkezi Sunucu isteği kabul etmedi (HTTP 409).")]
    public async Task Lisans_ekraninda_etkinlestirme_reddi_kodun_mesajiyla_gosterilir(int durum, string? kod, string mesaj)
    {
        await _o.AyarlaAsync(null, null);
        // Case 0 uses no double, so Merkez itself refuses the unknown key. Mesgul is an error code
        // with no message of its own, so the generic text with the HTTP status is expected.
        if (durum != 0) _o.Cevap = _ => Yanit((HttpStatusCode)durum, new HataYaniti(kod!));
        using var k = _o.Yerel.Services.CreateScope();

        var sonuc = await Denetleyici<LisansController>(k).Etkinlestir(Anahtar, null, default);

        var model = Assert.IsType<LisansSayfaModeli>(Assert.IsType<ViewResult>(sonuc).Model);
        Assert.StartsWith(mesaj, model.Hata);
        Assert.False(model.Etkin);
        // A refused activation must leave no device key stored.
        Assert.Null((await _o.AyarAsync()).CihazAnahtariSifreli);
    }

    [Fact]
    public async Task Parola_kurtarma_etkinlestirme_reddiyle_biter_ve_parola_degismez()
    {
        await _o.AyarlaAsync(BuroKodu, null);
        using var k = _o.Yerel.Services.CreateScope();

        var sonuc = await Denetleyici<ParolaKurtarController>(k).Index(
            new ParolaKurtarModeli { LisansAnahtari = Anahtar, YeniParola = "Yeni-Parola-1", YeniParolaTekrar = "Yeni-Parola-1" }, default);

        var model = Assert.IsType<ParolaKurtarModeli>(Assert.IsType<ViewResult>(sonuc).Model);
        Assert.Equal("Lisans anahtarı geçersiz.", model.Hata);
        Assert.False(model.Tamam);
        // admin still signs in with admin, so the refused recovery did not change the password.
        Assert.NotNull(await k.ServiceProvider.GetRequiredService<KullaniciServisi>().DogrulaAsync("admin", "admin"));
    }

    [Theory]
    [InlineData(0, LisansYenileyici.IptalMesaji)]
    [InlineData(409, "Lisans başka bir bilgisayarda etkin.")]
    [InlineData(200, "Merkezden gelen lisans belgesi doğrulanamadı.")]
    public async Task Lisans_yenileme_reddi_kaydedilir_ve_imzasiz_belge_yazilmaz(int durum, string sonuc)
    {
        await _o.AyarlaAsync(BuroKodu, "cihaz1.gizli");
        // Only the /lisans request is answered by the double; all other calls still reach Merkez.
        if (durum == 409) _o.Cevap = r => r.RequestUri!.AbsolutePath.EndsWith("/lisans") ? Yanit(HttpStatusCode.Conflict, new HataYaniti(ApiHataKodlari.BaskaBilgisayardaEtkin)) : null;
        // Returns 200 with a document whose signature cannot verify.
        if (durum == 200) _o.Cevap = r => r.RequestUri!.AbsolutePath.EndsWith("/lisans") ? Yanit(HttpStatusCode.OK, new ImzaliBelge("{}", "AAAA")) : null;
        var hatalar = _o.Sayi("hata");

        await _o.Yerel.Services.GetRequiredService<LisansYenileyici>().YenileAsync(default);

        Assert.StartsWith(sonuc, _o.Yerel.Services.GetRequiredService<LisansSorguKaydi>().SonSonuc);
        Assert.Null(_o.Yerel.Services.GetRequiredService<LisansDeposu>().Oku());
        // Only the case with the unverifiable document sends an error record to Merkez.
        Assert.Equal(hatalar + (durum == 200 ? 1 : 0), _o.Sayi("hata"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Lisans_birakma_merkezin_reddini_iletilmis_sayar_ve_yerel_lisansi_siler(bool komut)
    {
        await _o.AyarlaAsync(BuroKodu, "cihaz1.gizli");
        bool bildirildi;
        // Covers both ways to release the licence: the command-line LisansBirakici with its own
        // handler straight to Merkez, and Etkinlestirici inside the app.
        if (komut)
        {
            using var isleyici = new SocketsHttpHandler();
            var cikti = new StringWriter();
            Assert.Equal(LisansBirakici.Tamam, await LisansBirakici.CalistirAsync(_o.Veri, _o.Adres, isleyici, cikti, TextWriter.Null));
            bildirildi = cikti.ToString().Contains("Bu bilgisayardaki lisans bırakıldı.");
        }
        else
        {
            using var k = _o.Yerel.Services.CreateScope();
            bildirildi = (await k.ServiceProvider.GetRequiredService<Etkinlestirici>().BirakAsync(default)).MerkezBilgilendirildi;
        }

        // Merkez refuses the release, yet the release counts as reported, and the local office
        // code and device key are cleared anyway.
        Assert.True(bildirildi);
        var ayar = await _o.AyarAsync();
        Assert.Null(ayar.CihazAnahtariSifreli);
        Assert.Null(ayar.BuroKodu);
    }

    [Theory]
    [InlineData("0.9.0", 10, false)]
    [InlineData("1.0.0", 10, false)]
    [InlineData("2.0.0", 0, false)]
    [InlineData("2.0.0", 10, true)]
    public async Task Eski_esit_imzasiz_ya_da_bos_surum_teklif_olmaz(string surum, int boyut, bool imzasiz)
    {
        await _o.AyarlaAsync(BuroKodu, "cihaz1.gizli");
        // The zip holds boyut zero bytes, so the third case offers an empty package.
        File.WriteAllBytes(Path.Combine(_o.Paketler, surum + ".zip"), new byte[boyut]);
        if (imzasiz)
            _o.Cevap = r => r.RequestUri!.AbsolutePath.EndsWith("/surum/son")
                ? Yanit(HttpStatusCode.OK, new SurumYaniti(true, surum, null, true, null, null, new string('0', 64), null, boyut)) : null;
        var denetleyici = _o.Yerel.Services.GetRequiredService<SurumDenetleyici>();

        await denetleyici.DenetleAsync(default);

        // The check itself succeeds; none of these cases may turn into an offer.
        Assert.True(denetleyici.SonDenetimBasarili);
        Assert.Null(denetleyici.Teklif);
    }

    [Theory]
    [InlineData(false, "İnen paket doğrulanamadı")]
    [InlineData(true, "Paket indirilemedi")]
    public async Task Teklif_edilen_paket_inince_boyut_ozet_ve_imza_denetimiyle_reddedilir(bool degisti, string hata)
    {
        await _o.AyarlaAsync(BuroKodu, "cihaz1.gizli");
        var paket = Path.Combine(_o.Paketler, "2.0.0.zip");
        File.WriteAllBytes(paket, Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray());
        File.WriteAllText(Path.Combine(_o.Paketler, "2.0.0.txt"), "Yeni sürüm");
        var denetleyici = _o.Yerel.Services.GetRequiredService<SurumDenetleyici>();
        var hatalar = _o.Sayi("hata");

        await denetleyici.DenetleAsync(default);
        // The offer takes its version from the zip name, its notes from the txt file and its size
        // from the zip.
        Assert.Equal(("2.0.0", "Yeni sürüm", 5000L), (denetleyici.Teklif?.SurumNo, denetleyici.Teklif?.Notlar, denetleyici.Teklif?.Boyut));
        // Appending one byte after the offer makes the package differ from what was offered, so
        // the download fails with Paket indirilemedi. The unchanged package fails later, with İnen
        // paket doğrulanamadı.
        if (degisti) File.AppendAllText(paket, "x");

        Assert.False(await denetleyici.IndirAsync("2.0.0", null, default));

        Assert.Equal(IndirmeAsamasi.Hata, denetleyici.Ilerleme?.Asama);
        Assert.StartsWith(hata, denetleyici.Ilerleme?.Hata);
        // Neither failure may leave a package where GuncellemeServisi would look for it.
        Assert.False(File.Exists(_o.Yerel.Services.GetRequiredService<GuncellemeServisi>().PaketYolu("2.0.0")));
        // Only the unchanged package's failure sends an error record, which names surum-denetimi.
        Assert.Equal(hatalar + (degisti ? 0 : 1), _o.Sayi("hata"));
        if (!degisti) Assert.Contains("surum-denetimi", _o.Kayit("hata", hatalar + 1));
    }

    [Fact]
    public async Task Iki_ekli_talep_merkezde_saklanir_ve_numarasi_gosterilir()
    {
        await _o.AyarlaAsync(BuroKodu, "cihaz1.gizli");
        using var k = _o.Yerel.Services.CreateScope();
        var denetleyici = Denetleyici<TalepController>(k);
        IFormFile Dosya(string ad, string icerik)
        {
            var akis = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(icerik));
            return new FormFile(akis, 0, akis.Length, "dosyalar", ad) { Headers = new HeaderDictionary(), ContentType = "text/plain" };
        }

        var sonuc = await denetleyici.Gonder("Eksik fatura", "Fatura gorunmuyor", [Dosya("fatura.xml", "<Invoice/>"), Dosya("not.txt", "ek not")], default);

        Assert.Equal("/talep", Assert.IsType<RedirectResult>(sonuc).Url);
        // The new talep record's id equals the talep count, and that id is shown to the user.
        var id = _o.Sayi("talep");
        Assert.Equal($"Talebiniz iletildi (no: {id}).", denetleyici.TempData["Mesaj"]);
        var klasor = Path.Combine(_o.Kayitlar, "talep", id.ToString());
        Assert.Contains("Eksik fatura", _o.Kayit("talep", id));
        // Attachments are stored with a 1-based prefix in the order they were sent.
        Assert.Equal("<Invoice/>", File.ReadAllText(Path.Combine(klasor, "1-fatura.xml")));
        Assert.Equal("ek not", File.ReadAllText(Path.Combine(klasor, "2-not.txt")));
    }

    [Fact]
    public async Task Yakalanmamis_hata_merkeze_bir_kez_raporlanir()
    {
        await _o.AyarlaAsync(BuroKodu, "cihaz1.gizli");
        var hatalar = _o.Sayi("hata");
        // The next delegate always throws, so the middleware's catch path runs.
        var ara = new HataAraKatmani(_ => throw new InvalidOperationException("deneme hatasi"),
            _o.Yerel.Services.GetRequiredService<HataRaporlayici>(), NullLogger<HataAraKatmani>.Instance);
        var http = new DefaultHttpContext { RequestServices = _o.Yerel.Services };
        http.Request.Path = "/deneme";
        http.Request.Headers.Accept = "application/json";

        await ara.InvokeAsync(http);

        Assert.Equal(500, http.Response.StatusCode);
        // The report is sent in the background: poll up to 100 times every 100 ms until a record
        // appears, then wait 500 ms more so that a second report would be caught.
        for (var i = 0; i < 100 && _o.Sayi("hata") == hatalar; i++) await Task.Delay(100);
        await Task.Delay(500);
        Assert.Equal(hatalar + 1, _o.Sayi("hata"));
        Assert.Contains("deneme hatasi", _o.Kayit("hata", hatalar + 1));
    }
}
