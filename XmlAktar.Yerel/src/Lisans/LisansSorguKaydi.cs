/*
 * Keeps the time, result text and other-machine flag of the last licence query under one lock.
 * Kaydet always replaces the time and result, but it changes the flag only when a value is given.
 */
namespace XmlAktar.Yerel.Lisans;

public sealed class LisansSorguKaydi
{
    private DateTimeOffset? _sonSorgu;

    private string? _sonSonuc;

    private bool _baskaMakine;

    private readonly object _kilit = new();

    public DateTimeOffset? SonSorgu
    {
        get { lock (_kilit) return _sonSorgu; }
    }

    public string? SonSonuc
    {
        get { lock (_kilit) return _sonSonuc; }
    }

    public bool BaskaMakineEtkin
    {
        get { lock (_kilit) return _baskaMakine; }
    }

    public void Kaydet(DateTimeOffset zaman, string sonuc, bool? baskaMakine = null)
    {
        lock (_kilit)
        {
            _sonSorgu = zaman;
            _sonSonuc = sonuc;
            if (baskaMakine is { } b)
                _baskaMakine = b;
        }
    }
}
