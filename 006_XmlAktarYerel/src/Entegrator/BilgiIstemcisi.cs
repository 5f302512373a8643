/*
 * Bilgi E-Dönüşüm client, on the i2i e-invoice platform's published web services: Login on the
 * AuthenticationWS service gives a SESSION_ID (valid for eight hours) that GetInvoice on the
 * EFaturaOIB service carries in REQUEST_HEADER; operation elements are in
 * http://schemas.i2i.com/ei/wsdl with unqualified children and an empty SOAPAction. A call that
 * faults on a kept session logs in once more and is sent again. Listing is one GetInvoice call per
 * direction with HEADER_ONLY=Y (up to 25000 headers a call) over the invoice-date window, asking
 * for one row more than the 5000 cap; the download is a GetInvoice by UUID with HEADER_ONLY=N,
 * whose CONTENT (base64 of the XML, or of a ZIP) goes through Soap.XmlCikar.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace XmlAktar.Yerel.Entegrator;

/// <summary>
/// Bilgi E-Dönüşüm — oturum AuthenticationWS Login ile açılır, faturalar EFaturaOIB GetInvoice ile okunur.
/// </summary>
public sealed class BilgiIstemcisi(IHttpClientFactory istemciler, TimeProvider zaman) : IEntegratorIstemcisi
{
    public EntegratorTuru Tur => EntegratorTuru.Bilgi;

    // The host is the portal's; the paths are the platform's published service names.
    public const string GirisAdresi = "https://efatura.bilgiedonusum.com.tr/AuthenticationWS";

    public const string Adres = "https://efatura.bilgiedonusum.com.tr/EFaturaOIB";

    private const string Ad = "Bilgi E-Dönüşüm";

    internal const string Uygulama = "XmlAktar";

    private static readonly XNamespace Ns = "http://schemas.i2i.com/ei/wsdl";

    private static readonly TimeSpan OturumSuresi = TimeSpan.FromHours(8);

    private readonly ConcurrentDictionary<string, (string Oturum, DateTimeOffset Gecerli)> oturumlar = new();

    public async Task<IReadOnlyList<EntegratorBelgesi>> ListeleAsync(
        EntegratorBaglantisi b, DateOnly baslangic, DateOnly bitis, BelgeYonu yon,
        CancellationToken ct)
    {
        // Without READ_INCLUDED=true the service returns only invoices not read before.
        var yanit = await OturumluGonderAsync(b, oturum => new XElement(Ns + "GetInvoiceRequest",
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
        foreach (var satir in yanit.Descendants().Where(e => e.Name.LocalName == "INVOICE"))
        {
            var id = (string?)satir.Attribute("UUID");
            if (string.IsNullOrWhiteSpace(id) || !gorulen.Add(id)) continue;

            var baslik = satir.Elements().FirstOrDefault(e => e.Name.LocalName == "HEADER");
            var tarih = baslik is null ? null : Soap.Alan(baslik, "ISSUE_DATE");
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
        var yanit = await OturumluGonderAsync(b, oturum => new XElement(Ns + "GetInvoiceRequest",
            Baslik(oturum),
            new XElement("INVOICE_SEARCH_KEY",
                new XElement("UUID", belge.Ettn),
                new XElement("READ_INCLUDED", "true"),
                new XElement("DIRECTION", Yon(yon))),
            new XElement("HEADER_ONLY", "N")), ct).ConfigureAwait(false);

        var icerik = yanit.Descendants().FirstOrDefault(e => e.Name.LocalName == "CONTENT")?.Value;
        if (string.IsNullOrWhiteSpace(icerik))
            throw new EntegratorHatasi(Ad + ": " + (belge.FaturaNo ?? belge.Ettn) + " faturasının XML'i alınamadı.");

        return Soap.XmlCikar(Convert.FromBase64String(icerik.Trim()), Ad);
    }

    private static string Yon(BelgeYonu yon) => yon == BelgeYonu.Gelen ? "IN" : "OUT";

    /// <summary>
    /// REQUEST_HEADER with the session; without COMPRESSED=N the content comes zipped.
    /// </summary>
    private static XElement Baslik(string oturum) => new("REQUEST_HEADER",
        new XElement("SESSION_ID", oturum),
        new XElement("APPLICATION_NAME", Uygulama),
        new XElement("COMPRESSED", "N"));

    private async Task<XElement> OturumluGonderAsync(
        EntegratorBaglantisi b, Func<string, XElement> istek, CancellationToken ct)
    {
        var anahtar = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(b.KullaniciAdi + "\n" + b.Sifre)));
        for (var deneme = 0; ; deneme++)
        {
            var (oturum, yeni) = await OturumAsync(b, anahtar, ct).ConfigureAwait(false);
            var yanit = await GonderAsync(Adres, istek(oturum), ct).ConfigureAwait(false);
            if (Soap.Hata(yanit) is not { } hata) return yanit;

            // A kept session that has run out is replaced once by a fresh login.
            if (deneme == 0 && !yeni)
            {
                oturumlar.TryRemove(anahtar, out _);
                continue;
            }

            throw new EntegratorHatasi(Ad + ": " + hata.Mesaj);
        }
    }

    private async Task<(string Oturum, bool Yeni)> OturumAsync(
        EntegratorBaglantisi b, string anahtar, CancellationToken ct)
    {
        var simdi = zaman.GetUtcNow();
        if (oturumlar.TryGetValue(anahtar, out var mevcut) && mevcut.Gecerli > simdi)
            return (mevcut.Oturum, false);

        // The login header carries SESSION_ID -1.
        var yanit = await GonderAsync(GirisAdresi, new XElement(Ns + "LoginRequest",
            Baslik("-1"),
            new XElement("USER_NAME", b.KullaniciAdi),
            new XElement("PASSWORD", b.Sifre)), ct).ConfigureAwait(false);

        if (Soap.Hata(yanit) is { } hata)
            throw new EntegratorHatasi(Ad + ": " + hata.Mesaj);

        var oturum = yanit.Descendants().FirstOrDefault(e => e.Name.LocalName == "SESSION_ID")?.Value;
        if (string.IsNullOrWhiteSpace(oturum))
            throw new EntegratorHatasi(Ad + ": giriş yapılamadı.");

        oturumlar[anahtar] = (oturum, simdi + OturumSuresi);
        return (oturum, true);
    }

    private async Task<XElement> GonderAsync(string adres, XElement istek, CancellationToken ct)
    {
        var (yanit, _) = await Soap.GonderAsync(
            istemciler.CreateClient(Soap.IstemciAdi),
            adres,
            "\"\"",
            Soap.Govde(istek),
            _ => { },
            Ad,
            ct).ConfigureAwait(false);
        return yanit!;
    }
}
