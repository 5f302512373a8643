/*
 * Implements three portal clients behind IEntegratorIstemcisi. Each one turns a date range and
 * direction into a listing request, and an invoice id into a download request, and sends it as
 * SOAP over the named "Entegrator" HttpClient through the shared Soap helpers. Listing walks the
 * response for row elements, skips blank or already-seen ids regardless of case, and fails once
 * more than 5000 rows are collected. Downloads take a payload from the response and pass it to
 * Soap.XmlCikar. MikrogrupIstemcisi keeps login sessions in memory and retries once after a
 * session fault, while the other two send credentials on every call: one in a WS-Security header,
 * the other as HTTP Basic authentication.
 */
#pragma warning disable S1075
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace XmlAktar.Yerel.Entegrator;

/// <summary>
/// Holds an in-memory session cache, so logins are reused only across calls made on the same
/// instance; TimeProvider supplies the clock that session expiry is checked against.
/// </summary>
public sealed class MikrogrupIstemcisi(IHttpClientFactory istemciler, TimeProvider zaman) : IEntegratorIstemcisi
{
    public EntegratorTuru Tur => EntegratorTuru.Mikrogrup;

    public const string Adres = "https://firma.myefatura.com.tr/EFatura/Firmbox/Firmbox.asmx";

    private const string Ad = "Mikrogrup Portal";

    internal const string Surum = "1.0";

    /// <summary>
    /// Sent as CriteriaType in every listing query.
    /// </summary>
    internal const string Kriter = "ctInvoiceDate";

    internal const bool YalnizKendisi = false;

    private static readonly XNamespace Ns = "http://tempuri.org/";

    /// <summary>
    /// A cached session is reused for ten minutes counted from its login, after which the next call
    /// logs in again.
    /// </summary>
    private static readonly TimeSpan OturumSuresi = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Keyed by Anahtar's hash of the user name and password; each value holds the session id and
    /// the instant it stops being reused.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Oturum, DateTimeOffset Gecerli)> oturumlar = new();

    /// <summary>
    /// 10 ya da 11 haneli vergi/kimlik numarası girildiğinde portalın beklediği "tx:…:br:default"
    /// biçimine çevrilir; diğer girişler olduğu gibi kullanılır.
    /// </summary>
    public static string KullaniciAdi(string girilen)
    {
        // Example: " 1234567890 " is trimmed to ten ASCII digits and becomes
        // "tx:1234567890:br:default", while a nine-digit value or one containing a letter comes
        // back trimmed but otherwise unchanged.
        var t = girilen.Trim();
        return t.Length is 10 or 11 && t.All(char.IsAsciiDigit) ? "tx:" + t + ":br:default" : t;
    }

    public async Task<IReadOnlyList<EntegratorBelgesi>> ListeleAsync(
        EntegratorBaglantisi b, DateOnly baslangic, DateOnly bitis, BelgeYonu yon,
        CancellationToken ct)
    {
        var sonuc = new List<EntegratorBelgesi>();
        var gorulen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Incoming needs one query, while outgoing queries both the e-invoice and e-archive
        // operations with position "Submitted". Rows from both share one result list and one
        // duplicate set.
        var sorgular = yon == BelgeYonu.Gelen
            ? [("getInvoiceFromDate", "Incoming")]
            : new[] { ("getInvoiceFromDate", "Submitted"), ("getEArchiveFromDate", "Submitted") };

        foreach (var (islem, konum) in sorgular)
        {
            // The body is built by a factory that takes the session id, so a retry after a fresh
            // login rebuilds it with the new session.
            var yanit = await OturumluGonderAsync(b, islem, oturum =>
            [
                new(Ns + "sessionId", oturum),
                new(Ns + "itemPosition", konum),
                new(Ns + "firstDate", baslangic.ToString("yyyy-MM-dd") + "T00:00:00"),
                new(Ns + "lastDate", bitis.ToString("yyyy-MM-dd") + "T23:59:59"),
                new(Ns + "searchCriteria",
                    new XElement(Ns + "IsCustomDetailQueried", "false"),
                    new XElement(Ns + "CriteriaType", Kriter),
                    new XElement(Ns + "IsTokenGenerated", "false")),
            ], ct).ConfigureAwait(false);

            // Rows are matched by local name only, so whatever namespace the response uses is
            // accepted.
            foreach (var satir in yanit.Descendants().Where(e => e.Name.LocalName == "InvoiceDataInfo"))
            {
                var id = Soap.Alan(satir, "Id");
                // HashSet.Add returns false for an id already seen, ignoring case, which drops an
                // invoice that comes back from both outgoing queries.
                if (string.IsNullOrWhiteSpace(id) || !gorulen.Add(id)) continue;

                var baslik = satir.Elements().FirstOrDefault(e => e.Name.LocalName == "DocumentHeader");
                var tarih = baslik is not null ? Soap.Alan(baslik, "DocumentDate") : null;
                // A date longer than ten characters keeps only its first ten, so a
                // "yyyy-MM-ddTHH:mm:ss" value keeps just its date part; shorter values and null
                // pass through unchanged.
                sonuc.Add(new EntegratorBelgesi(
                    id,
                    FaturaNo(Soap.Alan(satir, "GIBSerial"), Soap.Alan(satir, "GIBSerialId")),
                    tarih?.Length >= 10 ? tarih[..10] : tarih,
                    Soap.Alan(satir, "UserTitle"),
                    null));
                // The check runs after adding, so exactly 5000 rows are allowed and the 5001st
                // throws, discarding everything collected so far.
                if (sonuc.Count > Soap.EnCokBelge)
                    throw new EntegratorHatasi(
                        $"Bu aralıkta {Soap.EnCokBelge} faturadan fazlası var. Tarih aralığını daraltın.");
            }
        }

        return sonuc;
    }

    /// <summary>
    /// Builds a 16-character number by zero-padding the sequence after the series: series "ABC"
    /// with sequence "42" gives "ABC" + "0000000000042". Returns null when the series is blank or
    /// at least 16 characters long, or when the sequence is not a positive long.
    /// </summary>
    public static string? FaturaNo(string? seri, string? sira)
        => !string.IsNullOrWhiteSpace(seri) && seri.Length < 16
           && long.TryParse(sira, out var sayi) && sayi > 0
            ? seri + sayi.ToString().PadLeft(16 - seri.Length, '0')
            : null;

    public async Task<byte[]> XmlAlAsync(
        EntegratorBaglantisi b, EntegratorBelgesi belge, BelgeYonu yon,
        CancellationToken ct)
    {
        // Uses the same position values as listing, so an id is looked up in the box it was listed
        // from.
        var konum = yon == BelgeYonu.Gelen ? "Incoming" : "Submitted";
        var yanit = await OturumluGonderAsync(b, "downloadUBLTR", oturum =>
        [
            new(Ns + "sessionId", oturum),
            new(Ns + "dwDataInfo",
                new XElement(Ns + "Id", belge.Ettn),
                new XElement(Ns + "DownloadWithEnvelope", "false"),
                new XElement(Ns + "DataType", "Invoice"),
                new XElement(Ns + "ItemPosition", konum)),
        ], ct).ConfigureAwait(false);

        var icerik = yanit.Descendants().FirstOrDefault(e => e.Name.LocalName == "binaryData")?.Value;
        if (string.IsNullOrWhiteSpace(icerik))
            throw new EntegratorHatasi(Ad + ": " + (belge.FaturaNo ?? belge.Ettn) + " faturasının XML'i alınamadı.");

        // Convert.FromBase64String throws FormatException on a malformed payload, and that
        // exception is not wrapped in EntegratorHatasi.
        return Soap.XmlCikar(Convert.FromBase64String(icerik.Trim()), Ad);
    }

    private async Task<XElement> OturumluGonderAsync(
        EntegratorBaglantisi b, string islem, Func<string, XElement[]> icerik, CancellationToken ct)
    {
        var anahtar = Anahtar(b);
        // Runs at most twice: the first attempt, plus one retry only when the first fault message
        // contains "session" in any case.
        for (var deneme = 0; ; deneme++)
        {
            var oturum = await OturumAsync(b, anahtar, ct).ConfigureAwait(false);
            var yanit = await GonderAsync(islem, icerik(oturum), ct).ConfigureAwait(false);

            // Portal oturumu düşürdüyse (GetServerExceptionFault:Session does not
            // exist) bir kez giriş yapıp yeniden deneyelim.
            if (Soap.Hata(yanit) is { } hata)
            {
                if (deneme == 0 && hata.Mesaj.Contains("session", StringComparison.OrdinalIgnoreCase))
                {
                    // Dropping the cached entry makes OturumAsync log in again on the next pass
                    // instead of returning the stale session.
                    oturumlar.TryRemove(anahtar, out _);
                    continue;
                }

                // Any other fault, or a session fault on the second attempt, ends the call with
                // the portal's message.
                throw new EntegratorHatasi(Ad + ": " + hata.Mesaj);
            }

            return yanit;
        }
    }

    private async Task<string> OturumAsync(
        EntegratorBaglantisi b, string anahtar, CancellationToken ct)
    {
        // The expiry stored below is measured from this instant, taken before the login request
        // goes out.
        var simdi = zaman.GetUtcNow();
        // A cached session is reused only while its expiry is still later than now.
        if (oturumlar.TryGetValue(anahtar, out var mevcut) && mevcut.Gecerli > simdi)
            return mevcut.Oturum;

        var yanit = await GonderAsync("login",
        [
            new(Ns + "userName", KullaniciAdi(b.KullaniciAdi)),
            new(Ns + "password", b.Sifre),
            new(Ns + "version", Surum),
            new(Ns + "isOnlySelf", "false"),
        ], ct).ConfigureAwait(false);

        if (Soap.Hata(yanit) is { } hata)
            throw new EntegratorHatasi(Ad + ": " + hata.Mesaj);

        // The session id is the text of the first loginResult element found anywhere in the
        // response.
        var oturum = yanit.Descendants().FirstOrDefault(e => e.Name.LocalName == "loginResult")?.Value;
        if (string.IsNullOrWhiteSpace(oturum))
            throw new EntegratorHatasi(Ad + ": giriş yapılamadı.");

        oturumlar[anahtar] = (oturum, simdi + OturumSuresi);
        return oturum;
    }

    private async Task<XElement> GonderAsync(string islem, XElement[] parcalar, CancellationToken ct)
    {
        // The SOAPAction value is the operation name wrapped in double quotes, and no extra
        // request headers are added.
        var (yanit, _) = await Soap.GonderAsync(
            istemciler.CreateClient(Soap.IstemciAdi),
            Adres,
            "\"" + islem + "\"",
            Soap.Govde(parcalar, Ns),
            _ => { },
            Ad,
            ct).ConfigureAwait(false);
        return yanit;
    }

    /// <summary>
    /// Hashing the normalized user name with the password gives different credentials, or a changed
    /// password, a separate cache entry. Because KullaniciAdi is applied first, a bare tax number
    /// and its expanded form share one session.
    /// </summary>
    private static string Anahtar(EntegratorBaglantisi b)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(KullaniciAdi(b.KullaniciAdi) + "\n" + b.Sifre)));
}

/// <summary>
/// QNB eFinans — servise WS-Security başlığıyla bağlanılır.
/// </summary>
public sealed class QnbIstemcisi(IHttpClientFactory istemciler) : IEntegratorIstemcisi
{
    public EntegratorTuru Tur => EntegratorTuru.Qnb;

    public const string Adres = "https://connector.efinans.com.tr/connector/ws/connectorService";

    private const string Ad = "QNB eFinans";

    private static readonly XNamespace Ns = "http://service.connector.uut.cs.com.tr/";

    internal const string BelgeTuru = "FATURA";

    internal const string BelgeFormati = "UBL";

    internal const string TarihBicimi = "yyyyMMdd";

    /// <summary>
    /// A single request covers the whole range. Incoming and outgoing use different operations with
    /// differently named parameters; only the operation element carries the namespace, and its
    /// children are unqualified.
    /// </summary>
    public async Task<IReadOnlyList<EntegratorBelgesi>> ListeleAsync(
        EntegratorBaglantisi b, DateOnly baslangic, DateOnly bitis, BelgeYonu yon,
        CancellationToken ct)
    {
        // Throws before any request is sent when the connection has no tax number.
        var vkn = Vkn(b);
        var istek = yon == BelgeYonu.Gelen
            ? new XElement(Ns + "gelenBelgeleriListeleExt",
                new XElement("parametreler",
                    new XElement("belgeFormati", BelgeFormati),
                    new XElement("belgeTuru", BelgeTuru),
                    new XElement("faturaTarihiBaslangic", baslangic.ToString(TarihBicimi)),
                    new XElement("faturaTarihiBitis", bitis.ToString(TarihBicimi)),
                    new XElement("vergiTcKimlikNo", vkn)))
            : new XElement(Ns + "gidenBelgeleriListele",
                new XElement("parametreler",
                    new XElement("baslangicBelgeTarihi", baslangic.ToString(TarihBicimi)),
                    new XElement("belgeTuru", BelgeTuru),
                    new XElement("bitisBelgeTarihi", bitis.ToString(TarihBicimi)),
                    new XElement("vkn", vkn)));

        var yanit = await GonderAsync(b, istek, ct).ConfigureAwait(false);

        var sonuc = new List<EntegratorBelgesi>();
        var gorulen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Every element named "return" anywhere in the response is treated as one invoice row.
        foreach (var satir in yanit.Descendants().Where(e => e.Name.LocalName == "return"))
        {
            var id = Soap.Alan(satir, "ettn");
            if (string.IsNullOrWhiteSpace(id) || !gorulen.Add(id)) continue;

            // The counterparty is the sender's name when present, otherwise the receiver's title.
            sonuc.Add(new EntegratorBelgesi(
                id,
                Soap.Alan(satir, "belgeNo"),
                Tarih(Soap.Alan(satir, "belgeTarihi")),
                Soap.Alan(satir, "gonderenIsim") ?? Soap.Alan(satir, "aliciUnvan"),
                Icerik(Soap.Alan(satir, "belgeVerisi"))));
            // The same 5000-row cap as the other clients: the 5001st row throws.
            if (sonuc.Count > Soap.EnCokBelge)
                throw new EntegratorHatasi(
                    $"Bu aralıkta {Soap.EnCokBelge} faturadan fazlası var. Tarih aralığını daraltın.");
        }

        return sonuc;
    }

    public async Task<byte[]> XmlAlAsync(
        EntegratorBaglantisi b, EntegratorBelgesi belge, BelgeYonu yon,
        CancellationToken ct)
    {
        // Non-empty bytes stored during listing are returned as they are, while an empty array
        // falls through to a download.
        if (belge.Xml is { Length: > 0 } onbellek)
            return onbellek;

        var vkn = Vkn(b);
        var istek = yon == BelgeYonu.Gelen
            ? new XElement(Ns + "gelenBelgeleriIndir",
                new XElement("vergiTcKimlikNo", vkn),
                new XElement("ettnler", belge.Ettn),
                new XElement("belgeTuru", BelgeTuru),
                new XElement("belgeFormati", BelgeFormati),
                new XElement("tekPdfDosya", "false"))
            : new XElement(Ns + "gidenBelgeleriIndirEttn",
                new XElement("vergiTcKimlikNo", vkn),
                new XElement("belgeEttnListesi", belge.Ettn),
                new XElement("belgeTuru", BelgeTuru),
                new XElement("belgeFormati", BelgeFormati));

        var yanit = await GonderAsync(b, istek, ct).ConfigureAwait(false);
        // The download response carries base64 text in its first "return" element, which is
        // decoded and passed to Soap.XmlCikar.
        var zip = yanit.Descendants().FirstOrDefault(e => e.Name.LocalName == "return")?.Value;
        if (string.IsNullOrWhiteSpace(zip))
            throw new EntegratorHatasi(Ad + ": " + (belge.FaturaNo ?? belge.Ettn) + " faturasının XML'i alınamadı.");

        return Soap.XmlCikar(Convert.FromBase64String(zip.Trim()), Ad);
    }

    private static string Vkn(EntegratorBaglantisi b)
        => string.IsNullOrWhiteSpace(b.Vkn)
            ? throw new EntegratorHatasi(VknGerekli)
            : b.Vkn;

    public const string VknGerekli = "Firmanın vergi numarası Zirve şirket bilgilerinde bulunamadı.";

    /// <summary>
    /// Returns null for blank data or when extraction throws EntegratorHatasi or
    /// InvalidDataException; any other exception propagates and fails the whole listing.
    /// </summary>
    private static byte[]? Icerik(string? veri)
    {
        if (string.IsNullOrWhiteSpace(veri)) return null;
        try { return Soap.XmlCikar(Encoding.UTF8.GetBytes(veri.Trim()), Ad); }
        catch (Exception e) when (e is EntegratorHatasi or InvalidDataException) { return null; }
    }

    // "yyyyMMdd" biçimindeki tarih "yyyy-MM-dd" yapılır; diğerleri en fazla 10 karaktere kısaltılır.
    private static string? Tarih(string? t)
        => t is { Length: 8 } && t.All(char.IsAsciiDigit)
            ? t[..4] + "-" + t.Substring(4, 2) + "-" + t[6..]
            : t?.Length > 10 ? t[..10] : t;

    private async Task<XElement> GonderAsync(
        EntegratorBaglantisi b, XElement icerik, CancellationToken ct)
    {
        // SOAPAction is an empty quoted string. Credentials travel inside the envelope through
        // Soap.GovdeWsse on every call, and no session is kept between calls.
        var (yanit, _) = await Soap.GonderAsync(
            istemciler.CreateClient(Soap.IstemciAdi),
            Adres,
            "\"\"",
            Soap.GovdeWsse(icerik, b.KullaniciAdi, b.Sifre, false),
            _ => { },
            Ad,
            ct).ConfigureAwait(false);

        // A fault containing "username.pwd.mismatch" in any case becomes a fixed wrong-credentials
        // message; any other fault text is passed on after the portal name.
        if (Soap.Hata(yanit) is { } hata)
            throw new EntegratorHatasi(
                hata.Mesaj.Contains("username.pwd.mismatch", StringComparison.OrdinalIgnoreCase)
                    ? Ad + ": kullanıcı adı veya şifre hatalı."
                    : Ad + ": " + hata.Mesaj);

        return yanit;
    }
}

/// <summary>
/// Sovos — Fitbulut e-Fatura Web Servisleri. Test ya da canlı adres bayrakla seçilir;
/// sorgular posta kutusu ister.
/// </summary>
public sealed class SovosIstemcisi(IHttpClientFactory istemciler) : IEntegratorIstemcisi
{
    public EntegratorTuru Tur => EntegratorTuru.Sovos;

    public const string TestAdresi = "https://efaturawstest.fitbulut.com/ClientEInvoiceServices/ClientEInvoiceServicesPort.svc";

    public const string CanliAdresi = "https://efaturaws.fitbulut.com/ClientEInvoiceServices/ClientEInvoiceServicesPort.svc";

    private static readonly XNamespace Ns = "http:/fitcons.com/eInvoice/";

    private const string Ad = "Sovos";

    public const string PostaKutusuGerekli = "Sovos için posta kutusu etiketi (ör. urn:mail:defaultpk@firma.com) girilmelidir.";

    public const string VknGerekli = "Firmanın vergi numarası Zirve şirket bilgilerinde bulunamadı.";

    /// <summary>
    /// Validates the mailbox and tax number first, then sends one request a day of the range.
    /// </summary>
    public async Task<IReadOnlyList<EntegratorBelgesi>> ListeleAsync(
        EntegratorBaglantisi b, DateOnly baslangic, DateOnly bitis, BelgeYonu yon,
        CancellationToken ct)
    {
        Dogrula(b);
        var alan = yon == BelgeYonu.Gelen ? "INBOUND" : "OUTBOUND";
        var sonuc = new List<EntegratorBelgesi>();
        var gorulen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // getUBLList answers at most one day a call (Sovos e-Fatura WS API guide), so the range
        // is asked day by day.
        for (var gun = baslangic; gun <= bitis; gun = gun.AddDays(1))
        {
            var istek = new XElement(Ns + "getUBLListRequest",
                new XElement("Identifier", b.PostaKutusu),
                new XElement("VKN_TCKN", b.Vkn),
                new XElement("DocType", "INVOICE"),
                new XElement("Type", alan),
                new XElement("FromDate", gun.ToString("yyyy-MM-dd") + "T00:00:00+03:00"),
                new XElement("ToDate", gun.ToString("yyyy-MM-dd") + "T23:59:59+03:00"));

            var yanit = await GonderAsync(b, "getUBLList", istek, ct).ConfigureAwait(false);

            // Rows are recognised by having a UUID child rather than by element name, so any element
            // shape holding a UUID counts as an invoice.
            foreach (var satir in yanit.Descendants().Where(e =>
                         e.Elements().Any(c => c.Name.LocalName == "UUID")))
            {
                var id = Soap.Alan(satir, "UUID");
                if (string.IsNullOrWhiteSpace(id) || !gorulen.Add(id)) continue;

                // UBLList names the number ID (or CustInvID) and the time InsertDateTime
                // (ClientEInvoiceServicesTypes XSD). The time is stored as received and is not
                // shortened here, unlike in the other clients.
                sonuc.Add(new EntegratorBelgesi(
                    id,
                    Soap.Alan(satir, "ID") ?? Soap.Alan(satir, "CustInvID"),
                    Soap.Alan(satir, "InsertDateTime"),
                    Soap.Alan(satir, "SENDER") ?? Soap.Alan(satir, "RECEIVER"),
                    null));
                if (sonuc.Count > Soap.EnCokBelge)
                    throw new EntegratorHatasi(
                        $"Bu aralıkta {Soap.EnCokBelge} faturadan fazlası var. Tarih aralığını daraltın.");
            }
        }

        return sonuc;
    }

    public async Task<byte[]> XmlAlAsync(
        EntegratorBaglantisi b, EntegratorBelgesi belge, BelgeYonu yon,
        CancellationToken ct)
    {
        Dogrula(b);
        var istek = new XElement(Ns + "getUBLRequest",
            new XElement("Identifier", b.PostaKutusu),
            new XElement("VKN_TCKN", b.Vkn),
            new XElement("UUID", belge.Ettn),
            new XElement("DocType", "INVOICE"),
            // Type is the direction, INBOUND or OUTBOUND, as in getUBLList (getUBL SOAP sample).
            new XElement("Type", yon == BelgeYonu.Gelen ? "INBOUND" : "OUTBOUND"),
            new XElement("Parameters", "DOC_DATA"));

        var yanit = await GonderAsync(b, "getUBL", istek, ct).ConfigureAwait(false);
        // The DocData text is passed to Soap.XmlCikar as its UTF-8 bytes, with no base64 decoding
        // done here.
        var icerik = yanit.Descendants().FirstOrDefault(e => e.Name.LocalName == "DocData")?.Value;
        if (string.IsNullOrWhiteSpace(icerik))
            throw new EntegratorHatasi(Ad + ": " + (belge.FaturaNo ?? belge.Ettn) + " faturasının XML'i alınamadı.");

        return Soap.XmlCikar(Encoding.UTF8.GetBytes(icerik.Trim()), Ad);
    }

    /// <summary>
    /// Checks the mailbox before the tax number, so when both are missing only the mailbox message
    /// is reported.
    /// </summary>
    private static void Dogrula(EntegratorBaglantisi b)
    {
        if (string.IsNullOrWhiteSpace(b.PostaKutusu))
            throw new EntegratorHatasi(PostaKutusuGerekli);
        if (string.IsNullOrWhiteSpace(b.Vkn))
            throw new EntegratorHatasi(VknGerekli);
    }

    private async Task<XElement> GonderAsync(
        EntegratorBaglantisi b, string islem, XElement icerik, CancellationToken ct)
    {
        // The service's schema is elementFormDefault="qualified": every child element is in the
        // operation's namespace, as the published SOAP samples write them (ein:Identifier...).
        foreach (var e in icerik.Descendants()) e.Name = Ns + e.Name.LocalName;
        var (yanit, _) = await Soap.GonderAsync(
            istemciler.CreateClient(Soap.IstemciAdi),
            b.TestOrtami ? TestAdresi : CanliAdresi,
            islem,
            Soap.Govde(icerik),
            istek => istek.Headers.Authorization = new AuthenticationHeaderValue(
                "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(b.KullaniciAdi + ":" + b.Sifre))),
            Ad,
            ct).ConfigureAwait(false);

        if (Soap.Hata(yanit) is { } hata)
        {
            // The code is the text after the first colon of the fault name, so "a:5010" gives
            // "5010"; a name with no colon is used whole.
            var kod = hata.Kod.Contains(':') ? hata.Kod[(hata.Kod.IndexOf(':') + 1)..] : hata.Kod;
            // Two codes get fixed messages, and any other code is shown in parentheses after the
            // portal's own message.
            throw new EntegratorHatasi(kod switch
            {
                "5000" => Ad + ": kullanıcı adı veya şifre hatalı.",
                "5010" => Ad + ": kimlik bilgisi gönderilemedi.",
                _ => $"{Ad}: {hata.Mesaj} ({kod})",
            });
        }

        return yanit;
    }
}
#pragma warning restore S1075
