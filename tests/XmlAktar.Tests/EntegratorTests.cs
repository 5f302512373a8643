/*
 * The seven integrator clients as the app registers them, each against a loopback double of its
 * portal put behind the "Entegrator" HttpClient: the double checks each request the way the
 * portal's published web-service description asks for it (SOAPAction, namespaces, credentials,
 * one day per Sovos listing) and answers in the portal's shape, with paging or session loss where
 * the portal has them and the invoice as base64 of the XML, of a ZIP, or as XML text. Also the
 * request's date range check and the stored integrator account. No request leaves the process.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using XmlAktar.Yerel.Controllers;
using XmlAktar.Yerel.Entegrator;
using XmlAktar.Yerel.Veri;

namespace XmlAktar.Tests;

/// <summary>
/// One Uygulama instance serves every test in the class, so all of them share a single Portal.
/// Hazirla resets its Tur and Ettnler before each client is used. This depends on xUnit running the
/// tests of one class one after another.
/// </summary>
public sealed class EntegratorTests(EntegratorTests.Uygulama uygulama) : IClassFixture<EntegratorTests.Uygulama>
{
    /// <summary>
    /// These are the credentials every portal branch accepts. A different password, as in the
    /// rejection test, makes each branch answer with its credential fault. Vkn goes out in every
    /// connection and comes back in the stored-account test. One branch also checks it on both
    /// listing and download.
    /// </summary>
    private const string Kullanici = "kullanici", Sifre = "sifre", Vkn = "1234567801";
    /// <summary>
    /// Gun1 is the only start day the listing branches answer. The day-per-call branch turns its
    /// offset from Gun1 into a page number: Gun1 is page 0, Gun1 + 1 is page 1.
    /// </summary>
    private static readonly DateOnly Gun1 = new(2026, 1, 5);

    /// <summary>
    /// The shared app fixture with the "Entegrator" client's handler replaced by the portal double.
    /// </summary>
    public sealed class Uygulama : IDisposable
    {
        /// <summary>
        /// ConfigurePrimaryHttpMessageHandler returns this same object every time, so Tur, Ettnler
        /// and the session fields outlive each HttpClient the app creates.
        /// </summary>
        public readonly Portal Portal = new();
        private readonly YerelUygulama yerel = new();
        private readonly WebApplicationFactory<Program> fabrika;

        /// <summary>
        /// ConfigureTestServices runs after the app's own registrations, so the client named
        /// Soap.IstemciAdi ends up with Portal as its primary handler. No request reaches the
        /// network.
        /// </summary>
        public Uygulama() => fabrika = yerel.WithWebHostBuilder(b => b.ConfigureTestServices(
            s => s.AddHttpClient(Soap.IstemciAdi).ConfigurePrimaryHttpMessageHandler(() => Portal)));

        /// <summary>
        /// Services come from the derived factory, so clients resolved here use the replaced
        /// handler. The base factory's services would not.
        /// </summary>
        public IServiceProvider Services => fabrika.Services;

        /// <summary>
        /// The derived factory is disposed before the base one it was built from.
        /// </summary>
        public void Dispose()
        {
            fabrika.Dispose();
            yerel.Dispose();
        }
    }

    /// <summary>
    /// One row is added per EntegratorTuru value. Hazirla's Single then requires exactly one
    /// registered client for each value.
    /// </summary>
    public static TheoryData<EntegratorTuru> Turler => new(Enum.GetValues<EntegratorTuru>());

    [Theory, MemberData(nameof(Turler))]
    public async Task Listeler_ve_her_faturanin_xmlini_indirir(EntegratorTuru tur)
    {
        // Two invoices split across two pages or days: the first alone on page or day 0, the
        // second on 1. The client has to follow the paging to list both.
        var istemci = Hazirla(tur, 2);
        var belgeler = await istemci.ListeleAsync(Baglanti(Sifre), Gun1, Gun1.AddDays(1), BelgeYonu.Gelen, default);

        // Order matters: the client must return the invoices in the order the double holds them.
        Assert.Equal(uygulama.Portal.Ettnler, belgeler.Select(b => b.Ettn));
        // Whether the double sent base64 XML, a base64 ZIP or escaped XML text, the decoded bytes
        // must equal Fatura's text exactly.
        foreach (var belge in belgeler)
            Assert.Equal(Fatura(belge.Ettn), Encoding.UTF8.GetString(await istemci.XmlAlAsync(Baglanti(Sifre), belge, BelgeYonu.Gelen, default)));
    }

    /// <summary>
    /// Each expected message is the client's label joined to the fault string its portal branch
    /// returns for bad credentials. One row is read from a constant on the client.
    /// </summary>
    public static TheoryData<EntegratorTuru, string> Retler => new()
    {
        { EntegratorTuru.ZirveDonusum, "Zirve Dönüşüm: Kullanıcı adı veya şifre hatalı" },
        { EntegratorTuru.Sovos, "Sovos: kullanıcı adı veya şifre hatalı." },
        { EntegratorTuru.Mikrogrup, "Mikrogrup Portal: Kullanıcı bulunamadı" },
        { EntegratorTuru.Edm, "EDM: Kullanıcı Bulunamadı!" },
        { EntegratorTuru.Uyumsoft, UyumsoftIstemcisi.YetkiHatasi },
        { EntegratorTuru.Qnb, "QNB eFinans: kullanıcı adı veya şifre hatalı." },
        { EntegratorTuru.Bilgi, "Bilgi E-Dönüşüm: Kullanıcı adı veya şifre hatalı" },
    };

    [Theory, MemberData(nameof(Retler))]
    public async Task Yanlis_sifrede_istemcinin_ret_metni_gelir(EntegratorTuru tur, string beklenen)
    {
        var istemci = Hazirla(tur, 2);
        // Every branch checks credentials before anything else, so the password "yanlis" is
        // rejected before the date or paging rules are applied.
        var hata = await Assert.ThrowsAsync<EntegratorHatasi>(() => istemci.ListeleAsync(Baglanti("yanlis"), Gun1, Gun1, BelgeYonu.Gelen, default));
        Assert.Equal(beklenen, hata.Message);
    }

    [Theory, MemberData(nameof(Turler))]
    public async Task Bes_binden_fazla_fatura_listelenmez(EntegratorTuru tur)
    {
        // With EnCokBelge + 1 invoices, the paged branches put EnCokBelge on page 0 and one more
        // on page 1. The limit is only passed once the second page arrives. The other branches
        // return them all at once.
        var istemci = Hazirla(tur, Soap.EnCokBelge + 1);
        var hata = await Assert.ThrowsAsync<EntegratorHatasi>(() => istemci.ListeleAsync(Baglanti(Sifre), Gun1, Gun1.AddDays(1), BelgeYonu.Gelen, default));
        // The asserted text hard-codes 5000, so this holds only while that is Soap.EnCokBelge's
        // value.
        Assert.Contains("5000 faturadan fazlası var", hata.Message);
    }

    [Theory]
    [InlineData(94, EntegratorCekController.AralikUzun)]
    [InlineData(-1, EntegratorCekController.TarihHatasi)]
    public async Task Cekme_tarih_araligini_denetler(int gun, string beklenen)
    {
        using var kapsam = uygulama.Services.CreateScope();
        // The controller is built in a scope, so its scoped services, such as the database
        // context, resolve the way they do for a request.
        var denetci = ActivatorUtilities.CreateInstance<EntegratorCekController>(kapsam.ServiceProvider);
        // Gun1 to Gun1 + 94 is expected to be rejected as too long. Gun1 to Gun1 − 1 ends before
        // it starts and is expected to be rejected as a date error. Both answer with status 400.
        var sonuc = Assert.IsType<JsonResult>(await denetci.Cek(new EntegratorCekIstegi("Edm", Gun1, Gun1.AddDays(gun), null)));
        Assert.Equal(400, sonuc.StatusCode);
        // The body is an object that is not statically typed, so its "hata" property is read
        // through reflection.
        Assert.Equal(beklenen, sonuc.Value!.GetType().GetProperty("hata")!.GetValue(sonuc.Value));
    }

    [Fact]
    public async Task Hesap_sifreyi_sifreli_saklar_ve_geri_okur()
    {
        using var kapsam = uygulama.Services.CreateScope();
        var hesaplar = kapsam.ServiceProvider.GetRequiredService<EntegratorHesaplari>();
        // A null return means no error. The username is padded and the fourth argument is blank
        // here.
        Assert.Null(await hesaplar.KaydetAsync("Firma A", EntegratorTuru.Edm, " kullanici ", "gizli-sifre", " ", true, DateTimeOffset.UtcNow));
        // A blank password on an existing account keeps the stored one.
        Assert.Null(await hesaplar.KaydetAsync("Firma A", EntegratorTuru.Edm, "kullanici", "", null, true, DateTimeOffset.UtcNow));

        // AsNoTracking reads the row as stored, not an entity this context already tracks.
        // SingleAsync also shows the second save updated the row for "Firma A" instead of adding
        // another.
        var kayit = await kapsam.ServiceProvider.GetRequiredService<YerelDbContext>().EntegratorHesaplari.AsNoTracking().SingleAsync(x => x.Firma == "Firma A");
        Assert.DoesNotContain("gizli-sifre", Encoding.UTF8.GetString(kayit.SifreSifreli));
        // The username and the null fourth field come from the second save. The password comes
        // from the first, because the second left it blank. Vkn is the value passed to
        // BaglantiAsync.
        Assert.Equal(new EntegratorBaglantisi("kullanici", "gizli-sifre", null, Vkn, true), await hesaplar.BaglantiAsync("Firma A", EntegratorTuru.Edm, Vkn));
    }

    /// <summary>
    /// Hazirla changes the shared double and returns the registered client for tur. oturum is not
    /// reset, so each client has to log in on its own.
    /// </summary>
    private IEntegratorIstemcisi Hazirla(EntegratorTuru tur, int adet)
    {
        uygulama.Portal.Tur = tur;
        // The ids are zero-padded to eight digits. For example, 1 gives
        // "00000001-aaaa-4bbb-8ccc-000000000000", so ids sort and stay unique up to 99,999,999.
        uygulama.Portal.Ettnler = [.. Enumerable.Range(1, adet).Select(i => $"{i:D8}-aaaa-4bbb-8ccc-000000000000")];
        return uygulama.Services.GetServices<IEntegratorIstemcisi>().Single(i => i.Tur == tur);
    }

    /// <summary>
    /// This is the connection every client test sends. The stored-account test expects null in the
    /// slot that holds the mail address here.
    /// </summary>
    private static EntegratorBaglantisi Baglanti(string sifre) => new(Kullanici, sifre, "urn:mail:defaultpk@firma.com", Vkn, false);

    /// <summary>
    /// The invoice text is keyed by its ETTN, so every download can be compared with the exact text
    /// the double encoded.
    /// </summary>
    private static string Fatura(string ettn) => $"<Invoice xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:Invoice-2\"><UUID>{ettn}</UUID></Invoice>";

    private static string B64(string xml) => Convert.ToBase64String(Encoding.UTF8.GetBytes(xml));

    /// <summary>
    /// This returns a base64 ZIP holding one entry with the XML. StreamWriter's default UTF-8
    /// writes no byte-order mark, so the unzipped text equals the input.
    /// </summary>
    private static string Zip(string xml)
    {
        using var akis = new MemoryStream();
        // leaveOpen is true, so akis is still readable after the archive is disposed. Disposing
        // the writer and then the archive writes the entry and the central directory. Reading akis
        // earlier would give an incomplete ZIP.
        using (var arsiv = new ZipArchive(akis, ZipArchiveMode.Create, true))
        using (var yazici = new StreamWriter(arsiv.CreateEntry("fatura.xml").Open()))
            yazici.Write(xml);
        return Convert.ToBase64String(akis.ToArray());
    }

    /// <summary>
    /// One double for the seven portals: Tur picks the portal, Ettnler are the invoices it holds.
    /// A request the portal would not accept gets a fault, so the client's call fails.
    /// </summary>
    public sealed class Portal : HttpMessageHandler
    {
        /// <summary>
        /// These are the namespaces the branches require on incoming operation elements and use
        /// when writing responses.
        /// </summary>
        private static readonly XNamespace S = "http://schemas.xmlsoap.org/soap/envelope/", T = "http://tempuri.org/",
            Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd",
            ZirveNs = "http://queryinvoiceservice.entegrator.com/", SovosNs = "http:/fitcons.com/eInvoice/",
            QnbNs = "http://service.connector.uut.cs.com.tr/", I2i = "http://schemas.i2i.com/ei/wsdl";

        /// <summary>
        /// Hazirla sets Tur and Ettnler before a client runs.
        /// </summary>
        public EntegratorTuru Tur;
        public string[] Ettnler = [];
        /// <summary>
        /// oturum is the current session id, or null when there is none or a listing has dropped
        /// it.
        /// </summary>
        private string? oturum;
        /// <summary>
        /// girisler counts logins. Each login therefore gets a new id, and an id saved before a
        /// listing no longer matches.
        /// </summary>
        private int girisler;

        /// <summary>
        /// The body is parsed and the SOAPAction header is read. Single throws if it appears more
        /// than once. The branch is chosen by Tur, and the reply is wrapped in an envelope.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage istek, CancellationToken ct)
        {
            var zarf = XElement.Parse(await istek.Content!.ReadAsStringAsync(ct));
            var body = zarf.Element(S + "Body")!;
            var eylem = istek.Headers.TryGetValues("SOAPAction", out var d) ? d.Single() : null;
            string yanit;
            // Concurrent client requests could race on oturum and girisler, so the dispatch runs
            // under a lock.
            lock (this)
                yanit = Tur switch
                {
                    EntegratorTuru.ZirveDonusum => Zirve(istek, body.Elements().Single(), eylem),
                    EntegratorTuru.Sovos => Sovos(istek, body.Elements().Single(), eylem),
                    EntegratorTuru.Mikrogrup => Mikrogrup(body, eylem),
                    EntegratorTuru.Edm => I2iPortal(body.Elements().Single(), T, eylem == body.Elements().Single().Name.LocalName, null, "Kullanıcı Bulunamadı!"),
                    EntegratorTuru.Uyumsoft => Uyumsoft(zarf, body.Elements().Single(), eylem),
                    EntegratorTuru.Qnb => Qnb(zarf, body.Elements().Single(), eylem),
                    _ => I2iPortal(body.Elements().Single(), I2i, eylem == "\"\"",
                        istek.RequestUri!.AbsolutePath.EndsWith("/AuthenticationWS", StringComparison.Ordinal), "Kullanıcı adı veya şifre hatalı"),
                };
            // Faults also come back with status 200, so only the envelope's content shows a
            // failure.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Zarf(yanit), Encoding.UTF8, "text/xml") };
        }

        // The factory's handler pool must not dispose the shared double.
        protected override void Dispose(bool disposing) { }

        /// <summary>
        /// This wraps a body fragment in a SOAP 1.1 envelope using the prefix "s".
        /// </summary>
        private static string Zarf(string icerik) => $"<s:Envelope xmlns:s=\"{S}\"><s:Body>{icerik}</s:Body></s:Envelope>";

        /// <summary>
        /// This builds a SOAP 1.1 fault. Branches pass their own fault code where the default
        /// "s:Client" is not wanted.
        /// </summary>
        private static string Hata(string mesaj, string kod = "s:Client") => $"<s:Fault xmlns:s=\"{S}\"><faultcode>{kod}</faultcode><faultstring>{mesaj}</faultstring></s:Fault>";

        /// <summary>
        /// The document number is built from the id's first eight characters. For example,
        /// "00000001-…" gives "ABC2026" + "00000001" + "0" = "ABC2026000000010".
        /// </summary>
        private static string No(string ettn) => "ABC2026" + ettn[..8] + "0";

        /// <summary>All but the last invoice on the first page or day, the last on the second.</summary>
        private string[] Sayfa(int sayfa) => sayfa switch { 0 => Ettnler[..^1], 1 => Ettnler[^1..], _ => [] };

        /// <summary>
        /// This returns "username:password" from the WS-Security UsernameToken. If the header or
        /// token is missing, the null parts join as empty strings, giving ":". That never matches,
        /// so such a request gets the credential fault.
        /// </summary>
        private static string WsseKullanicisi(XElement zarf)
        {
            var jeton = zarf.Element(S + "Header")?.Element(Wsse + "Security")?.Element(Wsse + "UsernameToken");
            return jeton?.Element(Wsse + "Username")?.Value + ":" + jeton?.Element(Wsse + "Password")?.Value;
        }

        // Zirve Dönüşüm, QueryDocumentWS: credentials in Username/Password headers, paging by record id.
        private string Zirve(HttpRequestMessage istek, XElement islem, string? eylem)
        {
            // GetValues throws when a header is absent. A request missing either header therefore
            // makes SendAsync throw instead of returning a fault.
            if (istek.Headers.GetValues("Username").Single() + ":" + istek.Headers.GetValues("Password").Single() != Kullanici + ":" + Sifre)
                return Hata("Kullanıcı adı veya şifre hatalı");
            // The listing is answered only when startDate, formatted yyyy-MM-dd, is Gun1.
            if (islem.Name == ZirveNs + "QueryInboxDocumentsWithDocumentDate" && islem.Element("startDate")?.Value == Gun1.ToString("yyyy-MM-dd"))
            {
                var min = int.Parse(islem.Element("minRecordId")!.Value);
                // minRecordId 0 maps to page 0 and 100 to page 1. Any other value maps to page 2,
                // which Sayfa returns empty.
                var sayfa = min == 0 ? 0 : min == 100 ? 1 : 2;
                // Only page 0 entries carry document_content. The invoice on page 1 has to be
                // fetched with QueryInboxDocument.
                var belgeler = string.Concat(Sayfa(sayfa).Select(e => $"<documents><document_uuid>{e}</document_uuid><document_id>{No(e)}</document_id>"
                    + (sayfa == 0 ? $"<document_content>{B64(Fatura(e))}</document_content>" : "") + "</documents>"));
                // maxRecordIdinList is (sayfa + 1) * 100 % 300: page 0 gives 100, page 1 gives
                // 200, page 2 gives 0. A client sending back the maximum as the next minRecordId
                // therefore asks for 0, 100, 200 and then receives an empty page.
                return $"<ns2:QueryInboxDocumentsWithDocumentDateResponse xmlns:ns2=\"{ZirveNs}\"><return><queryState>0</queryState>"
                    + $"<maxRecordIdinList>{(sayfa + 1) * 100 % 300}</maxRecordIdinList>{belgeler}</return></ns2:QueryInboxDocumentsWithDocumentDateResponse>";
            }
            // Download by UUID returns the invoice as a base64 ZIP.
            if (islem.Name == ZirveNs + "QueryInboxDocument" && islem.Element("paramType")?.Value == "UUID")
                return $"<ns2:QueryInboxDocumentResponse xmlns:ns2=\"{ZirveNs}\"><return><queryState>0</queryState><documents>"
                    + $"<document_content>{Zip(Fatura(islem.Element("parameter")!.Value))}</document_content></documents></return></ns2:QueryInboxDocumentResponse>";
            return Hata("Geçersiz istek: " + eylem);
        }

        // Sovos: HTTP Basic, qualified children (elementFormDefault="qualified"), one day per getUBLList.
        private string Sovos(HttpRequestMessage istek, XElement islem, string? eylem)
        {
            // The Basic credentials must be base64 of "kullanici:sifre" exactly.
            if (istek.Headers.Authorization?.Parameter != B64(Kullanici + ":" + Sifre))
                return Hata("Unauthorized", "s:5000");
            // Only children in the portal namespace are found. An unqualified child reads as null,
            // so the request fails the checks below.
            string? Alan(string ad) => islem.Element(SovosNs + ad)?.Value;
            // The listing needs the unquoted SOAPAction "getUBLList", inbound type and an
            // Identifier.
            if (eylem == "getUBLList" && islem.Name == SovosNs + "getUBLListRequest" && Alan("Type") == "INBOUND" && Alan("Identifier") is not null)
            {
                // The date parts of FromDate and ToDate, their first ten characters, must match. A
                // two-day range therefore has to be sent as two one-day calls.
                if (Alan("FromDate")?[..10] != Alan("ToDate")?[..10])
                    return Hata("Tarih aralığı en fazla bir gün olabilir.", "s:2005");
                // The page is the day offset from Gun1. Gun1 gives 0, the next day gives 1. Days
                // before Gun1 give a negative number and later days give more than 1; Sayfa
                // returns those empty.
                var sayfa = DateOnly.Parse(Alan("FromDate")![..10]).DayNumber - Gun1.DayNumber;
                return $"<getUBLListResponse xmlns=\"{SovosNs}\">" + string.Concat(Sayfa(sayfa).Select(e =>
                    $"<UBLList><UUID>{e}</UUID><Identifier>x</Identifier><VKN_TCKN>{Vkn}</VKN_TCKN><ID>{No(e)}</ID><InsertDateTime>2026-01-05T10:00:00</InsertDateTime></UBLList>")) + "</getUBLListResponse>";
            }
            // The first invoice comes as a base64 ZIP and the others as base64 XML, so one listing
            // tests both decodings.
            if (eylem == "getUBL" && islem.Name == SovosNs + "getUBLRequest" && Alan("Type") == "INBOUND" && Alan("UUID") is { } ettn)
                return $"<getUBLResponse xmlns=\"{SovosNs}\"><DocData>{(ettn == Ettnler[0] ? Zip(Fatura(ettn)) : B64(Fatura(ettn)))}</DocData></getUBLResponse>";
            return Hata("Geçersiz istek: " + eylem);
        }

        // Mikrogrup Firmbox.asmx: bare parameters, SOAPAction "<operation>", login session; the
        // portal drops the session after a listing.
        private string Mikrogrup(XElement body, string? eylem)
        {
            // Parameters are read as bare children of Body in the T namespace, with no wrapper
            // element.
            string? Alan(string ad) => body.Element(T + ad)?.Value;
            // The SOAPAction comparisons in this branch include the quotes.
            if (eylem == "\"login\"")
            {
                if (Alan("userName") != Kullanici || Alan("password") != Sifre) return Hata("Kullanıcı bulunamadı");
                // Logins produce "mikro1", "mikro2" and so on, so an earlier session id stops
                // matching.
                oturum = "mikro" + ++girisler;
                return $"<loginResponse xmlns=\"{T}\"><loginResult>{oturum}</loginResult></loginResponse>";
            }
            // Every operation except login needs the current session id.
            if (oturum is null || Alan("sessionId") != oturum) return Hata("GetServerExceptionFault:Session does not exist");
            if (eylem == "\"getInvoiceFromDate\"" && Alan("itemPosition") == "Incoming")
            {
                // Listing ends the session, so downloads after a listing only succeed after a new
                // login.
                oturum = null;
                // All invoices come in one response, with GIBSerialId numbered from 1.
                return $"<getInvoiceFromDateResponse xmlns=\"{T}\"><getInvoiceFromDateResult>" + string.Concat(Ettnler.Select((e, i) =>
                    $"<InvoiceDataInfo><Id>{e}</Id><GIBSerial>ABC</GIBSerial><GIBSerialId>{i + 1}</GIBSerialId><DocumentHeader><DocumentDate>2026-01-05T00:00:00</DocumentDate></DocumentHeader></InvoiceDataInfo>"))
                    + "</getInvoiceFromDateResult></getInvoiceFromDateResponse>";
            }
            // The download is found by dwDataInfo/Id and returns the XML as base64.
            if (eylem == "\"downloadUBLTR\"" && body.Element(T + "dwDataInfo")?.Element(T + "Id")?.Value is { } id)
                return $"<downloadUBLTRResponse xmlns=\"{T}\"><downloadUBLTRResult><binaryData>{B64(Fatura(id))}</binaryData></downloadUBLTRResult></downloadUBLTRResponse>";
            return Hata("Geçersiz istek: " + eylem);
        }

        // EDM (EFaturaEDM) and Bilgi (i2i EFaturaOIB): Login gives a session carried in
        // REQUEST_HEADER, GetInvoice lists headers or gives one invoice's CONTENT; the portal
        // drops the session after a listing.
        private string I2iPortal(XElement islem, XNamespace ns, bool eylemDogru, bool? girisAdresi, string ret)
        {
            // eylemDogru is worked out by the caller's SOAPAction rule. The operation element must
            // also be in ns: T for one caller, I2i for the other.
            if (!eylemDogru || islem.Name.Namespace != ns) return Hata("ActionNotSupported");
            // Login is accepted when girisAdresi is null, meaning a shared address, or true,
            // meaning the login address.
            if (islem.Name.LocalName == "LoginRequest" && girisAdresi != false)
            {
                // USER_NAME and PASSWORD are unqualified children.
                if (islem.Element("USER_NAME")?.Value != Kullanici || islem.Element("PASSWORD")?.Value != Sifre) return Hata(ret);
                oturum = "oturum" + ++girisler;
                return $"<LoginResponse xmlns=\"{ns}\"><SESSION_ID xmlns=\"\">{oturum}</SESSION_ID></LoginResponse>";
            }
            // Any operation other than GetInvoice, or GetInvoice sent to the login address, is
            // refused.
            if (islem.Name.LocalName != "GetInvoiceRequest" || girisAdresi == true) return Hata("ActionNotSupported");
            // The id must sit in REQUEST_HEADER/SESSION_ID and equal the live session.
            if (oturum is null || islem.Element("REQUEST_HEADER")?.Element("SESSION_ID")?.Value != oturum) return Hata("Oturum bulunamadı.");
            var anahtar = islem.Element("INVOICE_SEARCH_KEY")!;
            if (anahtar.Element("DIRECTION")?.Value != "IN") return Hata("Geçersiz yön");
            // A UUID with HEADER_ONLY "N" returns one invoice. Under T it is a base64 ZIP,
            // otherwise base64 XML.
            if (anahtar.Element("UUID")?.Value is { } ettn && islem.Element("HEADER_ONLY")?.Value == "N")
                return $"<GetInvoiceResponse xmlns=\"{ns}\"><INVOICE xmlns=\"\" UUID=\"{ettn}\" ID=\"{No(ettn)}\"><HEADER/>"
                    + $"<CONTENT>{(ns == T ? Zip(Fatura(ettn)) : B64(Fatura(ettn)))}</CONTENT></INVOICE></GetInvoiceResponse>";
            // Otherwise it must be a header listing, HEADER_ONLY "Y", starting on Gun1.
            if (islem.Element("HEADER_ONLY")?.Value != "Y" || anahtar.Element("START_DATE")?.Value != Gun1.ToString("yyyy-MM-dd")) return Hata("Geçersiz sorgu");
            // After a listing the session is dropped, so content requests need a new login.
            oturum = null;
            // All invoices come back in one response, without paging.
            return $"<GetInvoiceResponse xmlns=\"{ns}\">" + string.Concat(Ettnler.Select(e =>
                $"<INVOICE xmlns=\"\" UUID=\"{e}\" ID=\"{No(e)}\"><HEADER><SUPPLIER>Satıcı</SUPPLIER><ISSUE_DATE>2026-01-05</ISSUE_DATE></HEADER></INVOICE>")) + "</GetInvoiceResponse>";
        }

        // Uyumsoft IIntegration: WS-Security, SOAPAction "http://tempuri.org/IIntegration/<op>",
        // qualified children, pages by PageIndex and TotalPages.
        private string Uyumsoft(XElement zarf, XElement islem, string? eylem)
        {
            // The WS-Security credentials are checked before the SOAPAction.
            if (WsseKullanicisi(zarf) != Kullanici + ":" + Sifre) return Hata("Bu işlem için yetkiniz yok.");
            // The SOAPAction must be the quoted T namespace followed by "IIntegration/" and the
            // operation's local name.
            if (eylem != $"\"{T}IIntegration/{islem.Name.LocalName}\"" || islem.Name.Namespace != T) return Hata("ActionNotSupported");
            // PageIndex 0 returns all invoices but the last, 1 returns the last, and higher pages
            // are empty. TotalPages is fixed at 2, whatever the invoice count.
            if (islem.Name.LocalName == "GetInboxInvoiceList" && islem.Element(T + "query") is { } sorgu && sorgu.Element(T + "ExecutionStartDate") is not null)
                return $"<GetInboxInvoiceListResponse xmlns=\"{T}\"><GetInboxInvoiceListResult IsSucceded=\"true\"><Value TotalPages=\"2\">"
                    + string.Concat(Sayfa((int)sorgu.Attribute("PageIndex")!).Select(e =>
                        $"<Items><InvoiceId>{e}</InvoiceId><DocumentId>{No(e)}</DocumentId><ExecutionDate>2026-01-05T10:00:00+03:00</ExecutionDate></Items>"))
                    + "</Value></GetInboxInvoiceListResult></GetInboxInvoiceListResponse>";
            // The invoice is fetched by invoiceId and returned as base64 XML.
            if (islem.Name.LocalName == "GetInboxInvoiceData" && islem.Element(T + "invoiceId")?.Value is { } id)
                return $"<GetInboxInvoiceDataResponse xmlns=\"{T}\"><GetInboxInvoiceDataResult IsSucceded=\"true\"><Value><Data>{B64(Fatura(id))}</Data></Value></GetInboxInvoiceDataResult></GetInboxInvoiceDataResponse>";
            return Hata("Geçersiz istek");
        }

        // QNB eFinans connectorService: WS-Security, empty SOAPAction, unqualified parameters; the
        // listing may carry an invoice's XML, the download is a base64 ZIP.
        private string Qnb(XElement zarf, XElement islem, string? eylem)
        {
            // The credential fault uses the code "S:Server" here.
            if (WsseKullanicisi(zarf) != Kullanici + ":" + Sifre) return Hata("username.pwd.mismatch", "S:Server");
            // The SOAPAction must be a quoted empty string, and the operation must be in the
            // portal namespace. Its parameters are unqualified.
            if (eylem != "\"\"" || islem.Name.Namespace != QnbNs) return Hata("Geçersiz istek");
            // The listing needs the taxpayer number nested in parametreler. Only the first record
            // carries belgeVerisi, holding the XML as escaped text through XText. The rest have to
            // be downloaded.
            if (islem.Name.LocalName == "gelenBelgeleriListeleExt" && islem.Element("parametreler")?.Element("vergiTcKimlikNo")?.Value == Vkn)
                return $"<ns2:gelenBelgeleriListeleExtResponse xmlns:ns2=\"{QnbNs}\">" + string.Concat(Ettnler.Select((e, i) =>
                    $"<return><belgeNo>{No(e)}</belgeNo><belgeTarihi>20260105</belgeTarihi><ettn>{e}</ettn><gonderenIsim>Satıcı</gonderenIsim>"
                    + (i == 0 ? $"<belgeVerisi>{new XText(Fatura(e))}</belgeVerisi>" : "") + "</return>")) + "</ns2:gelenBelgeleriListeleExtResponse>";
            // Download takes ettnler and vergiTcKimlikNo directly under the operation, not nested
            // as in the listing. It returns a base64 ZIP.
            if (islem.Name.LocalName == "gelenBelgeleriIndir" && islem.Element("ettnler")?.Value is { } ettn && islem.Element("vergiTcKimlikNo")?.Value == Vkn)
                return $"<ns2:gelenBelgeleriIndirResponse xmlns:ns2=\"{QnbNs}\"><return>{Zip(Fatura(ettn))}</return></ns2:gelenBelgeleriIndirResponse>";
            return Hata("Geçersiz istek");
        }
    }
}
