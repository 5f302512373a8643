/*
 * Bilgi E-Dönüşüm client, on the i2i e-invoice platform's published web services, which I2iServisi
 * speaks: Login on the AuthenticationWS service (header SESSION_ID -1) gives a SESSION_ID, valid
 * for eight hours, that GetInvoice on the EFaturaOIB service carries in REQUEST_HEADER; operation
 * elements are in http://schemas.i2i.com/ei/wsdl with unqualified children and an empty
 * SOAPAction. GetInvoice gives up to 25000 headers a call.
 */
using System.Net.Http;

namespace XmlAktar.Yerel.Entegrator;

/// <summary>
/// Bilgi E-Dönüşüm — oturum AuthenticationWS Login ile açılır, faturalar EFaturaOIB GetInvoice ile okunur.
/// </summary>
public sealed class BilgiIstemcisi(IHttpClientFactory istemciler, TimeProvider zaman) : IEntegratorIstemcisi
{
    public EntegratorTuru Tur => EntegratorTuru.Bilgi;

    // The paths are the platform's published service names; the portal's own host name was in no
    // published description found and is to be checked with the portal.
    public const string GirisAdresi = "https://efatura.bilgiedonusum.com.tr/AuthenticationWS";

    public const string Adres = "https://efatura.bilgiedonusum.com.tr/EFaturaOIB";

    private readonly I2iServisi servis = new(istemciler, zaman, new(
        "Bilgi E-Dönüşüm", "http://schemas.i2i.com/ei/wsdl", TimeSpan.FromHours(8), "-1", false,
        _ => "\"\"", (_, giris) => giris ? GirisAdresi : Adres, null));

    public Task<IReadOnlyList<EntegratorBelgesi>> ListeleAsync(
        EntegratorBaglantisi b, DateOnly baslangic, DateOnly bitis, BelgeYonu yon, CancellationToken ct)
        => servis.ListeleAsync(b, baslangic, bitis, yon, ct);

    public Task<byte[]> XmlAlAsync(EntegratorBaglantisi b, EntegratorBelgesi belge, BelgeYonu yon, CancellationToken ct)
        => servis.XmlAlAsync(b, belge, yon, ct);
}
