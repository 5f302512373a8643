/*
 * Builds a masked report from an unhandled exception and posts it to the central server, capped by
 * a sliding one-hour window held in memory. Olustur turns the exception into a HataRaporuIstegi
 * through RaporTemizleyici. SiraAl then reserves a slot under a lock. Only after that is a new
 * service scope created to resolve MerkezIstemcisi for the single call. Every failure, including a
 * refused slot, ends as a local warning log.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using XmlAktar.Sozlesme.Api;
using XmlAktar.Yerel.Lisans;
using XmlAktar.Yerel.Merkez;

namespace XmlAktar.Yerel.Raporlar;

/// <summary>
/// Yakalanmamış hatanın Merkezi Sunucu'ya anlık bildirilmesi. Metinler gönderilmeden önce
/// <see cref="RaporTemizleyici"/> ile maskelenir ve kısaltılır. <see cref="GonderAsync"/> hiçbir zaman fırlatmaz;
/// gönderim başarısız olursa yalnızca yerel log'a uyarı düşer.
///
/// <para>Saatte en çok <see cref="SaatlikSinir"/> rapor gönderilir (1 saatlik kayan pencere).</para>
/// </summary>
public sealed class HataRaporlayici
{
    /// <summary>Merkeze saat başına en çok kaç rapor gidebilir.</summary>
    public const int SaatlikSinir = 20;

    /// <summary>Merkez uç noktası (<see cref="MerkezIstemcisi.GonderAsync{T}"/>'e göreceli).</summary>
    public const string Yol = "/api/v1/hata";

    /// <summary>
    /// These are the length caps handed to RaporTemizleyici.Temizle for the message, the stack
    /// trace, and the type name and operation text.
    /// </summary>
    private const int MesajAzami = 2_000;
    private const int YiginIziAzami = 20_000;
    private const int TurIslemAzami = 200;
    private static readonly TimeSpan Pencere = TimeSpan.FromHours(1);

    private readonly IServiceScopeFactory _kapsamlar;
    private readonly TimeProvider _zaman;
    private readonly ILogger<HataRaporlayici> _log;
    private readonly object _kilit = new();
    /// <summary>
    /// Holds the send times of the reports accepted within the last hour, oldest first. It is
    /// guarded by _kilit because several failing requests can report at the same time.
    /// </summary>
    private readonly Queue<DateTimeOffset> _gonderimler = new();

    public HataRaporlayici(
        IServiceScopeFactory kapsamlar,
        TimeProvider zaman,
        ILogger<HataRaporlayici> log)
    {
        _kapsamlar = kapsamlar;
        _zaman = zaman;
        _log = log;
    }

    /// <summary>
    /// <paramref name="e"/> için rapor oluşturur ve saatlik sınır izin veriyorsa <see cref="MerkezIstemcisi"/> ile
    /// gönderir. Her gönderim kendi hizmet kapsamında yapılır.
    /// </summary>
    public async Task GonderAsync(Exception e, string islem)
    {
        try
        {
            // The report is built before the rate check, so a refused report can still log its
            // exception type.
            HataRaporuIstegi istek = Olustur(e, islem);

            // A slot is spent as soon as it is reserved, so a send that later fails still counts
            // toward the twenty.
            if (!SiraAl())
            {
                _log.LogWarning("Hata raporu saatlik sınırı ({Sinir}) aşıldı; yalnızca yerel log: {Tur}.",
                    SaatlikSinir, istek.Tur);
                return;
            }

            using IServiceScope kapsam = _kapsamlar.CreateScope();
            // CancellationToken.None detaches the report from the failed request, and
            // MerkezIstemcisi's default timeout still bounds the call.
            MerkezYaniti<HataYaniti> yanit = await kapsam.ServiceProvider
                .GetRequiredService<MerkezIstemcisi>()
                .GonderAsync<HataYaniti>(HttpMethod.Post, Yol, istek, CancellationToken.None);

            if (!yanit.Basarili)
            {
                // For an unreachable server the reason is the client's message; otherwise it is
                // the status code, e.g. "HTTP 503".
                _log.LogWarning("Hata raporu Merkeze iletilemedi ({Neden}).",
                    yanit.Ulasilamadi ? yanit.Mesaj : "HTTP " + (int?)yanit.Durum);
            }
        }
        catch (Exception hata)
        {
            _log.LogWarning("Hata raporu gönderilemedi ({Tip}).", hata.GetType().Name);
        }
    }

    /// <summary>
    /// Raporun gövdesini oluşturur. SQL hatalarında mesaj yerine yalnızca hata numarası gönderilir;
    /// diğer metinler maskelenip kısaltılır.
    /// </summary>
    internal static HataRaporuIstegi Olustur(Exception e, string islem)
    {
        // SQL errors are reduced to their number: a SqlException with Number 1234 becomes "SQL
        // hatası 1234", and its text is never sent.
        int? sqlNumarasi = SqlNumarasi(e);
        string mesaj = sqlNumarasi is { } n ? $"SQL hatası {n}" : RaporTemizleyici.Temizle(e.Message, MesajAzami);
        // A null or empty message gets a placeholder so the field is always filled, while an empty
        // stack or operation is sent as null.
        if (mesaj.Length == 0) mesaj = "(mesaj yok)";
        string yigin = RaporTemizleyici.Temizle(e.StackTrace, YiginIziAzami);
        string tur = RaporTemizleyici.Temizle(e.GetType().Name, TurIslemAzami);

        return new HataRaporuIstegi(
            tur, mesaj,
            yigin.Length == 0 ? null : yigin,
            string.IsNullOrEmpty(islem) ? null : RaporTemizleyici.Temizle(islem, TurIslemAzami),
            MerkezAnahtari.KuruluSurum());
    }

    /// <summary>
    /// İstisna zincirinde adı <c>SqlException</c> olan ilk türün <c>Number</c> özelliğini yansıma ile okur.
    /// </summary>
    private static int? SqlNumarasi(Exception e)
    {
        // Walks the InnerException chain, so a wrapped SQL error is still found. The match goes by
        // type name and reflection, so no SQL client type is referenced. If Number is missing or
        // not an int, the search continues down the chain.
        for (Exception? ex = e; ex != null; ex = ex.InnerException)
            if (ex.GetType().Name == "SqlException"
                && ex.GetType().GetProperty("Number")?.GetValue(ex) is int sayi)
                return sayi;
        return null;
    }

    /// <summary>Kayan pencere: pencereden eski gönderimleri atar; yer varsa yeni gönderimi ayırır.</summary>
    private bool SiraAl()
    {
        DateTimeOffset simdi = _zaman.GetUtcNow();
        lock (_kilit)
        {
            // An entry exactly one hour old is dropped because the test is >=, so a slot used at
            // time t is free again at t plus one hour.
            while (_gonderimler.Count > 0 && simdi - _gonderimler.Peek() >= Pencere)
                _gonderimler.Dequeue();
            // Refused attempts are not enqueued, so they never extend the window.
            if (_gonderimler.Count >= SaatlikSinir) return false;
            _gonderimler.Enqueue(simdi);
            return true;
        }
    }
}
