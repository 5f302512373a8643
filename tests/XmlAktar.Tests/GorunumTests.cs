// Tests for the invoice view (XmlAktar.Cekirdek's FaturaGorunumu) and the view process (XmlAktar.GorunumSureci) run on standard input.
using System.Diagnostics;
using System.Text;
using XmlAktar.Cekirdek.Gorunum;

namespace XmlAktar.Tests;

public class GorunumTests
{
	/// <summary>
	/// This minimal XSLT prints the invoice's cbc:ID after a fixed label, so the output shows
	/// whether the embedded template was the one used.
	/// </summary>
	private const string KendiSablonu =
		"<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform' xmlns:cbc='urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2'>"
		+ "<xsl:template match='/'><html><body><p>Kendi şablon: <xsl:value-of select='/*/cbc:ID'/></p></body></html></xsl:template></xsl:stylesheet>";

	/// <summary>The test invoice, with the given XSLT embedded as UBL-TR carries it, or as it is.</summary>
	private static byte[] Fatura(string? sablon)
	{
		// Every case starts from the same invoice file used by CekirdekTests.
		string xml = File.ReadAllText(CekirdekTests.FaturaYolu);
		if (sablon is not null)
		{
			// The reference goes before the supplier party, matching that exact two-space
			// indentation. If the text is absent, Replace changes nothing and no template is
			// embedded.
			xml = xml.Replace("  <cac:AccountingSupplierParty>",
				"  <cac:AdditionalDocumentReference><cbc:ID>1</cbc:ID><cac:Attachment><cbc:EmbeddedDocumentBinaryObject mimeCode=\"application/xml\" filename=\"f.xslt\">"
				+ Convert.ToBase64String(Encoding.UTF8.GetBytes(sablon)) + "</cbc:EmbeddedDocumentBinaryObject></cac:Attachment></cac:AdditionalDocumentReference>\n  <cac:AccountingSupplierParty>");
		}
		return Encoding.UTF8.GetBytes(xml);
	}

	[Fact]
	public void Kendi_GomuluSablonlaUretilir()
	{
		GorunumSonucu s = FaturaGorunumu.Olustur(new MemoryStream(Fatura(KendiSablonu)), GorunumTuru.Kendi);

		// The own template was used, and no warning was raised.
		Assert.Equal((GorunumTuru.Kendi, (string?)null), (s.Kullanilan, s.Uyari));
		Assert.Contains("Kendi şablon: ABC2025000000001", s.Html);
	}

	[Theory]
	[InlineData(null)]
	[InlineData("<bozuk")]
	public void Kendi_SablonYokVeyaBozuksa_GibGorunumuneDuser(string? sablon)
	{
		// A null argument embeds no template, and "<bozuk" embeds text that cannot be parsed.
		// Either way the view falls back to Gib and returns a warning.
		GorunumSonucu s = FaturaGorunumu.Olustur(new MemoryStream(Fatura(sablon)), GorunumTuru.Kendi);

		Assert.Equal(GorunumTuru.Gib, s.Kullanilan);
		Assert.NotNull(s.Uyari);
		// The standard view shows header, parties, lines, taxes and totals.
		foreach (var parca in new[] { "ABC2025000000001", "Satıcı Ticaret A.Ş.", "Ali Veli", "Kitap", "Hesaplanan KDV (%20)", "876.40" })
			Assert.Contains(parca, s.Html);
	}

	[Theory]
	[InlineData(true, "Kendi")]
	[InlineData(false, "Gib")]
	public async Task GorunumSureci_StandartGirdidekiFaturayiYazar(bool sablonlu, string tur)
	{
		// The built XmlAktar.GorunumSureci program sits beside this test assembly's tree: <root>/XmlAktar.GorunumSureci/bin/<cfg>/<tfm>/.
		var tfm = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
		// Five parents up from <tfm> pass <cfg>, bin, the test project and tests, and reach the
		// root. The same <cfg> and <tfm> names are then used for the program.
		string kok = tfm.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
		string dll = Path.Combine(kok, "XmlAktar.GorunumSureci", "bin", tfm.Parent.Name, tfm.Name, "XmlAktar.GorunumSureci.dll");
		// Redirecting the streams requires UseShellExecute to be false.
		var bilgi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
		bilgi.ArgumentList.Add(dll);

		using Process surec = Process.Start(bilgi)!;
		await surec.StandardInput.BaseStream.WriteAsync(Fatura(sablonlu ? KendiSablonu : null));
		// Closing standard input gives the process end-of-input, so it can finish reading the
		// invoice.
		surec.StandardInput.Close();
		// Output is read to the end before waiting for exit, so a full pipe cannot block the
		// child.
		string cikti = await surec.StandardOutput.ReadToEndAsync();
		await surec.WaitForExitAsync();

		// The output splits into at most three parts: the view type, then the warning (empty when
		// the template was used), then HTML that may contain newlines.
		string[] satirlar = cikti.Split('\n', 3);
		Assert.Equal(0, surec.ExitCode);
		Assert.Equal(tur, satirlar[0]);
		Assert.Equal(sablonlu, satirlar[1].Length == 0);
		Assert.Contains("ABC2025000000001", satirlar[2]);
	}
}
