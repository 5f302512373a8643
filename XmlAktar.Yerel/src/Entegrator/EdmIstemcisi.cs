/*
 * EDM's EFaturaEDM SOAP service (WCF; operation elements in http://tempuri.org/, their children
 * unqualified; the SOAPAction is the request element's name), on the i2i platform's GetInvoice
 * service that I2iServisi speaks. One address, test or live, serves login and calls; the login
 * header carries SESSION_ID 0, every header a CLIENT_TXN_ID, and the download asks for XML content.
 * A kept session is reused for ten minutes from its login.
 */
using System.Net.Http;

namespace XmlAktar.Yerel.Entegrator;

/// <summary>
/// EDM Bilişim e-fatura servisi. Test ya da canlı adres bayrakla seçilir; oturum Login ile açılır.
/// </summary>
public sealed class EdmIstemcisi(IHttpClientFactory istemciler, TimeProvider zaman) : IEntegratorIstemcisi
{
    public EntegratorTuru Tur => EntegratorTuru.Edm;

    public const string CanliAdresi = "https://portal2.edmbilisim.com.tr/EFaturaEDM/EFaturaEDM.svc";

    public const string TestAdresi = "https://test.edmbilisim.com.tr/EFaturaEDM21ea/EFaturaEDM.svc";

    private readonly I2iServisi servis = new(istemciler, zaman, new(
        "EDM", "http://tempuri.org/", TimeSpan.FromMinutes(10), "0", true,
        istek => istek.Name.LocalName, (b, _) => b.TestOrtami ? TestAdresi : CanliAdresi, "XML"));

    public Task<IReadOnlyList<EntegratorBelgesi>> ListeleAsync(
        EntegratorBaglantisi b, DateOnly baslangic, DateOnly bitis, BelgeYonu yon, CancellationToken ct)
        => servis.ListeleAsync(b, baslangic, bitis, yon, ct);

    public Task<byte[]> XmlAlAsync(EntegratorBaglantisi b, EntegratorBelgesi belge, BelgeYonu yon, CancellationToken ct)
        => servis.XmlAlAsync(b, belge, yon, ct);
}
