/*
 * Holds the import option checkboxes; by default only the closing account is on.
 */
using XmlAktar.Cekirdek.Aktarim;
using XmlAktar.Cekirdek.Hesaplar;

namespace XmlAktar.Yerel.Calisma;

/// <summary>Ekranda işaretlenebilen aktarım seçeneklerinin o anki durumu.</summary>
public sealed record EkranSecenekleri(
    bool KapatmaHesabiKullan = true,
    bool HesapPlaniOlustur = false,
    bool TekFis = false,
    bool HesapAdiAciklamaya = false)
{
    /// <summary>Kapatma hesabı kullanımı ile hesap planı oluşturma birlikte seçilemez.</summary>
    public bool Gecerli => !(KapatmaHesabiKullan && HesapPlaniOlustur);

    /// <summary>
    /// HesapAdiAciklamaya isn't passed to the core options.
    /// </summary>
    public AktarimSecenekleri CekirdekSecenekleri() => new(KapatmaHesabiKullan, HesapPlaniOlustur, TekFis);
}
