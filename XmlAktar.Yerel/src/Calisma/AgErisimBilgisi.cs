/*
 * Works out from the configured listen URLs whether the app accepts connections beyond this
 * machine, and which URLs to show for it. Olustur takes those URLs, the machine name and the IPv4
 * list that YerelIpler gathers.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace XmlAktar.Yerel.Calisma;

/// <summary>
/// Uygulamanın LAN'dan erişilebilir olup olmadığını ve hangi adreslerden ulaşılabileceğini
/// anlatır.
/// </summary>
public sealed record AgErisimBilgisi(bool AgdanErisim, int Port, string BilgisayarAdi, IReadOnlyList<string> Adresler)
{
    private static readonly string[] JokerKonaklar = ["+", "*", "0.0.0.0", "::", "[::]"];

    public static AgErisimBilgisi Olustur(IEnumerable<string> adresler, string bilgisayarAdi, IReadOnlyList<string> yerelIpler)
    {
        var port = 5200;
        var sema = Uri.UriSchemeHttp;
        var agdan = false;

        foreach (var a in adresler)
        {
            // "+:5200" gibi bir adres Uri'da geçerli olmadığı için önce 0.0.0.0'a çevrilir.
            if (!Uri.TryCreate(a.Replace("://+", "://0.0.0.0").Replace("://*", "://0.0.0.0"), UriKind.Absolute, out var uri))
                continue;
            // Once a network-reachable address is found, its port and scheme are kept, so a later
            // loopback-only address does not replace them.
            if (!agdan)
            {
                port = uri.Port > 0 ? uri.Port : port;
                sema = uri.Scheme;
            }
            // A "+" or "*" host is judged by the raw text, because the rewritten URL now holds
            // 0.0.0.0.
            var konak = a.Contains("://+") || a.Contains("://*") ? "+" : uri.Host;
            // A wildcard or any non-loopback host, such as a specific LAN address, makes the app
            // reachable from the network.
            if (JokerKonaklar.Contains(konak, StringComparer.OrdinalIgnoreCase) || !IsLoopback(konak))
                agdan = true;
        }

        var liste = new List<string>();
        // If reachable, the list holds the machine name and then each local IP on the same port and
        // scheme; otherwise only localhost.
        if (agdan)
        {
            liste.Add($"{sema}://{bilgisayarAdi}:{port}");
            foreach (var ip in yerelIpler) liste.Add($"{sema}://{ip}:{port}");
        }
        else
        {
            liste.Add($"{sema}://localhost:{port}");
        }

        return new AgErisimBilgisi(agdan, port, bilgisayarAdi, liste);
    }

    private static bool IsLoopback(string konak) =>
        konak.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
        konak == "127.0.0.1" || konak == "::1" || konak == "[::1]";

    /// <summary>Bilgisayarın yerel (loopback olmayan) IPv4 adresleri.</summary>
    public static IReadOnlyList<string> YerelIpler()
    {
        try
        {
            // Keeps IPv4 addresses of interfaces that are up and not loopback, skips 169.254
            // link-local ones, and removes duplicates.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address)
                .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                            && !IPAddress.IsLoopback(a)
                            && !a.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                .Select(a => a.ToString())
                .Distinct()
                .ToList();
        }
        catch (NetworkInformationException)
        {
            // If interfaces can't be read, the list is empty, and Olustur then shows only the
            // machine-name URL.
            return Array.Empty<string>();
        }
    }
}
