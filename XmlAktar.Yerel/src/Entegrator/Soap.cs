/*
 * Builds SOAP 1.1 envelopes as strings, posts them over HTTP and hands back the reply's Body
 * element, without depending on any one provider. All envelope builders go through GovdeYaz, which
 * always writes a Header and a Body. Callers pass that string to GonderAsync, check the returned
 * Body with Hata and read fields with Alan. Document bytes that come back are unwrapped with
 * XmlCikar. Connection and parse failures are rethrown as EntegratorHatasi with a user-facing
 * message that names the provider.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace XmlAktar.Yerel.Entegrator;

/// <summary>SOAP taşıma: zarf kurma, HTTP, hata ulaşımı, ZIP/Base64 içerik çıkarma — entegratörden bağımsız.</summary>
public static class Soap
{
    /// <summary>SOAP zarfının name alanı (soapenv).</summary>
    public static readonly XNamespace Zarf = "http://schemas.xmlsoap.org/soap/envelope/";

    /// <summary>
    /// Namespace for the security header built in GovdeWsse; DuzSifre marks the password as sent as
    /// plain text rather than as a digest.
    /// </summary>
    private static readonly XNamespace Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    private const string DuzSifre = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText";

    public const string IstemciAdi = "Entegrator";

    /// <summary>Tek zarfta en çok belge sayısı.</summary>
    public const int EnCokBelge = 5000;

    /// <summary>Öğeyi başlıksız SOAP zarfının gövdesine koyar; ad alanı varsa q önekiyle yazılır.</summary>
    public static string Govde(XElement icerik)
    {
        // Declaring the element's own namespace under the q prefix makes it serialize as q:Name;
        // this changes the caller's element in place.
        if (icerik.Name.Namespace != XNamespace.None) icerik.SetAttributeValue(XNamespace.Xmlns + "q", icerik.Name.NamespaceName);
        return GovdeYaz(null, icerik);
    }

    /// <summary>Parçaları başlıksız zarfın gövdesine koyar; gövdeye <paramref name="ns"/> için q öneki tanımlanır.</summary>
    public static string Govde(IEnumerable<XElement> parcalar, XNamespace ns)
        => GovdeYaz(null, new XAttribute(XNamespace.Xmlns + "q", ns.NamespaceName), parcalar);

    /// <summary>WS-Security UsernameToken (düz şifre) başlıklı zarf.</summary>
    public static string GovdeWsse(XElement icerik, string kullanici, string sifre, bool altlarNitelikli = false)
    {
        // Ad alanı olmayan alt öğeler istenirse kökün ad alanına alınır.
        if (altlarNitelikli)
            foreach (var e in icerik.Descendants().Where(e => e.Name.Namespace == XNamespace.None))
                e.Name = icerik.Name.Namespace + e.Name.LocalName;
        // Runs after the renaming above, so the moved children also take the q prefix; the
        // caller's element is changed as well.
        if (icerik.Name.Namespace != XNamespace.None) icerik.SetAttributeValue(XNamespace.Xmlns + "q", icerik.Name.NamespaceName);
        var guvenlik = new XElement(Wsse + "Security",
            new XAttribute(XNamespace.Xmlns + "wsse", Wsse),
            new XElement(Wsse + "UsernameToken",
                new XElement(Wsse + "Username", kullanici),
                new XElement(Wsse + "Password", new XAttribute("Type", DuzSifre), sifre)));
        return GovdeYaz(guvenlik, icerik);
    }

    /// <summary>
    /// Header is always written and is empty when baslik is null. The params content may mix
    /// attributes, single elements and sequences, and an IEnumerable of elements becomes separate
    /// Body children. DisableFormatting writes the envelope on one line with no indentation
    /// whitespace.
    /// </summary>
    private static string GovdeYaz(XElement? baslik, params object[] icerik)
        => new XDocument(new XElement(Zarf + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soapenv", Zarf),
            new XElement(Zarf + "Header", baslik),
            new XElement(Zarf + "Body", icerik))).ToString(SaveOptions.DisableFormatting);

    /// <summary>
    /// Sends one POST and returns the Body together with the HTTP status. An error status is not
    /// rejected here, so a fault body sent with such a status still reaches the caller. kimlik lets
    /// the caller add authentication headers to the request before it is sent.
    /// </summary>
    public static async Task<(XElement? Body, int Durum)> GonderAsync(
        HttpClient istemci, string adres, string soapAction, string govde,
        Action<HttpRequestMessage> kimlik, string entegrator, CancellationToken ct)
    {
        using var istek = new HttpRequestMessage(HttpMethod.Post, adres)
        {
            Content = new StringContent(govde, Encoding.UTF8, "text/xml"),
        };
        // Added without header validation so the SOAPAction value is sent exactly as given.
        istek.Headers.TryAddWithoutValidation("SOAPAction", soapAction);
        kimlik(istek);
        int durum;
        string metin;
        try
        {
            // The response is disposed when this block ends, so the status and the text are copied
            // out first.
            using var yanit = await istemci.SendAsync(istek, ct).ConfigureAwait(false);
            durum = (int)yanit.StatusCode;
            metin = await yanit.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        // Ağ hatası ve iptal dışı zaman aşımı kullanıcıya açıklamayla iletilir.
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        { throw new EntegratorHatasi(entegrator + " servisine bağlanılamadı. İnternet bağlantısını kontrol edin.", ex); }

        try
        {
            // A reply that parses but has no Body under its root throws here. That exception is
            // not an XmlException, so it passes the catch below unchanged. Non-XML text, such as
            // an HTML error page, lands in that catch instead.
            var body = XDocument.Parse(metin).Root?.Element(Zarf + "Body")
                ?? throw new EntegratorHatasi($"{entegrator} servisinden beklenmeyen yanıt geldi (HTTP {durum}).", null);
            return (body, durum);
        }
        catch (XmlException ex) { throw new EntegratorHatasi($"{entegrator} servisinden beklenmeyen yanıt geldi (HTTP {durum}).", ex); }
    }

    /// <summary>Yanıt gövdesindeki soap:Fault (faultcode, faultstring); yoksa null.</summary>
    public static (string Kod, string Mesaj)? Hata(XElement body)
    {
        // faultcode and faultstring are looked up without a namespace, the way SOAP 1.1 writes
        // them. A missing child gives an empty string, so a Fault that has neither child still
        // returns a non-null pair.
        var f = body.Element(Zarf + "Fault");
        if (f == null) return null;
        return ((string?)f.Element("faultcode") ?? "", (string?)f.Element("faultstring") ?? "");
    }

    /// <summary>Öğedeki alanın yerel adıyla değeri (ad alanından bağımsız).</summary>
    public static string? Alan(XElement e, string ad)
        => e.Elements().FirstOrDefault(x => x.Name.LocalName == ad)?.Value;

    /// <summary>Belge içeriğinden XML baytlarını çıkarır; düz XML, ZIP ve Base64 tanınır, başka biçimler hata verir.</summary>
    public static byte[] XmlCikar(byte[] veri, string entegrator)
    {
        // XML is tested first, then ZIP, and Base64 only last. Decoded Base64 is checked again
        // through recursion. Example: Base64 text of a ZIP that holds XML takes two passes,
        // decoding first and then extracting.
        if (XmlMi(veri)) return veri;
        if (ZipMi(veri)) return ZiptenXml(veri, entegrator);
        var cozulen = Base64Coz(veri);
        if (cozulen != null) return XmlCikar(cozulen, entegrator);
        throw new EntegratorHatasi(entegrator + " servisinden gelen belge içeriği tanınmadı.", null);
    }

    /// <summary>
    /// True when the first byte after an optional UTF-8 BOM and any tab, newline, carriage return
    /// or space is '&lt;'; an empty or all-whitespace array gives false.
    /// </summary>
    private static bool XmlMi(byte[] v)
    {
        // UTF-8 BOM ve baştaki boşluklar atlanır.
        var imlec = 0;
        if (v.Length >= 3 && v[0] == 0xEF && v[1] == 0xBB && v[2] == 0xBF) imlec = 3;
        while (imlec < v.Length && (v[imlec] == 0x09 || v[imlec] == 0x0A || v[imlec] == 0x0D || v[imlec] == 0x20)) imlec++;
        return imlec < v.Length && v[imlec] == 0x3C; // '<'
    }

    /// <summary>
    /// Only the two-byte signature is checked, and arrays of four bytes or fewer are rejected;
    /// ZipArchive throws if PK-prefixed bytes are not a readable archive.
    /// </summary>
    private static bool ZipMi(byte[] v) => v.Length > 4 && v[0] == 0x50 && v[1] == 0x4B; // 'PK'

    private static byte[]? Base64Coz(byte[] v)
    {
        // Surrounding whitespace is trimmed before decoding; text that Convert rejects returns
        // null, so XmlCikar can report an unrecognized format.
        try { return Convert.FromBase64String(Encoding.ASCII.GetString(v).Trim()); }
        catch (FormatException) { return null; }
    }

    private static byte[] ZiptenXml(byte[] v, string entegrator)
    {
        using var arsiv = new ZipArchive(new MemoryStream(v), ZipArchiveMode.Read);
        // Only the first entry whose name ends in .xml, compared without regard to case, is
        // returned; all other entries are ignored.
        var giris = arsiv.Entries.FirstOrDefault(e => e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            ?? throw new EntegratorHatasi(entegrator + " servisinden gelen ZIP içinde XML yok.", null);
        using var akis = giris.Open();
        using var cikti = new MemoryStream();
        akis.CopyTo(cikti);
        return cikti.ToArray();
    }
}
