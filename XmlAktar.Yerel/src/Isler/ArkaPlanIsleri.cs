/*
 * Runs a caller-supplied async workflow on the thread pool, apart from the HTTP request's
 * cancellation token, and keeps one record per job in memory under a new GUID id. The workflow
 * gets an IProgress<int> that writes into its record. When the workflow returns or throws, the
 * record is closed as "Bitti" or "Hata" with a message, a result and the finish time. Durum
 * returns a locked snapshot, and only to the user who started the job. Baslat and Durum both drop
 * finished records older than Saklama first; running jobs have no finish time, so they are never
 * dropped.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using XmlAktar.Yerel.Raporlar;

namespace XmlAktar.Yerel.Isler;

/// <summary>
/// HTTP isteğinin süresini aşan işler için arka plan koşucusu.
///
/// Verilen akışı bir Task.Run içinde koşar; isteğin iptal tokenından bağımsızdır.
/// Akış kendi ilerlemesini bildirip sonucu döndürür. Durum bellekte tutulur:
/// <see cref="IsDurumu"/>.
/// </summary>
public sealed class ArkaPlanIsleri
{
    /// <summary>Tamamlanmış (bitti/hatalı) işlerin bellekte tutulduğu süre.</summary>
    public static readonly TimeSpan Saklama = TimeSpan.FromHours(1);

    /// <summary>
    /// Keyed by job id. ConcurrentDictionary lets the background tasks and request threads use it
    /// at the same time, and lets Temizle remove entries while it enumerates.
    /// </summary>
    private readonly ConcurrentDictionary<string, Is> _isler = new();
    private TimeProvider _zaman;
    private ILogger<ArkaPlanIsleri> _log;
    private HataRaporlayici _raporlayici;

    public ArkaPlanIsleri(TimeProvider zaman, ILogger<ArkaPlanIsleri> log, HataRaporlayici raporlayici)
    {
        _zaman = zaman;
        _log = log;
        _raporlayici = raporlayici;
    }

    /// <summary>Süren bir iş var mı.</summary>
    public bool AktifIsVarMi => _isler.Values.Any(i => i.Suruyor);

    /// <summary>İşi arka planda başlatır, kimliğini döndürür.</summary>
    public string Baslat(int kullaniciId, string tur, int toplam,
        Func<IProgress<int>, Task<(string Mesaj, object? Sonuc)>> @is)
    {
        Temizle();
        // The "N" format gives 32 hex digits with no hyphens.
        string id = Guid.NewGuid().ToString("N");
        Is kayit = new(id, kullaniciId, tur, toplam);
        _isler[id] = kayit;

        // The task is discarded, so Baslat returns at once; the caller sees completion and failure
        // only through the record's state.
        _ = Task.Run(async () =>
        {
            try
            {
                (string mesaj, object? sonuc) = await @is(new Ilerleme(kayit)).ConfigureAwait(false);
                kayit.Bitir("Bitti", mesaj, sonuc, _zaman.GetUtcNow());
            }
            catch (Exception hata)
            {
                _log.LogError(hata, "Arka plan işi çöktü ({Tur}).", tur);
                // A blank exception message falls back to the type name, e.g. "İşlem
                // tamamlanamadı: TimeoutException".
                kayit.Bitir("Hata", "İşlem tamamlanamadı: " + (string.IsNullOrWhiteSpace(hata.Message) ? hata.GetType().Name : hata.Message),
                    null, _zaman.GetUtcNow());

                // Any exception thrown by the report call is swallowed, so it cannot escape the
                // background task after the record is already closed.
                try { _raporlayici.GonderAsync(hata, "is:" + tur); } catch { }
            }
        });

        return id;
    }

    /// <summary>Kimliğe karşı gelen durum; yoksa veya sahibi değilse <c>null</c>.</summary>
    public IsDurumu? Durum(string id, int kullaniciId)
    {
        Temizle();
        // A null id becomes an empty key, which never matches a GUID id. A wrong owner gives the
        // same null as a missing job, so the caller cannot tell the two apart.
        return _isler.TryGetValue(id ?? "", out Is? kayit)
               && kayit.KullaniciId == kullaniciId
            ? kayit.Goruntu()
            : null;
    }

    /// <summary>Saklama süresi dolmuş tamamlanmışları atar.</summary>
    private void Temizle()
    {
        // Example: at 14:00 the limit is 13:00, so a job finished at 12:59 is removed and one
        // finished at 13:30 is kept.
        DateTimeOffset sinir = _zaman.GetUtcNow() - Saklama;
        foreach (KeyValuePair<string, Is> kayit in _isler)
        {
            if (kayit.Value.Bitis is { } bitis && bitis <= sinir)
            {
                _isler.TryRemove(kayit.Key, out _);
            }
        }
    }

    /// <summary>Akışın bildirdiği ilerlemeyi kayda aktarır.</summary>
    private sealed class Ilerleme : IProgress<int>
    {
        private Is _kayit;

        public Ilerleme(Is kayit)
        {
            _kayit = kayit;
        }

        public void Report(int deger)
        {
            _kayit.Ilerle(deger);
        }
    }

    private sealed class Is
    {
        private string _tur;
        private int _toplam;

        private readonly object _kilit = new();
        private string _durum = "Suruyor";
        private int _islenen;
        private string? _mesaj;
        private object? _sonuc;

        public Is(string id, int kullaniciId, string tur, int toplam)
        {
            _tur = tur;
            _toplam = toplam;
            Id = id;
            KullaniciId = kullaniciId;
        }

        public string Id { get; }

        public int KullaniciId { get; }

        /// <summary>Bitiş zamanı; saklama süresini bundan sayarız.</summary>
        public DateTimeOffset? Bitis { get; private set; }

        public void Ilerle(int islenen)
        {
            lock (_kilit)
            {
                // Progress only moves forward and is capped at the total. With a total of 50,
                // reports of 10, 8 and 70 leave 10, 10 and 50. Negative values never pass the
                // check against the initial 0.
                if (islenen > _islenen)
                {
                    _islenen = Math.Min(islenen, _toplam);
                }
            }
        }

        public void Bitir(string durum, string mesaj, object? sonuc, DateTimeOffset an)
        {
            lock (_kilit)
            {
                _durum = durum;
                _mesaj = mesaj;
                _sonuc = sonuc;
                // Success forces the count to the total; on failure the last reported count is
                // kept.
                if (durum == "Bitti")
                {
                    _islenen = _toplam;
                }

                Bitis = an;
            }
        }

        public bool Suruyor
        {
            get
            {
                lock (_kilit)
                {
                    return _durum == "Suruyor";
                }
            }
        }

        /// <summary>
        /// Taken under the same lock as Ilerle and Bitir, so status, count, message and result come
        /// from one consistent moment.
        /// </summary>
        public IsDurumu Goruntu()
        {
            lock (_kilit)
            {
                return new(Id, _tur, _durum, _islenen, _toplam, _mesaj, _sonuc);
            }
        }
    }
}
