/*
 * Starts and stops the maintenance page and pushes progress to it.
 */
using XmlAktar.Sozlesme.Guncelleme;

namespace XmlAktar.Guncelleyici;

public interface IBakimSayfasi
{
    void Baslat(int port);

    void Durdur();

    void Ilerleme(GuncelleyiciIlerlemesi ilerleme);
}
