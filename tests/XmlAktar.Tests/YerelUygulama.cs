// The web app (XmlAktar.Yerel) as Program.cs joins it, on a temp data folder of its own, with the licence
// renewal and version check off and the central server pointed at a closed local port.
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace XmlAktar.Tests;

public sealed class YerelUygulama : WebApplicationFactory<Program>
{
	public string VeriKlasoru { get; } = Directory.CreateTempSubdirectory("xmlaktar-yerel-").FullName;

	protected override void ConfigureWebHost(IWebHostBuilder b)
	{
		b.UseSetting("Yerel:VeriKlasoru", VeriKlasoru);
		b.UseSetting("Yerel:MerkezAdresi", "http://127.0.0.1:9");
		b.UseSetting("Yerel:LisansYenileyiciEtkin", "false");
		b.UseSetting("Yerel:SurumDenetleyiciEtkin", "false");
	}

	/// <summary>Bir kapsamda servis alıp çalıştırır.</summary>
	public async Task<T> Kapsamda<T>(Func<IServiceProvider, Task<T>> is_)
	{
		using var kapsam = Services.CreateScope();
		return await is_(kapsam.ServiceProvider);
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		try { Directory.Delete(VeriKlasoru, true); } catch (IOException) { }
	}
}
