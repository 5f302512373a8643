/*
 * The shared shapes of the integrator clients: the portal type (stored by its name, in the order
 * Program.cs registers the clients), the direction of a listing, the account details a call is
 * made with, one listed document, the error whose message is shown to the user as it is, and the
 * interface each portal client implements.
 */
namespace XmlAktar.Yerel.Entegrator;

/// <summary>Desteklenen e-fatura entegratörleri.</summary>
public enum EntegratorTuru
{
    ZirveDonusum,
    Sovos,
    Mikrogrup,
    Edm,
    Uyumsoft,
    Qnb,
    Bilgi,
}

/// <summary>Gelen (alış) ya da giden (satış) belgeler.</summary>
public enum BelgeYonu
{
    Gelen,
    Giden,
}

/// <summary>Entegratöre bağlanırken kullanılan hesap bilgisi; Vkn firmanın vergi numarasıdır, okunamadıysa null.</summary>
public sealed record EntegratorBaglantisi(string KullaniciAdi, string Sifre, string? PostaKutusu, string? Vkn, bool TestOrtami);

/// <summary>Listede dönen bir belge: ETTN, fatura no, tarih (yyyy-MM-dd), karşı taraf ve listede geldiyse XML'i.</summary>
public sealed record EntegratorBelgesi(string Ettn, string? FaturaNo, string? Tarih, string? KarsiTaraf, byte[]? Xml);

/// <summary>Kullanıcıya iletisi olduğu gibi gösterilen entegratör hatası.</summary>
public sealed class EntegratorHatasi(string mesaj, Exception? ic = null) : Exception(mesaj, ic);

/// <summary>Bir entegratörün belge listeleme ve XML indirme servisi.</summary>
public interface IEntegratorIstemcisi
{
    EntegratorTuru Tur { get; }

    Task<IReadOnlyList<EntegratorBelgesi>> ListeleAsync(
        EntegratorBaglantisi b, DateOnly baslangic, DateOnly bitis, BelgeYonu yon, CancellationToken ct);

    Task<byte[]> XmlAlAsync(EntegratorBaglantisi b, EntegratorBelgesi belge, BelgeYonu yon, CancellationToken ct);
}
