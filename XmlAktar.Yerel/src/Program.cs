/*
 * Starts the local web host and its Windows service. Two command-line maintenance commands are
 * handled first; when one matches, it runs and sets the exit code, and no server starts. Otherwise
 * the code registers settings, the SQLite context, data protection, HTTP clients, the integrator
 * clients, licence and update services, rate limits, cookie login and MVC. After the build it
 * checks the data folder, migrates and seeds the database, then wires the middleware and the root
 * redirect. The database and the data-protection keys both live under VeriKlasoru, so that folder
 * must be valid before either is touched.
 */
using System.IO;
using System.Runtime.Loader;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.RateLimiting;
using System.Threading.RateLimiting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.WebEncoders;
using XmlAktar.Sozlesme.Imza;
using XmlAktar.Yerel;
using XmlAktar.Yerel.Calisma;
using XmlAktar.Yerel.Entegrator;
using XmlAktar.Yerel.Guvenlik;
using XmlAktar.Yerel.Gorunum;
using XmlAktar.Yerel.Guncelleme;
using XmlAktar.Yerel.Hedef;
using XmlAktar.Yerel.Isler;
using XmlAktar.Yerel.Kimlik;
using XmlAktar.Yerel.Log;
using XmlAktar.Yerel.Merkez;
using XmlAktar.Yerel.Lisans;
using XmlAktar.Yerel.Raporlar;
using XmlAktar.Yerel.Veri;

// These checks run before the builder is created, so a maintenance command never starts the web
// host or binds ports.
if (ParolaSifirlayici.KomutMu(args))
{
	Environment.ExitCode = await ParolaSifirlayici.KomutuCalistirAsync(args);
	return;
}

if (LisansBirakici.KomutMu(args))
{
	Environment.ExitCode = await LisansBirakici.KomutuCalistirAsync(args);
	return;
}

var builder = WebApplication.CreateBuilder(args);

builder.Host.UseWindowsService();

builder.Services.Configure<YerelAyarlari>(builder.Configuration.GetSection("Yerel"));
builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddSingleton<SifreKasasi>();
builder.Services.AddSingleton<DevExpressLisansi>();

// The data folder is created each time a context is built, so the database file
// VeriKlasoru/yerel.db can be opened even when the folder is missing.
builder.Services.AddDbContext<YerelDbContext>((sp, o) =>
{
	YerelAyarlari ayar = sp.GetRequiredService<IOptions<YerelAyarlari>>().Value;
	Directory.CreateDirectory(ayar.VeriKlasoru);
	o.UseSqlite($"Data Source={Path.Combine(ayar.VeriKlasoru, "yerel.db")}");
});

// The fixed application name and the key folder VeriKlasoru/anahtar/dp decide which keys can read
// protected data; changing either makes existing cookies and protected values unreadable.
IDataProtectionBuilder koruma = builder.Services.AddDataProtection()
	.SetApplicationName("XmlAktarYerel");
// DPAPI exists only on Windows; elsewhere the keys stay unencrypted in the key folder.
if (OperatingSystem.IsWindows())
	koruma.ProtectKeysWithDpapi();

builder.Services.AddOptions<KeyManagementOptions>()
    .Configure<IOptions<YerelAyarlari>, ILoggerFactory>((o, ayar, lf) => o
        .XmlRepository = new FileSystemXmlRepository(
            new DirectoryInfo(Path.Combine(ayar.Value.VeriKlasoru, "anahtar", "dp")), lf));

builder.Services.AddHttpClient(MerkezIstemcisi.IstemciAdi, (sp, istemci) =>
{
	istemci.BaseAddress = new Uri(sp.GetRequiredService<IOptions<YerelAyarlari>>().Value.MerkezAdresi);
	// This client has no timeout of its own, so a request ends only when its caller cancels or the
	// connection fails.
	istemci.Timeout = Timeout.InfiniteTimeSpan;
});
builder.Services.AddScoped<MerkezIstemcisi>();
builder.Services.AddHttpClient(Soap.IstemciAdi, istemci => istemci.Timeout = TimeSpan.FromSeconds(100));
builder.Services.AddScoped<EntegratorHesaplari>();

// Resolving IEnumerable<IEntegratorIstemcisi> yields all seven clients in this order, while
// resolving a single instance yields only the last one registered.
builder.Services.AddSingleton<IEntegratorIstemcisi, ZirveDonusumIstemcisi>();
builder.Services.AddSingleton<IEntegratorIstemcisi, SovosIstemcisi>();
builder.Services.AddSingleton<IEntegratorIstemcisi, MikrogrupIstemcisi>();
builder.Services.AddSingleton<IEntegratorIstemcisi, EdmIstemcisi>();
builder.Services.AddSingleton<IEntegratorIstemcisi, UyumsoftIstemcisi>();
builder.Services.AddSingleton<IEntegratorIstemcisi, QnbIstemcisi>();
builder.Services.AddSingleton<IEntegratorIstemcisi, BilgiIstemcisi>();

builder.Services.AddSingleton<ImzaDogrulayici>(_ => new ImzaDogrulayici(MerkezAnahtari.AcikAnahtarPem()));
builder.Services.AddSingleton<LisansDeposu>();
builder.Services.AddSingleton<LisansSorguKaydi>();
builder.Services.AddSingleton<LisansDurumServisi>();
builder.Services.AddSingleton<LisansYenileyici>();
// The hosted service is taken from the singleton registration, so the rest of the app and the host
// share one instance.
builder.Services.AddHostedService(sp => sp.GetRequiredService<LisansYenileyici>());
builder.Services.AddScoped<Etkinlestirici>();
builder.Services.AddSingleton<GuncellemeServisi>();
builder.Services.AddSingleton<SurumDenetleyici>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<SurumDenetleyici>());
builder.Services.AddScoped<KullaniciServisi>();
builder.Services.AddScoped<GorunumAyarServisi>();
builder.Services.AddScoped<IHedefOrtami, ZirveHedefOrtami>();
builder.Services.AddSingleton<CalismaAlanlari>();
builder.Services.AddScoped<IslemLogcusu>();
builder.Services.AddSingleton<ArkaPlanIsleri>();
builder.Services.AddSingleton<GorunumCalistirici>();
builder.Services.AddSingleton<HataRaporlayici>();

// The window comes from configuration, defaults to 60 seconds and is never below 1; a value of 0
// gives 1 second.
TimeSpan girisPenceresi = TimeSpan.FromSeconds(Math.Max(1, builder.Configuration.GetValue<int>("Yerel:GirisSiniriPenceresiSn", 60)));
builder.Services.AddRateLimiter(o =>
{
	// Each remote IP gets its own window of 10 attempts with no queue; requests without an address
	// all share the one "bilinmiyor" partition.
	o.AddPolicy(GirisSiniri.Politika, http => RateLimitPartition.GetFixedWindowLimiter(
		http.Connection.RemoteIpAddress?.ToString() ?? "bilinmiyor",
		_ => new FixedWindowRateLimiterOptions
		{
			PermitLimit = 10,
			Window = girisPenceresi,
			QueueLimit = 0
		}));
	o.AddPolicy(ParolaKurtarSiniri.Politika, http => RateLimitPartition.GetFixedWindowLimiter(
		http.Connection.RemoteIpAddress?.ToString() ?? "bilinmiyor",
		_ => new FixedWindowRateLimiterOptions
		{
			PermitLimit = 5,
			Window = girisPenceresi,
			QueueLimit = 0
		}));
	// The rejection response is chosen from the endpoint's policy name; any endpoint other than
	// "parola-kurtar" gets the login rejection.
	o.OnRejected = static (baglam, _) => baglam.HttpContext.GetEndpoint()?.Metadata.GetMetadata<Microsoft.AspNetCore.RateLimiting.EnableRateLimitingAttribute>()?.PolicyName == ParolaKurtarSiniri.Politika
		? ParolaKurtarSiniri.ReddetAsync(baglam.HttpContext)
		: GirisSiniri.ReddetAsync(baglam.HttpContext);
});

builder.Services.AddAuthentication(YerelKimlik.Sema)
	.AddCookie(YerelKimlik.Sema, o =>
	{
		o.Cookie.Name = YerelKimlik.CerezAdi;
		o.Cookie.HttpOnly = true;
		o.Cookie.SameSite = SameSiteMode.Strict;
		// The cookie is marked Secure only when the request itself came over HTTPS.
		o.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
		o.ExpireTimeSpan = TimeSpan.FromHours(10);
		o.SlidingExpiration = true;
		o.LoginPath = YerelKimlik.GirisYolu;
		o.Events.OnValidatePrincipal = YerelKimlik.DogrulaAsync;
		o.Events.OnRedirectToLogin = c =>
		{
			// AJAX calls get a plain 401 rather than the HTML of a redirect.
			if (YerelKimlik.AjaxMi(c.Request)) c.Response.StatusCode = StatusCodes.Status401Unauthorized;
			else c.Response.Redirect(c.RedirectUri);
			return Task.CompletedTask;
		};
		o.Events.OnRedirectToAccessDenied = c =>
		{
			c.Response.StatusCode = StatusCodes.Status403Forbidden;
			return Task.CompletedTask;
		};
	});
builder.Services.AddAuthorization(o =>
{
	o.AddPolicy(YerelKimlik.YoneticiPolitikasi, p => p.RequireRole(YerelRoller.Yonetici));
	// Every endpoint without its own authorization metadata requires a signed-in user, so public
	// endpoints must opt out with AllowAnonymous.
	o.FallbackPolicy = new AuthorizationPolicyBuilder()
		.RequireAuthenticatedUser()
		.Build();
});
builder.Services.AddControllersWithViews(o =>
{
	// Antiforgery tokens are checked on every unsafe-method controller action.
	o.Filters.Add(new AutoValidateAntiforgeryTokenAttribute());
	o.Filters.Add(new ParolaDegisimiZorunluFiltresi());
});

// Allowing all Unicode ranges keeps non-Latin text, such as Turkish letters, unescaped in rendered
// views.
builder.Services.Configure<WebEncoderOptions>(o =>
	o.TextEncoderSettings = new TextEncoderSettings(UnicodeRanges.All));

WebApplication app = builder.Build();

YerelAyarlari.VeriKlasorunuDogrula(app.Services.GetRequiredService<IOptions<YerelAyarlari>>().Value.VeriKlasoru);

// Birincil kurum veritabanı: yerelin iş verisi burada tutulur ve sunucu açılırken
// migration'lar otomatik uygulanır.
using (IServiceScope kapsam = app.Services.CreateScope())
{
	var db = kapsam.ServiceProvider.GetRequiredService<YerelDbContext>();
	db.Database.Migrate();
	// The single settings row with Id 1 is added only when it is missing, so a restart never
	// creates a duplicate.
	if (!db.BuroAyarlari.Any(x => x.Id == 1))
	{
		db.BuroAyarlari.Add(new BuroAyari { Id = 1 });
		db.SaveChanges();
	}
	await new KullaniciServisi(db).VarsayilanYoneticiyiOlusturAsync();
}

// Registered first, so it wraps every later middleware and endpoint.
app.UseMiddleware<HataAraKatmani>();
app.UseStaticFiles();
app.UseRouting();
// Placed after routing so the endpoint's policy metadata is known, and before authentication so
// rejected attempts stop early.
app.UseRateLimiter();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.MapGet("/saglik", () => "ok").AllowAnonymous();
// The route is anonymous so it can send signed-out users to /giris itself. The checks run in
// order: signed out, a pending forced password change, an administrator with setup still
// incomplete, and otherwise /firma.
app.MapGet("/", async (HttpContext http, YerelDbContext db, LisansDurumServisi lisans) =>
{
	if (http.User.Identity?.IsAuthenticated != true)
		return Results.Redirect(YerelKimlik.GirisYolu);
	if (http.Items[YerelKimlik.ParolaDegismeliAnahtari] is true)
		return Results.Redirect(YerelKimlik.ParolaDegistirYolu);
	if (http.User.IsInRole(YerelRoller.Yonetici) && await XmlAktar.Yerel.Controllers.KurulumController.EksikMiAsync(db, lisans))
		return Results.Redirect("/kurulum");
	return Results.Redirect(YerelKimlik.VarsayilanSayfa);
}).AllowAnonymous();

app.Run();
