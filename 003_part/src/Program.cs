/*
 * Buffers all of standard input, renders it with the XML transformation view, and writes the
 * stylesheet path, a one-line warning and the HTML to standard output as UTF-8.
 */
using System.Text;
using XmlAktar.Cekirdek.Gorunum;

// Görünüm üretici alt süreç: standart girdide kaynak dosyayı alır; ilk satırda
// dönüştürmede kullanılan XSLT dosyasının yolu, ikinci satırda (olursa) satır sonları
// boşluğa çevrilmiş uyarı, üçüncü satırdan itibaren Html çıktısı standart çıktıya
// yazılır ([Kullanılan XSLT yolu]\n[Uyarı]\n[Html]). Başarıda 0, herhangi bir
// istisnada 1 döndürür.
Cikis(args);

static int Cikis(string[] args) {
	try {
		using MemoryStream gecici = new MemoryStream();
		using (Stream girdi = Console.OpenStandardInput()) {
			girdi.CopyTo(gecici);
		}
		// Rewinds the buffer so rendering reads from the first byte.
		gecici.Position = 0;

		GorunumSonucu sonuc = FaturaGorunumu.Olustur(gecici, GorunumTuru.XmlDonusum);
		// A null warning becomes an empty second line, which keeps the HTML starting on the third.
		string uyari = (sonuc.Uyari ?? "").ReplaceLineEndings(" ");
		byte[] baytlar = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)
			.GetBytes($"{sonuc.Kullanilan}\n{uyari}\n{sonuc.Html}");

		using Stream cikti = Console.OpenStandardOutput();
		cikti.Write(baytlar);
		cikti.Flush();
		return 0;
	} catch {
		return 1;
	}
}
