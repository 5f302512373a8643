/*
 * Talks to the local data-transfer service in two ways: it reads the service's state as JSON over
 * HTTP from /yerel/durum, and it stops or starts the Windows service through ServiceController.
 * The HTTP address is resolved once in the constructor, from settings or from the service's
 * registry environment, and always points at localhost.
 */
using System.Net.Http.Json;
using System.ServiceProcess;
using System.Text.Json;

using Microsoft.Extensions.Options;
using Microsoft.Win32;

using XmlAktar.Sozlesme.Guncelleme;

namespace XmlAktar.Guncelleyici;

/// <summary>
/// Yerel sistemin durumunu HTTP ile okur; Windows servisini durdurur ve başlatır.
/// </summary>
public sealed class WindowsYerelServis : IYerelServis, IDisposable
{
    private readonly GuncelleyiciAyarlari _ayar;
    private readonly HttpClient _http;

    public WindowsYerelServis(IOptions<GuncelleyiciAyarlari> ayar)
    {
        _ayar = ayar.Value;
        (string adres, int port) = AdresBul(_ayar);
        Port = port;
        // The 10 second timeout surfaces as TaskCanceledException, which DurumAsync turns into
        // null like any unreachable or malformed reply.
        _http = new HttpClient { BaseAddress = new Uri(adres), Timeout = TimeSpan.FromSeconds(10) };
    }

    public int Port { get; }

    public async Task<YerelDurum?> DurumAsync(CancellationToken ct)
    {
        try
        {
            return await _http.GetFromJsonAsync<YerelDurum>("/yerel/durum", ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    public async Task<bool> DurdurAsync(CancellationToken ct)
    {
        using ServiceController hizmet = new(_ayar.ServisAdi);
        if (hizmet.Status == ServiceControllerStatus.Stopped)
        {
            return true;
        }

        // A stop already under way is not requested again; either way the state is polled once a
        // second until DurdurmaSuresiSn elapses, returning false on timeout.
        if (hizmet.Status != ServiceControllerStatus.StopPending)
        {
            hizmet.Stop();
        }

        DateTime son = DateTime.UtcNow.AddSeconds(_ayar.DurdurmaSuresiSn);
        while (DateTime.UtcNow < son)
        {
            hizmet.Refresh();
            if (hizmet.Status == ServiceControllerStatus.Stopped)
            {
                return true;
            }

            await Task.Delay(1000, ct);
        }

        return false;
    }

    public Task BaslatAsync(CancellationToken ct)
    {
        using ServiceController hizmet = new(_ayar.ServisAdi);
        // Start is only requested from the Stopped state and is not awaited until Running, so the
        // method completes synchronously.
        if (hizmet.Status == ServiceControllerStatus.Stopped)
        {
            hizmet.Start();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Adres ayardan okunur; ayarda yoksa servisin kayıt defterindeki
    /// <c>Environment</c> değerindeki <c>Urls=</c> satırından.
    /// </summary>
    internal static (string Adres, int Port) AdresBul(GuncelleyiciAyarlari ayar)
    {
        // "http://localhost:5200;https://localhost:5201" — tek adres biçimi de var.
        string? urls = ayar.YerelAdres;

        if (string.IsNullOrWhiteSpace(urls))
        {
            using RegistryKey? anahtar = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\" + ayar.ServisAdi);
            // Environment is a multi-string value; the first entry starting with Urls= has its
            // five-character prefix cut off.
            urls = (anahtar?.GetValue("Environment") as string[])?
                .FirstOrDefault(x => x.StartsWith("Urls=", StringComparison.OrdinalIgnoreCase))?[5..];
        }

        return PortCoz(urls);
    }

    internal static (string Adres, int Port) PortCoz(string? urls)
    {
        int port = 5200;
        string? ilk = urls?.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault();
        if (ilk is not null)
        {
            int kolon = ilk.LastIndexOf(':');
            if (kolon > 0 && int.TryParse(ilk[(kolon + 1)..].TrimEnd('/'), out int p) && p is > 0 and < 65536)
            {
                port = p;
            }
        }

        return ($"http://localhost:{port}", port);
    }

    public void Dispose()
    {
        _http.Dispose();
    }
}
