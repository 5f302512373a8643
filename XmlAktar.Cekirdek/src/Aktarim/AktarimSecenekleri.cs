/*
 * Transfer options: use the closing account, open missing customer accounts, write one combined
 * voucher. The first two exclude each other.
 */
namespace XmlAktar.Cekirdek.Aktarim;

public sealed record AktarimSecenekleri(bool KapatmaHesabiKullan = false, bool HesapPlaniOlustur = false, bool TekFis = false)
{
    public void Dogrula()
    {
        if (KapatmaHesabiKullan && HesapPlaniOlustur)
            throw new ArgumentException(Uyarilar.SecenekCakismasi());
    }
}
