/*
 * Stand-in for the central server's store of update reports, error reports and support requests:
 * each received item is written under <KayitKlasoru>/<kind>/<id>/ as kayit.json, with a support
 * request's attachments beside it. The id is the next free number of that kind.
 */
using System.Text.Json;
using XmlAktar.Sozlesme.Api;

namespace XmlAktar.Merkez;

public sealed class KayitDeposu(string klasor)
{
    private readonly object _kilit = new();

    public int Yaz(string tur, string cihazAnahtari, object icerik, IFormFileCollection? ekler)
    {
        string yer;
        int id;
        lock (_kilit)
        {
            var ust = Directory.CreateDirectory(Path.Combine(klasor, tur));
            id = ust.EnumerateDirectories().Select(d => int.TryParse(d.Name, out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
            yer = ust.CreateSubdirectory(id.ToString()).FullName;
        }
        var kayit = new { Id = id, Zaman = DateTimeOffset.UtcNow, CihazAnahtari = cihazAnahtari, Icerik = icerik };
        File.WriteAllText(Path.Combine(yer, "kayit.json"), JsonSerializer.Serialize(kayit, SozlesmeJson.Ayar));
        var sira = 0;
        foreach (var ek in ekler ?? (IEnumerable<IFormFile>)[])
        {
            // Only the file name is kept, numbered so two attachments of one name both stay.
            var ad = $"{++sira}-{Path.GetFileName(ek.FileName.Replace('\\', '/'))}";
            using var hedef = File.Create(Path.Combine(yer, ad));
            ek.CopyTo(hedef);
        }
        return id;
    }
}
