/*
 * Serves a maintenance page through HttpListener while an update runs. Baslat opens the listener
 * on the given port for any host name and starts a background accept loop. Every path gets the
 * fixed HTML with 503, except the progress path, which gets the latest JSON snapshot. Ilerleme
 * swaps that snapshot in from the updater side, and the loop reads it without locking. Durdur
 * takes the listener out of the field atomically and stops it, which ends the loop.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using XmlAktar.Sozlesme.Guncelleme;

namespace XmlAktar.Guncelleyici;

/// <summary>Güncelleme sırasında yerel uç noktada gösterilen bakım sayfası. Yalnız okur; yazan uç yok.</summary>
public sealed class HttpBakimSayfasi : IBakimSayfasi
{
    private const string Sayfa =
        """
        <!DOCTYPE html>
        <html lang="tr"><head><meta charset="utf-8"><meta http-equiv="refresh" content="5"><title>XmlAktar güncelleniyor</title></head>
        <body style="font-family:'Segoe UI',Arial,sans-serif;background:#F4F5F9;color:#1B1F2A;display:flex;align-items:center;justify-content:center;height:100vh;margin:0">
        <div style="background:#fff;border:1px solid #E2E6EE;border-radius:10px;padding:28px 32px;max-width:420px;text-align:center">
        <div style="font-size:20px;font-weight:600;margin-bottom:8px">Xml<span style="color:#4F46E5">Aktar</span> güncelleniyor</div>
        <p style="margin:0;color:#485063">Yeni sürüm kuruluyor. Bu birkaç dakika sürebilir; sayfa kendiliğinden yenilenir.</p>
        </div></body></html>
        """;

    /// <summary>
    /// Encoded once, so every HTML response writes this same array and sets ContentLength64 from
    /// its length.
    /// </summary>
    private static readonly byte[] Govde = Encoding.UTF8.GetBytes(Sayfa);
    private readonly ILogger<HttpBakimSayfasi> _log;
    private HttpListener? _dinleyici;

    /// <summary>Son güncelleme ilerlemesinin JSON gövdesi; <c>/guncelleme/ilerleme/durum</c> uç noktası yalnız bunu okur.</summary>
    private volatile byte[] _ilerleme;

    public HttpBakimSayfasi(ILogger<HttpBakimSayfasi> log)
    {
        _log = log;
        // Until the first Ilerleme call, the progress endpoint answers with an empty JSON object.
        _ilerleme = "{}"u8.ToArray();
    }

    /// <summary>Güncelleme ilerlemesini durum uç noktası için saklar.</summary>
    public void Ilerleme(GuncelleyiciIlerlemesi ilerleme)
        => _ilerleme = JsonSerializer.SerializeToUtf8Bytes(
            new
            {
                surum = ilerleme.EskiSurum, hedef = ilerleme.YeniSurum, asama = "kuruluyor",
                mesaj = ilerleme.Mesaj, inen = 0, toplam = 0,
            },
            GuncelleyiciSozlesmesi.Json);

    public void Baslat(int port)
    {
        try
        {
            var dinleyici = new HttpListener();
            dinleyici.Prefixes.Add($"http://+:{port}/");
            // Start can fail with HttpListenerException for this prefix, for example when the port
            // is in use; the catch below then leaves the page off.
            dinleyici.Start();
            _dinleyici = dinleyici;
            // Not awaited: the loop runs until the listener stops, and Baslat returns as soon as
            // listening has begun.
            _ = DinleAsync(dinleyici);
        }
        catch (Exception ex) when (ex is HttpListenerException or InvalidOperationException)
        {
            // Only the exception type name is logged, and the updater carries on without a page.
            _log.LogWarning("Bakım sayfası açılamadı ({Tip}).", ex.GetType().Name);
            _dinleyici = null;
        }
    }

    private async Task DinleAsync(HttpListener dinleyici)
    {
        while (dinleyici.IsListening)
        {
            HttpListenerContext baglam;
            try { baglam = await dinleyici.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            { break; }  // Durdur çağrıldı yahut dinleyici kapanıyor

            try
            {
                // Only this exact path, compared case-insensitively, gets progress JSON; every
                // other path, including the root, gets the maintenance page.
                var ilerlemeSorgusu = string.Equals(baglam.Request.Url?.AbsolutePath, GuncelleyiciSozlesmesi.IlerlemeYolu, StringComparison.OrdinalIgnoreCase);
                // The volatile field is read once, so the length and the bytes written come from
                // one snapshot even if Ilerleme replaces it mid-request.
                var govde = ilerlemeSorgusu ? _ilerleme : Govde;
                // The HTML goes out as 503 with Retry-After to mark a temporary outage, while the
                // JSON goes out as 200 so pollers can parse it.
                baglam.Response.StatusCode = ilerlemeSorgusu ? 200 : 503;
                baglam.Response.ContentType = ilerlemeSorgusu ? "application/json; charset=utf-8" : "text/html; charset=utf-8";
                if (!ilerlemeSorgusu) baglam.Response.Headers["Retry-After"] = "5";
                baglam.Response.Headers["Cache-Control"] = "no-store";
                baglam.Response.ContentLength64 = govde.Length;
                await baglam.Response.OutputStream.WriteAsync(govde);
                baglam.Response.Close();
            }
            catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException)
            { baglam.Response.Abort(); /* tek istemci hatası döngüyü indirmesin */ }
        }
    }

    public void Durdur()
    {
        // Eşzamanlı iki Durdur çağrısında dinleyici yalnız bir kez kapatılır.
        var dinleyici = Interlocked.Exchange(ref _dinleyici, null);
        if (dinleyici is null) return;
        // Stop makes the pending GetContextAsync in DinleAsync throw, which breaks the accept
        // loop.
        try { dinleyici.Stop(); dinleyici.Close(); }
        catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
        { /* Kapanış hatası yok sayılır; alan zaten boşaltıldı */ }
    }
}
