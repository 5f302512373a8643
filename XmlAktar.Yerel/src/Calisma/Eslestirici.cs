/*
 * Re-runs account matching and invoice checks on workspace records, writing results back onto each
 * record. A customer code typed by hand always overrides the matched one, and a code from an
 * earlier match is kept when the new match finds none.
 */
using XmlAktar.Cekirdek.Aktarim;
using XmlAktar.Cekirdek.Faturalar;
using XmlAktar.Cekirdek.Hesaplar;
using XmlAktar.Cekirdek.Kontroller;
using XmlAktar.Yerel.Hedef;

namespace XmlAktar.Yerel.Calisma;

public static class Eslestirici
{
    /// <summary>
    /// Çalışma alanında verilen yöndeki, aktarımı tamamlanmamış (durumu "OK" olmayan)
    /// faturaları hedef firmaya göre eşleştirir ve yeniden kontrol eder.
    /// </summary>
    public static async Task EslestirAsync(CalismaAlani alan, IHedefOturum hedef, int yil, Yon yon, EkranSecenekleri s)
    {
        // Records already marked OK are skipped; the list is copied so that index i lines up with
        // the i-th matching result.
        var kayitlar = alan.Kayitlar.Where(k => k.Yon == yon && k.KayitDurumu != "OK").ToList();
        if (kayitlar.Count == 0) return;

        var sonuclar = await new AktarimServisi(hedef, yil)
            .EslestirAsync(kayitlar.Select(k => (k.Fatura, yon)).ToList(), s.CekirdekSecenekleri())
            .ConfigureAwait(false);

        for (var i = 0; i < kayitlar.Count; i++)
        {
            var k = kayitlar[i];
            var r = sonuclar[i];
            var atama = r.Atama;
            var acilacak = r.AcilacakCari;
            var cariAdi = r.CariAdi;

            // A manual code wins: it is trimmed, no new customer account is opened, and the
            // matched name is cleared.
            if (!string.IsNullOrWhiteSpace(k.ElleCari))
            {
                atama = atama with { CariKodu = k.ElleCari.Trim() };
                acilacak = false;
                cariAdi = null;
            }
            else if (atama.CariKodu is "" && !acilacak && !string.IsNullOrEmpty(k.Atama?.CariKodu))
            {
                atama = atama with { CariKodu = k.Atama.CariKodu };
            }

            k.Atama = atama;
            k.AcilacakCari = acilacak;
            k.CariAdi = cariAdi;
            k.Uyari = r.Uyari;
            k.Kontrol = FaturaKontrolu.Kontrol(k.Fatura, yon, atama, yil, s.HesapPlaniOlustur);
            // Only invoices whose check returns an empty message are selected.
            k.Sec = k.Kontrol == "";
        }
    }

    /// <summary>Faturanın kontrolü, elle girilen cari kodu da hesaba katılarak yeniden yapılır.</summary>
    public static void KontrolYenile(FaturaKaydi k, int yil, EkranSecenekleri s)
    {
        // Keeps the existing account codes, or an empty set when nothing was matched yet.
        var kodlar = k.Atama?.Kodlar ?? HesapKoduAyari.Bos;
        var cari = string.IsNullOrWhiteSpace(k.ElleCari) ? k.Atama?.CariKodu ?? "" : k.ElleCari.Trim();
        k.Atama = new HesapAtamasi(kodlar, cari);
        k.Kontrol = FaturaKontrolu.Kontrol(k.Fatura, k.Yon, k.Atama, yil, s.HesapPlaniOlustur);
    }
}
