/*
 * Implements IBakimSayfasi with empty methods: no listener opens, progress is dropped, and
 * stopping does nothing.
 */
namespace XmlAktar.Guncelleyici;

/// <summary>Dinleyici açmayan, hiçbir şey yapmayan bakım sayfası.</summary>
public sealed class BosBakimSayfasi : IBakimSayfasi
{
    public void Baslat(int port) { }
    public void Ilerleme(Sozlesme.Guncelleme.GuncelleyiciIlerlemesi ilerleme) { }
    public void Durdur() { }
}
