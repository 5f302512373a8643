/*
 * The GetInvoice service that EdmIstemcisi and BilgiIstemcisi both reach, since both portals run
 * the i2i e-invoice platform. Login gives a SESSION_ID that every later call carries in
 * REQUEST_HEADER; sessions are kept per user and password for the portal's session time, and a
 * call that faults on a kept session logs in once more and is sent again (a fault on a fresh
 * session is the portal's answer and is shown as it is). Listing is one GetInvoice call per
 * direction with HEADER_ONLY=Y over the invoice-date window, asking for one row more than the 5000
 * cap so that a too-full range is seen instead of being cut silently; READ_INCLUDED=true also
 * returns invoices read before. The download is a GetInvoice by UUID with HEADER_ONLY=N; its
 * CONTENT (base64 of the XML, or of a ZIP) goes through Soap.XmlCikar. What differs between the
 * portals comes in as a Portal.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace XmlAktar.Yerel.Entegrator;

internal sealed class I2iServisi(IHttpClientFactory istemciler, TimeProvider zaman, I2iServisi.Portal portal)
{
    /// <summary>
    /// One portal's side of the service: its name in messages, the operations' namespace, how long
    /// a session is kept, the login header's SESSION_ID, whether the header carries a
    /// CLIENT_TXN_ID, the SOAPAction of a request element, the address of a call (login or not)
    /// for a connection, and the download's INVOICE_CONTENT_TYPE (null for none).
    /// </summary>
    internal sealed record Portal(
        string Ad, XNamespace Ns, TimeSpan OturumSuresi, string GirisOturumu, bool IslemNo,
        Func<XElement, string> Eylem, Func<EntegratorBaglantisi, bool, string> Adres, string? IcerikTuru);

    internal const string Uygulama = "XmlAktar";

    private readonly ConcurrentDictionary<string, (string Oturum, DateTimeOffset Gecerli)> oturumlar = new();

    public async Task<IReadOnlyList<EntegratorBelgesi>> ListeleAsync(
        EntegratorBaglantisi b, DateOnly baslangic, DateOnly bitis, BelgeYonu yon,
        CancellationToken ct)
    {
        var yanit = await OturumluGonderAsync(b, oturum => new XElement(portal.Ns + "GetInvoiceRequest",
            Baslik(oturum),
            new XElement("INVOICE_SEARCH_KEY",
                new XElement("LIMIT", Soap.EnCokBelge + 1),
                new XElement("START_DATE", baslangic.ToString("yyyy-MM-dd")),
                new XElement("END_DATE", bitis.ToString("yyyy-MM-dd")),
                new XElement("READ_INCLUDED", "true"),
                new XElement("DIRECTION", Yon(yon))),
            new XElement("HEADER_ONLY", "Y")), ct).ConfigureAwait(false);

        var sonuc = new List<EntegratorBelgesi>();
        var gorulen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each INVOICE carries its ETTN and number as attributes and a HEADER with the rest.
        foreach (var satir in yanit.Descendants().Where(e => e.Name.LocalName == "INVOICE"))
        {
            var id = (string?)satir.Attribute("UUID");
            if (string.IsNullOrWhiteSpace(id) || !gorulen.Add(id)) continue;

            var baslik = satir.Elements().FirstOrDefault(e => e.Name.LocalName == "HEADER");
            var tarih = baslik is null ? null : Soap.Alan(baslik, "ISSUE_DATE");
            // The counterparty is the supplier for incoming invoices and the customer for
            // outgoing ones.
            sonuc.Add(new EntegratorBelgesi(
                id,
                (string?)satir.Attribute("ID"),
                tarih?.Length > 10 ? tarih[..10] : tarih,
                baslik is null ? null : Soap.Alan(baslik, yon == BelgeYonu.Gelen ? "SUPPLIER" : "CUSTOMER"),
                null));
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
        var yanit = await OturumluGonderAsync(b, oturum => new XElement(portal.Ns + "GetInvoiceRequest",
            Baslik(oturum),
            new XElement("INVOICE_SEARCH_KEY",
                new XElement("UUID", belge.Ettn),
                new XElement("READ_INCLUDED", "true"),
                new XElement("DIRECTION", Yon(yon))),
            new XElement("HEADER_ONLY", "N"),
            portal.IcerikTuru is null ? null : new XElement("INVOICE_CONTENT_TYPE", portal.IcerikTuru)), ct).ConfigureAwait(false);

        var icerik = yanit.Descendants().FirstOrDefault(e => e.Name.LocalName == "CONTENT")?.Value;
        if (string.IsNullOrWhiteSpace(icerik))
            throw new EntegratorHatasi(portal.Ad + ": " + (belge.FaturaNo ?? belge.Ettn) + " faturasının XML'i alınamadı.");

        return Soap.XmlCikar(Convert.FromBase64String(icerik.Trim()), portal.Ad);
    }

    private static string Yon(BelgeYonu yon) => yon == BelgeYonu.Gelen ? "IN" : "OUT";

    /// <summary>
    /// REQUEST_HEADER with the session; COMPRESSED=N asks for the content unzipped.
    /// </summary>
    private XElement Baslik(string oturum) => new("REQUEST_HEADER",
        new XElement("SESSION_ID", oturum),
        portal.IslemNo ? new XElement("CLIENT_TXN_ID", Guid.NewGuid()) : null,
        new XElement("APPLICATION_NAME", Uygulama),
        new XElement("COMPRESSED", "N"));

    private async Task<XElement> OturumluGonderAsync(
        EntegratorBaglantisi b, Func<string, XElement> istek, CancellationToken ct)
    {
        var anahtar = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(b.KullaniciAdi + "\n" + b.Sifre)));
        for (var deneme = 0; ; deneme++)
        {
            var (oturum, yeni) = await OturumAsync(b, anahtar, ct).ConfigureAwait(false);
            var yanit = await GonderAsync(portal.Adres(b, false), istek(oturum), ct).ConfigureAwait(false);
            if (Soap.Hata(yanit) is not { } hata) return yanit;

            // A kept session the portal has dropped is replaced once by a fresh login.
            if (deneme == 0 && !yeni)
            {
                oturumlar.TryRemove(anahtar, out _);
                continue;
            }

            throw new EntegratorHatasi(portal.Ad + ": " + hata.Mesaj);
        }
    }

    private async Task<(string Oturum, bool Yeni)> OturumAsync(
        EntegratorBaglantisi b, string anahtar, CancellationToken ct)
    {
        var simdi = zaman.GetUtcNow();
        if (oturumlar.TryGetValue(anahtar, out var mevcut) && mevcut.Gecerli > simdi)
            return (mevcut.Oturum, false);

        var yanit = await GonderAsync(portal.Adres(b, true), new XElement(portal.Ns + "LoginRequest",
            Baslik(portal.GirisOturumu),
            new XElement("USER_NAME", b.KullaniciAdi),
            new XElement("PASSWORD", b.Sifre)), ct).ConfigureAwait(false);

        // A wrong user or password comes back as a fault.
        if (Soap.Hata(yanit) is { } hata)
            throw new EntegratorHatasi(portal.Ad + ": " + hata.Mesaj);

        var oturum = yanit.Descendants().FirstOrDefault(e => e.Name.LocalName == "SESSION_ID")?.Value;
        if (string.IsNullOrWhiteSpace(oturum))
            throw new EntegratorHatasi(portal.Ad + ": giriş yapılamadı.");

        oturumlar[anahtar] = (oturum, simdi + portal.OturumSuresi);
        return (oturum, true);
    }

    private async Task<XElement> GonderAsync(string adres, XElement istek, CancellationToken ct)
    {
        var (yanit, _) = await Soap.GonderAsync(
            istemciler.CreateClient(Soap.IstemciAdi),
            adres,
            portal.Eylem(istek),
            Soap.Govde(istek),
            _ => { },
            portal.Ad,
            ct).ConfigureAwait(false);
        return yanit!;
    }
}
