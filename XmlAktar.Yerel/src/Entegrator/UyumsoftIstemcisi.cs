/*
 * Lists a date range of incoming or outgoing invoices from a SOAP integration service and
 * downloads a single invoice's XML. Both public methods build an operation element and pass it to
 * GonderAsync. GonderAsync sends it with the credentials in a WS-Security body, turns faults and
 * unsuccessful results into EntegratorHatasi, and returns the result's Value element. Listing
 * pages through results, skips repeated ids and leaves each entry's XML empty, so XmlAlAsync
 * fetches every document afterwards.
 */
using System.Net.Http;
using System.Xml.Linq;

namespace XmlAktar.Yerel.Entegrator;

/// <summary>
/// Uyumsoft'un IIntegration adlı SOAP servisi.
/// Kimlik bilgileri gövdede WS-Security ile gönderilir.
/// </summary>
public sealed class UyumsoftIstemcisi(IHttpClientFactory istemciler) : IEntegratorIstemcisi
{
    public const string Adres = "https://efatura.uyumsoft.com.tr/Services/Integration";

    private const string Ad = "Uyumsoft";

    /// <summary>
    /// Shown instead of the service's own text whenever a fault mentions missing permission; see
    /// GonderAsync.
    /// </summary>
    public const string YetkiHatasi = $"{Ad}: kullanıcı adı veya şifre hatalı ya da bu kullanıcının servis yetkisi yok.";

    internal const int SayfaBoyu = 100;

    /// <summary>
    /// Caps the pages read per scenario so a wrong TotalPages cannot loop without end; 100 pages of
    /// 100 is more than the 5000 limit, which is reached first.
    /// </summary>
    internal const int EnCokSayfa = 100;

    private static readonly XNamespace Ns = "http://tempuri.org/";

    public EntegratorTuru Tur => EntegratorTuru.Uyumsoft;

    public async Task<IReadOnlyList<EntegratorBelgesi>> ListeleAsync(
        EntegratorBaglantisi b, DateOnly baslangic, DateOnly bitis, BelgeYonu yon,
        CancellationToken ct)
    {
        var sonuc = new List<EntegratorBelgesi>();
        // Shared by both scenarios, so an invoice returned by both is listed once; ids are
        // compared ignoring case.
        var gorulen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Outgoing invoices are queried once per scenario, while incoming ones need a single pass
        // and never send the scenario value.
        string[] senaryolar = yon == BelgeYonu.Gelen ? ["eInvoice"] : ["eInvoice", "eArchive"];
        foreach (var senaryo in senaryolar)
        {
            for (var sayfa = 0; sayfa < EnCokSayfa; sayfa++)
            {
                var islem = yon == BelgeYonu.Gelen ? "GetInboxInvoiceList" : "GetOutboxInvoiceList";
                // PageIndex starts at 0, and the dates cover whole days, from midnight on the
                // start day to 23:59:59 on the end day.
                var sorgu = new XElement("query",
                    new XAttribute("PageIndex", sayfa),
                    new XAttribute("PageSize", SayfaBoyu),
                    new XElement("ExecutionStartDate", baslangic.ToString("yyyy-MM-dd") + "T00:00:00"),
                    new XElement("ExecutionEndDate", bitis.ToString("yyyy-MM-dd") + "T23:59:59"));
                if (yon == BelgeYonu.Gelen)
                {
                    sorgu.Add(new XAttribute("OnlyNewestInvoices", "false"));
                }
                else
                {
                    sorgu.Add(new XElement("Scenario", senaryo));
                }

                var yanit = await GonderAsync(b, islem, new XElement(Ns + islem, sorgu), ct)
                    .ConfigureAwait(false);

                // Each Items child of the Value element is one invoice; entries with a blank or
                // already seen InvoiceId are skipped.
                foreach (var oge in yanit.Elements().Where(e => e.Name.LocalName == "Items"))
                {
                    var ettn = Soap.Alan(oge, "InvoiceId");
                    if (string.IsNullOrWhiteSpace(ettn) || !gorulen.Add(ettn))
                    {
                        continue;
                    }

                    var tarih = Soap.Alan(oge, "ExecutionDate");
                    sonuc.Add(new EntegratorBelgesi(
                        ettn,
                        Soap.Alan(oge, "DocumentId"),
                        // "2023-01-09T16:30:54.417+03:00" -> "2023-01-09"
                        tarih?.Length >= 10 ? tarih[..10] : tarih,
                        Soap.Alan(oge, "TargetTitle"),
                        null));

                    // Checked after each added invoice, so the 5001st unique invoice aborts the
                    // whole listing and nothing is returned.
                    if (sonuc.Count > Soap.EnCokBelge)
                    {
                        throw new EntegratorHatasi(
                            $"Bu aralıkta {Soap.EnCokBelge} faturadan fazlası var. Tarih aralığını daraltın.");
                    }
                }

                // A missing or unparsable TotalPages counts as 0 and ends the loop after the first
                // page; with TotalPages 3, pages 0, 1 and 2 are read and the loop stops after
                // index 2.
                var toplam = int.TryParse((string)yanit.Attribute("TotalPages"), out var t) ? t : 0;
                if (sayfa + 1 >= toplam)
                {
                    break;
                }
            }
        }

        return sonuc;
    }

    public async Task<byte[]> XmlAlAsync(
        EntegratorBaglantisi b, EntegratorBelgesi belge, BelgeYonu yon, CancellationToken ct)
    {
        var islem = yon == BelgeYonu.Gelen ? "GetInboxInvoiceData" : "GetOutboxInvoiceData";
        var icerik = new XElement(Ns + islem, new XElement("invoiceId", belge.Ettn));
        var yanit = await GonderAsync(b, islem, icerik, ct).ConfigureAwait(false);

        // Data carries the invoice as Base64, and blank Data is reported as a failed download;
        // invalid Base64 makes Convert.FromBase64String throw FormatException rather than
        // EntegratorHatasi.
        var veri = Soap.Alan(yanit, "Data");
        if (string.IsNullOrWhiteSpace(veri))
        {
            throw new EntegratorHatasi(
                $"{Ad}: {belge.FaturaNo ?? belge.Ettn} faturasının XML'i alınamadı.");
        }

        return Soap.XmlCikar(Convert.FromBase64String(veri.Trim()), Ad);
    }

    /// <summary>
    /// Kimlik bilgilerini WS-Security'li gövde ile birlikte gönderir, yanıttaki *Result
    /// öğesinin Value'sunu döner ve başarısızlıkları [EntegratorHatasi]'na çevirir.
    /// </summary>
    private async Task<XElement> GonderAsync(
        EntegratorBaglantisi b, string islem, XElement icerik, CancellationToken ct)
    {
        // The quoted SOAPAction is built from the operation name; no extra headers are needed, so
        // the request callback does nothing.
        var (yanit, _) = await Soap.GonderAsync(
                istemciler.CreateClient(Soap.IstemciAdi),
                Adres,
                $"\"http://tempuri.org/IIntegration/{islem}\"",
                Soap.GovdeWsse(icerik, b.KullaniciAdi, b.Sifre, true),
                _ => { },
                Ad,
                ct)
            .ConfigureAwait(false);

        // Only faults mentioning missing permission become the fixed credentials message; any
        // other fault text gets the service name as a prefix.
        if (Soap.Hata(yanit) is var (_, ileti))
        {
            throw new EntegratorHatasi(
                ileti.Contains("yetkiniz yok", StringComparison.OrdinalIgnoreCase)
                    ? YetkiHatasi
                    : $"{Ad}: {ileti}");
        }

        var sonuc = yanit.Descendants().FirstOrDefault(e => e.Name.LocalName == islem + "Result")
            ?? throw new EntegratorHatasi($"{Ad} servisinden beklenmeyen yanıt geldi.");

        // A missing IsSucceded attribute counts as failure, as does any value other than true in
        // any letter case.
        if (!string.Equals((string)sonuc.Attribute("IsSucceded"), "true", StringComparison.OrdinalIgnoreCase))
        {
            var mesaj = (string)sonuc.Attribute("Message");
            throw new EntegratorHatasi(
                $"{Ad}: {(string.IsNullOrWhiteSpace(mesaj) ? "İşlem başarısız." : mesaj)}");
        }

        // Asıl sonuç bu öğenin <Value> alt öğesinde; yoksa boş bir öğe dönülüyor.
        return sonuc.Elements().FirstOrDefault(e => e.Name.LocalName == "Value") ?? new XElement("Value");
    }
}
