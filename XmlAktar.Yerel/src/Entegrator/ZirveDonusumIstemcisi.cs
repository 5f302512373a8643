/*
 * Lists incoming or outgoing invoices for a date range from a SOAP query service and returns each
 * invoice's XML. Every request sends the credentials as Username and Password HTTP headers, with
 * an empty SOAPAction. Listing pages by record id: each request sends the id to continue from and
 * reads the highest id in the returned list for the next request. The listing asks for XML inline
 * and decodes it into each entry, and XmlAlAsync returns that stored XML, calling the service only
 * for entries that came without it.
 */
using System.Net.Http;
using System.Xml.Linq;

namespace XmlAktar.Yerel.Entegrator;

/// <summary>
/// Zirve Dönüşüm'ün QueryInvoiceService adlı SOAP servisi. Kimlik bilgileri gövde
/// içinde değil HTTP üst bilgileri şeklinde Username/Password ile gönderiliyor.
/// </summary>
public sealed class ZirveDonusumIstemcisi(IHttpClientFactory istemciler) : IEntegratorIstemcisi
{
    public const string Adres = "https://service.zirvedonusum.com/QueryInvoiceService/QueryDocumentWS";

    private const string Ad = "Zirve Dönüşüm";

    internal const string BelgeTuru = "1";

    internal const string Sorgulanan = "ALL";

    internal const string XmlIle = "XML";

    internal const string EntegratordenAlinan = "ALL";

    private static readonly XNamespace Ns = "http://queryinvoiceservice.entegrator.com/";

    /// <summary>
    /// Caps the number of requests so a service that keeps returning documents cannot loop without
    /// end.
    /// </summary>
    internal const int EnCokSayfa = 200;

    public EntegratorTuru Tur => EntegratorTuru.ZirveDonusum;

    public async Task<IReadOnlyList<EntegratorBelgesi>> ListeleAsync(
        EntegratorBaglantisi b, DateOnly baslangic, DateOnly bitis, BelgeYonu yon,
        CancellationToken ct)
    {
        var istemci = istemciler.CreateClient(Soap.IstemciAdi);
        var sonuc = new List<EntegratorBelgesi>();
        // Documents are keyed by UUID, ignoring case, so an entry repeated across pages is added
        // once.
        var gorulen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Record id the next request continues from; 0 on the first request.
        var enKucuk = 0;
        for (var sayfa = 0; sayfa < EnCokSayfa; sayfa++)
        {
            var islem = yon == BelgeYonu.Gelen
                ? "QueryInboxDocumentsWithDocumentDate"
                : "QueryOutboxDocumentsWithDocumentDate";

            var icerik = new XElement(Ns + islem,
                new XElement("startDate", baslangic.ToString("yyyy-MM-dd")),
                new XElement("endDate", bitis.ToString("yyyy-MM-dd")),
                new XElement("documentType", BelgeTuru),
                new XElement("queried", Sorgulanan),
                new XElement("withXML", XmlIle));
            // takenFromEntegrator is sent only with inbox queries.
            if (yon == BelgeYonu.Gelen)
            {
                icerik.Add(new XElement("takenFromEntegrator", EntegratordenAlinan));
            }

            icerik.Add(new XElement("minRecordId", enKucuk));

            var (yanit, _) = await Soap.GonderAsync(
                    istemci,
                    Adres,
                    "",
                    Soap.Govde(icerik),
                    istek =>
                    {
                        istek.Headers.TryAddWithoutValidation("Username", b.KullaniciAdi);
                        istek.Headers.TryAddWithoutValidation("Password", b.Sifre);
                    },
                    Ad,
                    ct)
                .ConfigureAwait(false);

            if (Soap.Hata(yanit) is var (_, ileti))
            {
                throw new EntegratorHatasi($"{Ad}: {ileti}");
            }

            var sonucum = yanit.Descendants().FirstOrDefault(e => e.Name.LocalName == "return")
                ?? throw new EntegratorHatasi($"{Ad} servisinden beklenmeyen yanıt geldi.");

            // A missing or non-numeric queryState becomes -1. On an empty page that value is below
            // 400, so paging just ends unless the explanation mentions being unauthorised.
            var durum = int.TryParse(Soap.Alan(sonucum, "queryState"), out var d) ? d : -1;
            var belgeler = sonucum.Elements().Where(e => e.Name.LocalName == "documents").ToList();
            // A non-zero state is examined only when the page has no documents; a page with
            // documents is processed whatever its state.
            if (durum != 0 && belgeler.Count == 0)
            {
                // 400 ve üstü durumlar ile yetkisizlik hata sayılıyor; diğerlerinde sorgu bitiyor
                var durumMetni = Soap.Alan(sonucum, "stateExplanation");
                // For example, state 404 with no documents throws, while state 1 with an
                // explanation lacking Yetkisiz ends paging and keeps the documents gathered so
                // far.
                if (durum < 400 && durumMetni?.Contains("Yetkisiz", StringComparison.OrdinalIgnoreCase) != true)
                {
                    break;
                }

                throw new EntegratorHatasi(
                    $"{Ad}: {(string.IsNullOrWhiteSpace(durumMetni) ? "Sorgu başarısız." : durumMetni)}");
            }

            foreach (var oge in belgeler)
            {
                var uuid = Soap.Alan(oge, "document_uuid");
                if (string.IsNullOrWhiteSpace(uuid) || !gorulen.Add(uuid))
                {
                    continue;
                }

                // Stays null when the entry carries no inline content; a malformed Base64 value
                // throws FormatException and aborts the whole listing.
                byte[] xml = null;
                var belgeIci = Soap.Alan(oge, "document_content");
                if (!string.IsNullOrWhiteSpace(belgeIci))
                {
                    xml = Soap.XmlCikar(Convert.FromBase64String(belgeIci.Trim()), Ad);
                }

                sonuc.Add(new EntegratorBelgesi(
                    uuid,
                    Soap.Alan(oge, "document_id"),
                    Soap.Alan(oge, "document_issue_date"),
                    Soap.Alan(oge, "source_title"),
                    xml));

                // The 5001st unique document aborts the listing, and nothing is returned.
                if (sonuc.Count > Soap.EnCokBelge)
                {
                    throw new EntegratorHatasi(
                        $"Bu aralıkta {Soap.EnCokBelge} faturadan fazlası var. Tarih aralığını daraltın.");
                }
            }

            // Sonraki sayfa, bu sayfadaki en yüksek kayıt kimliğinden devam ediyor.
            var enYuksek = int.TryParse(Soap.Alan(sonucum, "maxRecordIdinList"), out var m) ? m : 0;
            // Paging stops on an empty page or when the highest id does not move past the current
            // start; a missing maxRecordIdinList reads as 0 and also stops it. With start 0 and
            // highest 120, the next request sends 120, and if the service repeats that boundary
            // record the UUID set drops it.
            if (belgeler.Count == 0 || enYuksek <= enKucuk)
            {
                break;
            }

            enKucuk = enYuksek;
        }

        return sonuc;
    }

    public async Task<byte[]> XmlAlAsync(
        EntegratorBaglantisi b, EntegratorBelgesi belge, BelgeYonu yon, CancellationToken ct)
    {
        // Listede XML'i gelmiş belge yeniden sorgulanmıyor
        if (belge.Xml is { Length: > 0 } hazir)
        {
            return hazir;
        }

        // Queries a single document by its UUID with XML included.
        var islem = yon == BelgeYonu.Gelen ? "QueryInboxDocument" : "QueryOutboxDocument";
        var istemci = istemciler.CreateClient(Soap.IstemciAdi);
        var icerik = new XElement(Ns + islem,
            new XElement("paramType", "UUID"),
            new XElement("parameter", belge.Ettn),
            new XElement("withXML", XmlIle));

        var (yanit, _) = await Soap.GonderAsync(
                istemci,
                Adres,
                "",
                Soap.Govde(icerik),
                istek =>
                {
                    istek.Headers.TryAddWithoutValidation("Username", b.KullaniciAdi);
                    istek.Headers.TryAddWithoutValidation("Password", b.Sifre);
                },
                Ad,
                ct)
            .ConfigureAwait(false);

        if (Soap.Hata(yanit) is var (_, ileti))
        {
            throw new EntegratorHatasi($"{Ad}: {ileti}");
        }

        // Takes the first document_content anywhere in the response; blank content is reported as
        // a failed download.
        var veri = yanit.Descendants().FirstOrDefault(e => e.Name.LocalName == "document_content")?.Value;
        if (string.IsNullOrWhiteSpace(veri))
        {
            throw new EntegratorHatasi(
                $"{Ad}: {belge.FaturaNo ?? belge.Ettn} faturasının XML'i alınamadı.");
        }

        return Soap.XmlCikar(Convert.FromBase64String(veri.Trim()), Ad);
    }
}
