/*
 * Keeps one credential row per firm and provider type. The type is stored as its enum name, and
 * the password only in the form SifreKasasi.Sifrele returns. KaydetAsync creates or updates that
 * row, and ListeAsync lists summaries that report only whether a password exists. BaglantiAsync
 * decrypts the password into an EntegratorBaglantisi for sending. Validation problems come back as
 * message strings, while a missing account or an undecryptable password throws EntegratorHatasi.
 */
using Microsoft.EntityFrameworkCore;
using XmlAktar.Yerel.Guvenlik;
using XmlAktar.Yerel.Veri;

namespace XmlAktar.Yerel.Entegrator;

/// <summary>Bir entegratör hesabının özeti (Id, Firma, Tur, KullaniciAdi, SifreVar, PostaKutusu, TestOrtami, Guncelleme).</summary>
public sealed record EntegratorHesapOzeti(int Id, string Firma, EntegratorTuru Tur, string KullaniciAdi, bool SifreVar, string? PostaKutusu, bool TestOrtami, DateTimeOffset Guncelleme);

/// <summary>Entegratör hesapları (şifre kasada şifrelenerek saklanır).</summary>
public sealed class EntegratorHesaplari
{
    /// <summary>
    /// Database context supplied by the constructor; every query and save goes through it.
    /// </summary>
    private YerelDbContext _db;

    /// <summary>
    /// Vault that encrypts on save and decrypts in BaglantiAsync.
    /// </summary>
    private SifreKasasi _kasa;

    public const string KullaniciGerekli = "Kullanıcı adı girilmelidir.";
    public const string SifreGerekli = "Şifre girilmelidir.";
    /// <summary>
    /// {0} is filled in BaglantiAsync with the display name from EntegratorAdlari.Ad.
    /// </summary>
    public const string HesapYok = "Bu firma için {0} hesabı tanımlı değil. Yöneticiniz Sistem > Entegratör Hesapları ekranından tanımlayabilir.";
    public const string SifreCozulemedi = "{0} hesabının şifresi çözülemedi. Hesap bilgilerini yeniden kaydedin.";

    public EntegratorHesaplari(YerelDbContext db, SifreKasasi kasa)
    { _db = db; _kasa = kasa; }

    /// <summary>Firma ve entegratör adına göre sıralı liste; tanınmayan türler atlanır.</summary>
    public async Task<IReadOnlyList<EntegratorHesapOzeti>> ListeAsync() =>
        (await _db.EntegratorHesaplari.AsNoTracking().OrderBy(x => x.Firma).ThenBy(x => x.Tur).ToListAsync())
        .Where(x => EntegratorAdlari.Oku(x.Tur, out _))
        .Select(x => new EntegratorHesapOzeti(x.Id, x.Firma, Enum.Parse<EntegratorTuru>(x.Tur), x.KullaniciAdi, x.SifreSifreli.Length > 0, x.PostaKutusu, x.TestOrtami, x.Guncelleme))
        .ToList();

    /// <summary>Aynı firma ve entegratör için tek kayıt; şifre boşsa mevcut şifre korunur; doğrulama hata metnini döndürür, başarıda null.</summary>
    public async Task<string?> KaydetAsync(string firma, EntegratorTuru tur, string kullaniciAdi, string sifre, string? postaKutusu, bool testOrtami, DateTimeOffset an)
    {
        // The username is checked before the lookup, and a password is required only when no row
        // exists yet. Example: saving an existing Sovos row with sifre "" keeps its stored
        // SifreSifreli and changes only the other fields.
        if (string.IsNullOrWhiteSpace(kullaniciAdi)) return KullaniciGerekli;
        // SingleOrDefaultAsync throws if more than one row matches this firm and type.
        var kayit = await _db.EntegratorHesaplari.SingleOrDefaultAsync(x => x.Firma == firma && x.Tur == tur.ToString());
        if (kayit == null && string.IsNullOrEmpty(sifre)) return SifreGerekli;
        if (kayit == null) { kayit = new EntegratorHesabi { Firma = firma, Tur = tur.ToString() }; _db.EntegratorHesaplari.Add(kayit); }
        // The username and the mailbox are trimmed and a blank mailbox is stored as null, while
        // firma is stored exactly as passed.
        kayit.KullaniciAdi = kullaniciAdi.Trim();
        if (!string.IsNullOrEmpty(sifre)) kayit.SifreSifreli = _kasa.Sifrele(sifre);
        kayit.PostaKutusu = string.IsNullOrWhiteSpace(postaKutusu) ? null : postaKutusu.Trim();
        kayit.TestOrtami = testOrtami;
        kayit.Guncelleme = an;
        // One SaveChanges persists either the new row or the update.
        await _db.SaveChangesAsync();
        return null;
    }

    /// <summary>Id'ye göre kaydı siler; silindiyse doğru.</summary>
    public async Task<bool> SilAsync(int id)
    {
        // Returns false without saving when no row has this id.
        var kayit = await _db.EntegratorHesaplari.FindAsync(id);
        if (kayit == null) return false;
        _db.EntegratorHesaplari.Remove(kayit);
        await _db.SaveChangesAsync();
        return true;
    }

    /// <summary>Hesabın bağlantı bilgisi; hesap yoksa ya da şifre çözülemezse <see cref="EntegratorHatasi"/>.</summary>
    public async Task<EntegratorBaglantisi> BaglantiAsync(string firma, EntegratorTuru tur, string vkn)
    {
        // Read without tracking because nothing is written back; vkn is not stored and is only
        // passed through.
        var kayit = await _db.EntegratorHesaplari.AsNoTracking().SingleOrDefaultAsync(x => x.Firma == firma && x.Tur == tur.ToString())
            ?? throw new EntegratorHatasi(string.Format(HesapYok, EntegratorAdlari.Ad(tur)), null);
        // A null from Coz is reported as a failed decryption that asks the user to save the
        // account again.
        var sifre = _kasa.Coz(kayit.SifreSifreli)
            ?? throw new EntegratorHatasi(string.Format(SifreCozulemedi, EntegratorAdlari.Ad(tur)), null);
        return new EntegratorBaglantisi(kayit.KullaniciAdi, sifre, kayit.PostaKutusu, vkn, kayit.TestOrtami);
    }

    /// <summary>
    /// Checks only that a row exists; it does not check that the stored password can be decrypted.
    /// </summary>
    public Task<bool> VarMiAsync(string firma, EntegratorTuru tur) => _db.EntegratorHesaplari.AnyAsync(x => x.Firma == firma && x.Tur == tur.ToString());
}
