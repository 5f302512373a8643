/*
 * The firm's learned stock matchings: which account and stock card an item line went to. A line is
 * keyed by the seller's product code (URUNKODU, tied to the counterparty) or else by its name (AD,
 * upper-cased in Turkish and shared by all counterparties). Uygula puts learned accounts on item
 * lines before the screen shows them; Ogrenilecekler picks what a transfer taught.
 */
using System.Globalization;
using XmlAktar.Cekirdek.Faturalar;
using XmlAktar.Cekirdek.Stok;
using XmlAktar.Zirve.StokEslesme;

namespace XmlAktar.Yerel.Calisma;

public static class StokHesapHafizasi
{
    public const string UrunKodu = "URUNKODU";
    public const string Ad = "AD";
    public const string StokKartiYokUyarisi = "Öğrenilen stok kodu stok kartlarında yok, kullanılmadı: ";

    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    private static string GelenGiden(Yon yon) => yon == Yon.Alis ? "Gelen" : "Giden";

    /// <summary>Satırın eşleştirme anahtarları, aranma sırasıyla: (karşı VKN, tür, anahtar).</summary>
    private static IEnumerable<(string KarsiVkn, string Tur, string Anahtar)> Anahtarlar(StokSatiri s)
    {
        var vkn = s.KarsiTarafKimlikNo?.Trim() ?? "";
        if (!string.IsNullOrWhiteSpace(s.UrunKodu))
            yield return (vkn, UrunKodu, s.UrunKodu.Trim());
        var ad = s.MalHizmet.Trim().ToUpper(Tr);
        if (vkn.Length > 0)
            yield return (vkn, Ad, ad);
        yield return ("", Ad, ad);
    }

    /// <summary>
    /// Hesabı detay hesap olarak duran öğrenilmiş eşleştirmeyi mal/hizmet satırlarına uygular; stok kodu
    /// stok kartlarında yoksa kullanılmaz ve satıra uyarı yazılır.
    /// </summary>
    public static void Uygula(IList<StokSatiri> satirlar, IReadOnlyList<StokEslesmeKaydi> kayitlar,
        ISet<string> detayHesaplar, ISet<string> stokKartlari)
    {
        var sozluk = new Dictionary<(string, string, string), StokEslesmeKaydi>();
        foreach (var k in kayitlar)
            sozluk.TryAdd((k.KarsiVkn ?? "", k.AnahtarTuru, k.Anahtar), k);

        foreach (var s in satirlar.Where(s => s.Tur == StokSatirTuru.MalHizmet && s.Sonuc != "OK"))
        {
            var kayit = Anahtarlar(s).Select(a => sozluk.GetValueOrDefault(a))
                .FirstOrDefault(k => k is not null && detayHesaplar.Contains(k.HesapKodu));
            if (kayit is null)
                continue;
            s.HesapKodu = kayit.HesapKodu;
            s.HesapOgrenildi = true;
            s.StokKodu = null;
            s.StokAdi = null;
            if (string.IsNullOrEmpty(kayit.StokKodu))
                continue;
            if (stokKartlari.Contains(kayit.StokKodu))
            {
                s.StokKodu = kayit.StokKodu;
                s.StokAdi = kayit.StokAdi;
            }
            else
            {
                s.Uyari = StokKartiYokUyarisi + kayit.StokKodu;
            }
        }
    }

    /// <summary>Öğrenilmiş hesabı olup stoğu kalmayan satır: stoğu hesabın kendi stok kaydından bulunur.</summary>
    public static bool StokYenidenBulunacak(StokSatiri s) => s.HesapOgrenildi && string.IsNullOrEmpty(s.StokKodu);

    /// <summary>
    /// Aktarılmış, hesabı elle ya da varsayılanla verilmiş mal/hizmet satırlarından kaydedilecek eşleştirmeler;
    /// aynı anahtarda sonraki satır kazanır.
    /// </summary>
    public static IReadOnlyList<StokEslesmeKaydi> Ogrenilecekler(IReadOnlyList<StokSatiri> satirlar, Yon yon) =>
        satirlar
            .Where(s => s.Tur == StokSatirTuru.MalHizmet && s.Sonuc == "OK" && !s.HesapOgrenildi && !string.IsNullOrEmpty(s.HesapKodu))
            .Select(s =>
            {
                var (vkn, tur, anahtar) = Anahtarlar(s).First(a => a.Tur == UrunKodu || a.KarsiVkn.Length == 0);
                return new StokEslesmeKaydi(GelenGiden(yon), vkn, tur, anahtar, s.MalHizmet,
                    s.HesapKodu!, s.StokKodu ?? "", s.StokAdi ?? "");
            })
            .GroupBy(k => (k.KarsiVkn, k.AnahtarTuru, k.Anahtar))
            .Select(g => g.Last())
            .ToList();
}
