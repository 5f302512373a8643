/*
 * Buffers all of standard input, renders it with the invoice's own embedded view, and writes the
 * view kind used (Kendi, or Gib after a fallback), a one-line warning and the HTML to standard
 * output as UTF-8.
 */
using System.Text;
using XmlAktar.Cekirdek.Gorunum;

// Görünüm üretici alt süreç: standart girdide kaynak dosyayı alır; ilk satırda
// kullanılan görünümün türü (Kendi ya da Gib), ikinci satırda (olursa) satır sonları
// boşluğa çevrilmiş uyarı, üçüncü satırdan itibaren Html çıktısı standart çıktıya
// yazılır ([Görünüm türü]\n[Uyarı]\n[Html]). Başarıda 0, herhangi bir
// istisnada 1 döndürür.
return Cikis(args);

static int Cikis(string[] args) {
	try {
		using MemoryStream gecici = new MemoryStream();
		using (Stream girdi = Console.OpenStandardInput()) {
			girdi.CopyTo(gecici);
		}
		// Rewinds the buffer so rendering reads from the first byte.
		gecici.Position = 0;

		GorunumSonucu sonuc = FaturaGorunumu.Olustur(gecici, GorunumTuru.Kendi);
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
