/*
 * Builds the Windows service host and binds the Guncelleyici configuration section to
 * GuncelleyiciAyarlari. It registers the system clock, the local service, the HTTP maintenance
 * page and Uygulayici as singletons, then runs GuncellemeDongusu as the hosted loop.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using XmlAktar.Guncelleyici;

HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(o => o.ServiceName = "XmlAktarGuncelleyici");

builder.Services.Configure<GuncelleyiciAyarlari>(builder.Configuration.GetSection(GuncelleyiciAyarlari.Bolum));
builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddSingleton<IYerelServis, WindowsYerelServis>();
builder.Services.AddSingleton<IBakimSayfasi, HttpBakimSayfasi>();
builder.Services.AddSingleton<Uygulayici>();
builder.Services.AddHostedService<GuncellemeDongusu>();

// Run blocks until the service stops, and stopping cancels the token that GuncellemeDongusu loops
// on.
builder.Build().Run();
