// Tests for the contracts (XmlAktar.Sozlesme): licence key text, signatures, version numbers and Istanbul time.
using System.Security.Cryptography;
using System.Text;
using XmlAktar.Sozlesme;
using XmlAktar.Sozlesme.Imza;
using XmlAktar.Sozlesme.Lisans;
using XmlAktar.Sozlesme.Zaman;

namespace XmlAktar.Tests;

public class SozlesmeTests
{
	[Fact]
	public void LisansAnahtari_BicimlenipCozulur_TekKarakterDegisinceReddedilir()
	{
		// The key packs an 8-character id and a 20-character body; the pattern wants "XA" then six
		// dash-separated groups of five, so 8 + 20 + 2 check characters = 30 = 6 × 5.
		string anahtar = LisansAnahtari.Bicimle("ABCD2345", "QRSTVWXYZ23456789ABC");
		Assert.Matches("^XA(-[A-Z2-9]{5}){6}$", anahtar);
		// Coz must still accept the key with spaces around it, in lower case and with en dashes
		// instead of hyphens, and give back the id and body as a tuple.
		Assert.Equal(("ABCD2345", "QRSTVWXYZ23456789ABC"), LisansAnahtari.Coz(" " + anahtar.ToLowerInvariant().Replace('-', '\u2013') + " "));

		// Changing one body character breaks the two check characters.
		char[] bozuk = anahtar.ToCharArray();
		// Index 4 is the second character of the first group after "XA-". The ternary makes sure
		// the character really changes whatever it was.
		bozuk[4] = bozuk[4] == 'A' ? 'B' : 'A';
		Assert.Null(LisansAnahtari.Coz(new string(bozuk)));
		// An id containing 'I' makes Bicimle throw instead of producing a key, so 'I' is outside
		// the alphabet it accepts.
		Assert.Throws<ArgumentException>(() => LisansAnahtari.Bicimle("ABCD234I", "QRSTVWXYZ23456789ABC"));
	}

	[Fact]
	public void Imza_BaytVeAkisDogrulanir_DegisenBaytReddedilir()
	{
		using ECDsa ozel = ECDsa.Create(ECCurve.NamedCurves.nistP256);
		var imzalayici = new Imzalayici(ozel);
		// The verifier gets only the public half, as SubjectPublicKeyInfo PEM, so a pass shows the
		// public key alone is enough to check what the private key signed.
		var dogrulayici = new ImzaDogrulayici(ozel.ExportSubjectPublicKeyInfoPem());
		byte[] veri = Encoding.UTF8.GetBytes("paket içeriği");

		string imza = imzalayici.Imzala(veri);
		Assert.True(dogrulayici.Dogrula(veri, imza));
		// Each stream call gets its own MemoryStream so that each one reads the data from position
		// zero.
		Assert.True(dogrulayici.DogrulaAkis(new MemoryStream(veri), imzalayici.ImzalaAkis(new MemoryStream(veri))));
		veri[0] ^= 1;
		Assert.False(dogrulayici.Dogrula(veri, imza));
		// A signature that is not base64 makes Dogrula return false rather than throw.
		Assert.False(dogrulayici.Dogrula(veri, "base64 değil"));
	}

	[Fact]
	public void BelgeyiDogrula_ImzaliBelgeyiOkur_DegismisBelgeyiReddeder()
	{
		using ECDsa ozel = ECDsa.Create(ECCurve.NamedCurves.nistP256);
		var imzalayici = new Imzalayici(ozel);
		var dogrulayici = new ImzaDogrulayici(ozel.ExportSubjectPublicKeyInfoPem());
		var belge = new LisansBelgesi("ABCD2345", "Büro", "makine", "Yillik", new DateOnly(2027, 1, 31), "Etkin",
			DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch.AddDays(7));
		string json = LisansBelgesiJson.Yaz(belge);

		// BelgeyiDogrula checks the signature against the UTF-8 bytes of the JSON text and only
		// then reads the document into the out value, which must equal the one written.
		Assert.True(dogrulayici.BelgeyiDogrula(new ImzaliBelge(json, imzalayici.Imzala(Encoding.UTF8.GetBytes(json))), out var okunan));
		Assert.Equal(belge, okunan);

		string degismis = json.Replace("makine", "makina");
		// The signature is still over the original JSON, so the edited text fails and the out
		// value is null.
		Assert.False(dogrulayici.BelgeyiDogrula(new ImzaliBelge(degismis, imzalayici.Imzala(Encoding.UTF8.GetBytes(json))), out okunan));
		Assert.Null(okunan);
		// A valid signature over text that is no licence document is refused too.
		Assert.False(dogrulayici.BelgeyiDogrula(new ImzaliBelge("null", imzalayici.Imzala(Encoding.UTF8.GetBytes("null"))), out _));
	}

	/// <summary>
	/// Only three dot-separated numbers pass, with leading zeros dropped (01.2.003 gives 1.2.3).
	/// Two parts, a trailing newline, a part too large to hold and a "v" prefix all give null.
	/// </summary>
	[Theory]
	[InlineData("1.2.3", "1.2.3")]
	[InlineData("01.2.003", "1.2.3")]
	[InlineData("1.2", null)]
	[InlineData("1.2.3\n", null)]
	[InlineData("1.2.99999999999", null)]
	[InlineData("v1.2.3", null)]
	public void SurumNo_Normallestir(string girdi, string? beklenen) =>
		Assert.Equal(beklenen, SurumNo.Normallestir(girdi));

	[Fact]
	public void IstanbulSaati_GunSinirlari()
	{
		// Istanbul is UTC+3 all year: 20:59 UTC is still the same day, 21:00 UTC is the next.
		Assert.Equal(new DateOnly(2026, 12, 31), IstanbulSaati.Gun(new DateTimeOffset(2026, 12, 31, 20, 59, 59, TimeSpan.Zero)));
		Assert.Equal(new DateOnly(2027, 1, 1), IstanbulSaati.Gun(new DateTimeOffset(2026, 12, 31, 21, 0, 0, TimeSpan.Zero)));
		// Goster writes Istanbul time as dd.MM.yyyy HH:mm, so 21:00 UTC shows as midnight of the
		// next day.
		Assert.Equal("01.01.2027 00:00", IstanbulSaati.Goster(new DateTimeOffset(2026, 12, 31, 21, 0, 0, TimeSpan.Zero)));
	}
}
