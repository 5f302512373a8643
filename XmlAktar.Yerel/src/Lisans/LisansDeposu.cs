/*
 * Stores the signed licence document as JSON in the configured data folder. One lock serialises
 * reads, writes and deletes, so a read never sees a half-written file. A missing, unreadable or
 * malformed file reads as null.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Options;
using XmlAktar.Sozlesme.Api;
using XmlAktar.Sozlesme.Lisans;

namespace XmlAktar.Yerel.Lisans;

public sealed class LisansDeposu
{
    private IOptions<YerelAyarlari> _ayarlar;

    private readonly object _kilit;

    public LisansDeposu(IOptions<YerelAyarlari> ayarlar)
    {
        _ayarlar = ayarlar;
        _kilit = new();
    }

    private string Yol => Path.Combine(_ayarlar.Value.VeriKlasoru, "lisans.json");

    public ImzaliBelge? Oku()
    {
        lock (_kilit)
        {
            try
            {
                if (!File.Exists(Yol))
                    return null;
                return JsonSerializer.Deserialize<ImzaliBelge>(
                    File.ReadAllText(Yol), SozlesmeJson.Ayar);
            }
            catch (Exception ex) when (ex is JsonException or IOException
                or UnauthorizedAccessException)
            {
                // A corrupt file and an absent one both give null, which the status service
                // reports as no licence.
                return null;
            }
        }
    }

    public void Yaz(ImzaliBelge b)
    {
        ArgumentNullException.ThrowIfNull(b);
        lock (_kilit)
        {
            Directory.CreateDirectory(_ayarlar.Value.VeriKlasoru);
            var gecici = Yol + ".tmp";
            File.WriteAllText(gecici, JsonSerializer.Serialize(b, SozlesmeJson.Ayar));
            // Moving the finished temporary file over the target means a crash during the write
            // leaves the previous licence in place rather than a truncated one.
            File.Move(gecici, Yol, overwrite: true);
        }
    }

    public void Sil()
    {
        lock (_kilit)
        {
            // Sil also clears a temporary file left by an interrupted Yaz, and it swallows I/O and
            // permission errors.
            foreach (var yol in new[] { Yol, Yol + ".tmp" })
            {
                try { File.Delete(yol); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
    }
}
