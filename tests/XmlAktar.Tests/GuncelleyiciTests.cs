// Tests for the updater (XmlAktar.Guncelleyici): applying an approved package through Uygulayici, refusing a bad one,
// rolling back a failed start, recovering an interrupted apply, and the maintenance page.
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using XmlAktar.Guncelleyici;
using XmlAktar.Sozlesme.Guncelleme;

namespace XmlAktar.Tests;

/// <summary>
/// Runs Uygulayici against a temp folder tree that holds a fake installed 1.0.0 program, its data
/// folder and the update folder. The two doubles, one for the local service and one for the
/// maintenance page, write every call into one shared list, so tests can assert the exact order of
/// stop, maintenance page and start. Each test either builds a package or leaves a half-finished
/// apply on disk. It then calls DenetleVeUygulaAsync or YaridaKalaniToparlaAsync and checks the
/// program folder, yerel.db and the JSON files left in the update folder. The last test starts the
/// real HttpBakimSayfasi and queries it over HTTP.
/// </summary>
public sealed class GuncelleyiciTests : IDisposable
{
	/// <summary>
	/// xUnit builds a new instance for each test, so each test gets its own temp root, which
	/// Dispose deletes with everything under it.
	/// </summary>
	private readonly string _kok = Directory.CreateTempSubdirectory("guncelleyici-").FullName;
	/// <summary>
	/// Both doubles append here in call order; tests compare it with sequences such as durdur,
	/// bakım 5200, bakım kapandı, başlat.
	/// </summary>
	private readonly List<string> _olaylar = [];
	private readonly YerelCift _yerel;

	private string Veri => Path.Combine(_kok, "veri");
	/// <summary>
	/// This is the install folder that an apply replaces as a whole, including the guncelleyici
	/// subfolder, which the success test expects to find unchanged.
	/// </summary>
	private string Program => Path.Combine(_kok, "program");
	private string Klasor => Path.Combine(Veri, "guncelleme");

	public GuncelleyiciTests()
	{
		// Installed 1.0.0: the program, the updater's own folder (protected) and the database.
		Directory.CreateDirectory(Path.Combine(Program, "guncelleyici"));
		// The main program's text is the version YerelCift reports, so writing 1.1.0 or bozuk here
		// is how a test changes what the running service claims to be.
		File.WriteAllText(Path.Combine(Program, Uygulayici.AnaProgram), "1.0.0");
		// eski.dll exists only in 1.0.0, so its absence after success and its return after
		// rollback show that the folder was swapped, not merged.
		File.WriteAllText(Path.Combine(Program, "eski.dll"), "eski");
		File.WriteAllText(Path.Combine(Program, "guncelleyici", "XmlAktar.Guncelleyici"), "g");
		Directory.CreateDirectory(Klasor);
		// The database text names its version, so a test can tell whether the 1.0.0 data came back
		// after a rollback.
		File.WriteAllText(Path.Combine(Veri, "yerel.db"), "veri 1.0.0");
		_yerel = new YerelCift(Program, _olaylar);
	}

	public void Dispose() => Directory.Delete(_kok, recursive: true);

	/// <summary>
	/// saglikSn goes to SaglikSuresiSn; the rollback test passes 1 instead of the default 30,
	/// because there 1.1.0 is never reported.
	/// </summary>
	private Uygulayici Yap(int saglikSn = 30) => new(_yerel, new BakimCift(_olaylar),
		Options.Create(new GuncelleyiciAyarlari { VeriKlasoru = Veri, UygulamaKlasoru = Program, SaglikSuresiSn = saglikSn }),
		TimeProvider.System, NullLogger<Uygulayici>.Instance);

	/// <summary>Writes 1.1.0.zip (main program holding <paramref name="ana"/>, or none) and has XmlAktar.Yerel offer it with its hash.</summary>
	private void Paket(string? ana, string? sha256 = null)
	{
		// The source folder has a fixed name, so each test calls Paket at most once.
		string kaynak = Directory.CreateDirectory(Path.Combine(_kok, "paket")).FullName;
		// With ana null the zip has no main program, which is the second refused case.
		if (ana is not null) File.WriteAllText(Path.Combine(kaynak, Uygulayici.AnaProgram), ana);
		File.WriteAllText(Path.Combine(kaynak, "yeni.dll"), "yeni");
		// The zip name matches the 1.1.0 that YerelCift reports as available.
		string zip = Path.Combine(Klasor, "1.1.0.zip");
		ZipFile.CreateFromDirectory(kaynak, zip);
		// With no digest given, the zip's real lowercase hex SHA-256 is offered; the test's "00"
		// can never match it.
		_yerel.Sha256 = sha256 ?? Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(zip)));
	}

	private T Oku<T>(string ad) => JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(Klasor, ad)), GuncelleyiciSozlesmesi.Json)!;

	/// <summary>
	/// The collection expression puts the root first, so Icerik("program", "eski.dll") reads
	/// _kok/program/eski.dll.
	/// </summary>
	private string Icerik(params string[] yol) => File.ReadAllText(Path.Combine([_kok, .. yol]));

	[Fact]
	public async Task OnaylananPaket_HizmetDurur_BakimSayfasiAcilir_ProgramDegisir_YeniSurumAcilir()
	{
		Paket("1.1.0");

		GuncellemeSonucu? sonuc = await Yap().DenetleVeUygulaAsync(default);

		Assert.Equal(("1.0.0", "1.1.0", true), (sonuc!.EskiSurum, sonuc.YeniSurum, sonuc.Basarili));
		// Port 5200 comes from YerelCift.Port: the page holds the service's port while the service
		// is stopped and is closed before the service starts again.
		Assert.Equal(["durdur", "bakım 5200", "bakım kapandı", "başlat"], _olaylar);
		Assert.Equal("1.1.0", Icerik("program", Uygulayici.AnaProgram));
		Assert.True(File.Exists(Path.Combine(Program, "yeni.dll")));
		Assert.False(File.Exists(Path.Combine(Program, "eski.dll")));
		Assert.Equal("g", Icerik("program", "guncelleyici", "XmlAktar.Guncelleyici"));
		// Package, trace and unpacked folder are gone; the result files tell of success.
		Assert.Equal(["guncelleyici.json", "sonuc.json", "yedek"],
			Directory.GetFileSystemEntries(Klasor).Select(Path.GetFileName).Order());
		Assert.True(Oku<GuncellemeSonucu>("sonuc.json").Basarili);
		Assert.Null(Oku<GuncelleyiciDurumu>("guncelleyici.json").BasarisizSurum);
	}

	[Theory]
	[InlineData("1.1.0", "00", "Güncelleme paketinin özeti tutmuyor.")]
	[InlineData(null, null, "Güncelleme paketinde program dosyası yok.")]
	public async Task BozukPaket_Reddedilir_HizmetDurmaz_AyniSurumYenidenDenenmez(string? ana, string? sha256, string hata)
	{
		Paket(ana, sha256);
		Uygulayici uygulayici = Yap();

		GuncellemeSonucu? sonuc = await uygulayici.DenetleVeUygulaAsync(default);

		Assert.Equal((false, hata), (sonuc!.Basarili, sonuc.HataMesaji));
		// No events means the package is refused before the service is ever stopped.
		Assert.Empty(_olaylar);
		Assert.Equal("1.0.0", Icerik("program", Uygulayici.AnaProgram));
		Assert.Equal(hata, Oku<GuncellemeSonucu>("sonuc.json").HataMesaji);
		// The failed version is recorded, and the second call below returns null, so 1.1.0 is not
		// retried.
		Assert.Equal("1.1.0", Oku<GuncelleyiciDurumu>("guncelleyici.json").BasarisizSurum);
		Assert.Null(await uygulayici.DenetleVeUygulaAsync(default));
	}

	[Fact]
	public async Task YeniSurumAcilmazsa_ProgramVeVeritabaniGeriDoner()
	{
		// The new program starts, touches the database, but never reports 1.1.0.
		Paket("bozuk");
		// Acilinca runs inside BaslatAsync, when the new program starts; it changes the database
		// and adds a -wal file, then clears itself so that the restart after rollback does not
		// repeat this.
		_yerel.Acilinca = () =>
		{
			File.WriteAllText(Path.Combine(Veri, "yerel.db"), "veri 1.1.0");
			File.WriteAllText(Path.Combine(Veri, "yerel.db-wal"), "wal");
			_yerel.Acilinca = null;
		};

		GuncellemeSonucu? sonuc = await Yap(saglikSn: 1).DenetleVeUygulaAsync(default);

		Assert.False(sonuc!.Basarili);
		// The second durdur and başlat pair is the rollback: the service stops, the old files come
		// back and 1.0.0 starts.
		Assert.Equal(["durdur", "bakım 5200", "bakım kapandı", "başlat", "durdur", "başlat"], _olaylar);
		Assert.Equal("1.0.0", Icerik("program", Uygulayici.AnaProgram));
		Assert.Equal("eski", Icerik("program", "eski.dll"));
		Assert.False(File.Exists(Path.Combine(Program, "yeni.dll")));
		// Only yerel.db is expected: the -wal file written by the new version must be removed
		// along with the restored database.
		Assert.Equal(["yerel.db"], Directory.GetFiles(Veri).Select(Path.GetFileName));
		Assert.Equal("veri 1.0.0", Icerik("veri", "yerel.db"));
		Assert.False(File.Exists(Path.Combine(Klasor, "uygulaniyor.json")));
		Assert.Equal("1.1.0", Oku<GuncelleyiciDurumu>("guncelleyici.json").BasarisizSurum);
	}

	[Fact]
	public async Task AcilistaYaridaKalanIz_OncekiSurumeDondurur()
	{
		// An apply stopped after the backup and halfway through the swap.
		Directory.CreateDirectory(Path.Combine(Klasor, "yedek", "veri"));
		Directory.Move(Program, Path.Combine(Klasor, "yedek", "program"));
		File.Move(Path.Combine(Veri, "yerel.db"), Path.Combine(Klasor, "yedek", "veri", "yerel.db"));
		Directory.CreateDirectory(Path.Combine(Program, "guncelleyici"));
		File.WriteAllText(Path.Combine(Program, Uygulayici.AnaProgram), "1.1.0");
		File.WriteAllText(Path.Combine(Veri, "yerel.db"), "veri 1.1.0");
		// The trace uses camelCase property names, which the contract's JSON options must accept.
		File.WriteAllText(Path.Combine(Klasor, "uygulaniyor.json"), """{"eskiSurum":"1.0.0","yeniSurum":"1.1.0"}""");

		GuncellemeSonucu? sonuc = await Yap().YaridaKalaniToparlaAsync(default);

		// Recovery reports a failure that carries the versions from the trace, and it restores the
		// backup.
		Assert.Equal(("1.0.0", "1.1.0", false), (sonuc!.EskiSurum, sonuc.YeniSurum, sonuc.Basarili));
		Assert.Equal("1.0.0", Icerik("program", Uygulayici.AnaProgram));
		Assert.Equal("eski", Icerik("program", "eski.dll"));
		Assert.Equal("veri 1.0.0", Icerik("veri", "yerel.db"));
		Assert.False(File.Exists(Path.Combine(Klasor, "uygulaniyor.json")));
		// Only the last event is checked: the service must be running again after recovery.
		Assert.Equal("başlat", _olaylar[^1]);
		Assert.False(Oku<GuncellemeSonucu>("sonuc.json").Basarili);
	}

	[Fact]
	public async Task BozukIz_GeriKonamazsa_KalirVeSonrakiAcilistaTekrarDenenir()
	{
		// A corrupt trace, and a restore that fails because a file stands where the program folder goes.
		Directory.CreateDirectory(Path.Combine(Klasor, "yedek", "veri"));
		Directory.Move(Program, Path.Combine(Klasor, "yedek", "program"));
		// The database is copied, not moved, so the live yerel.db stays in place beside its
		// backup.
		File.Copy(Path.Combine(Veri, "yerel.db"), Path.Combine(Klasor, "yedek", "veri", "yerel.db"));
		// A plain file at the program path makes the restore of the program folder fail.
		File.WriteAllText(Program, "engel");
		string iz = Path.Combine(Klasor, "uygulaniyor.json");
		File.WriteAllText(iz, "{bozuk");

		// The trace can't be read and the restore fails, so the trace must stay for the next
		// start.
		Assert.Null(await Yap().YaridaKalaniToparlaAsync(default));
		Assert.True(File.Exists(iz));

		// With the blocker gone, a second run restores the program and deletes the trace; it still
		// returns null, as the trace gives no versions.
		File.Delete(Program);
		Assert.Null(await Yap().YaridaKalaniToparlaAsync(default));
		Assert.False(File.Exists(iz));
		Assert.Equal("1.0.0", Icerik("program", Uygulayici.AnaProgram));
	}

	[Fact]
	public async Task BakimSayfasi_PortuTutar_IlerlemeyiVerir_KapaninaBirakir()
	{
		// Binding to port 0 lets the OS choose a free port, which is read back and released for
		// the page to take.
		TcpListener bos = new(IPAddress.Loopback, 0);
		bos.Start();
		int port = ((IPEndPoint)bos.LocalEndpoint).Port;
		bos.Stop();
		HttpBakimSayfasi sayfa = new(NullLogger<HttpBakimSayfasi>.Instance);
		using HttpClient http = new() { BaseAddress = new Uri($"http://127.0.0.1:{port}") };

		sayfa.Baslat(port);
		sayfa.Ilerleme(new GuncelleyiciIlerlemesi("1.0.0", "1.1.0", "Yedek alınıyor.", DateTimeOffset.UtcNow));
		// Any path other than the progress path is expected to answer 503 with a page that says
		// güncelleniyor.
		HttpResponseMessage ana = await http.GetAsync("/giris");
		using JsonDocument ilerleme = JsonDocument.Parse(await http.GetStringAsync(GuncelleyiciSozlesmesi.IlerlemeYolu));
		// The page is stopped before the asserts, so the request below must fail to connect, which
		// shows the port was released.
		sayfa.Durdur();

		Assert.Equal(HttpStatusCode.ServiceUnavailable, ana.StatusCode);
		Assert.Contains("güncelleniyor", await ana.Content.ReadAsStringAsync());
		// The progress JSON gives the target version under hedef and the message under mesaj.
		Assert.Equal("1.1.0", ilerleme.RootElement.GetProperty("hedef").GetString());
		Assert.Equal("Yedek alınıyor.", ilerleme.RootElement.GetProperty("mesaj").GetString());
		await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync("/"));
	}

	/// <summary>The local service: reports the version written in the installed main program while it runs.</summary>
	private sealed class YerelCift(string program, List<string> olaylar) : IYerelServis
	{
		/// <summary>
		/// Starts true, as the installed service runs; while it is false, DurumAsync returns null.
		/// </summary>
		private bool _calisiyor = true;
		public string? Sha256 { get; set; }
		public Action? Acilinca { get; set; }
		public int Port => 5200;

		/// <summary>
		/// Reads the installed version from the main program file on each call, so a swapped or
		/// restored folder changes what is reported. It always offers 1.1.0 with the current
		/// Sha256.
		/// </summary>
		public Task<YerelDurum?> DurumAsync(CancellationToken ct) => Task.FromResult(_calisiyor
			? new YerelDurum(File.ReadAllText(Path.Combine(program, Uygulayici.AnaProgram)), false, true, "1.1.0", Sha256)
			: null);

		public Task<bool> DurdurAsync(CancellationToken ct)
		{
			olaylar.Add("durdur");
			_calisiyor = false;
			return Task.FromResult(true);
		}

		public Task BaslatAsync(CancellationToken ct)
		{
			olaylar.Add("başlat");
			_calisiyor = true;
			// Runs after the double is marked running, so Acilinca sees a started service.
			Acilinca?.Invoke();
			return Task.CompletedTask;
		}
	}

	/// <summary>
	/// Records only start and stop of the page; progress updates are ignored here and are tested
	/// against HttpBakimSayfasi instead.
	/// </summary>
	private sealed class BakimCift(List<string> olaylar) : IBakimSayfasi
	{
		public void Baslat(int port) => olaylar.Add($"bakım {port}");
		public void Durdur() => olaylar.Add("bakım kapandı");
		public void Ilerleme(GuncelleyiciIlerlemesi ilerleme) { }
	}
}
