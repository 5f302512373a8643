/*
 * Manages local accounts in YerelDbContext: lookup, sign-in check, creation, password changes,
 * enabling and role changes. Passwords are hashed with ASP.NET Core Identity's PasswordHasher. Two
 * rules guard state changes: the account named admin cannot have its role or active state changed
 * through EtkinlikAsync or RolDegistirAsync, and at least one active Yonetici must always remain.
 * User names are matched case-insensitively after trimming, and every mutating method saves
 * immediately.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using XmlAktar.Yerel.Veri;

namespace XmlAktar.Yerel.Kimlik;

public sealed class KullaniciServisi(YerelDbContext db)
{
    /// <summary>
    /// One static hasher is shared by every instance.
    /// </summary>
    private static readonly PasswordHasher<Kullanici> Hasher = new();

    // Bilinmeyen kullanıcı adıyla denemede de parola doğrulama süresi aynı olsun diye
    // rastgele bir değerden üretilmiş sahte özet.
    private static readonly string SahteHash = Hasher.HashPassword(new Kullanici(), Guid.NewGuid().ToString("N"));

    public const int EnAzParolaUzunlugu = 8;
    public const string SonYoneticiHatasi = "En az bir etkin yönetici kalmalıdır.";

    public const string VarsayilanYoneticiAdi = "admin";
    public const string VarsayilanParola = "admin";
    public const string VarsayilanYoneticiKilitliHatasi = "admin kullanıcısının rolü ve durumu değiştirilemez.";

    public static void ParolaDogrula(string parola)
    {
        // A null password or one shorter than 8 UTF-16 characters throws ArgumentException.
        if (parola == null || parola.Length < EnAzParolaUzunlugu)
            throw new ArgumentException($"Parola en az {EnAzParolaUzunlugu} karakter olmalıdır.");
    }

    private static void RolDogrula(string rol)
    {
        // Only the two roles in YerelRoller are accepted.
        if (rol != YerelRoller.Yonetici && rol != YerelRoller.Kullanici)
            throw new ArgumentException("Geçersiz rol.");
    }

    private async Task<Kullanici?> AdlaBulAsync(string ad)
    {
        // The whole table is loaded and compared in memory with OrdinalIgnoreCase, so "Admin"
        // matches "admin" whatever the database collation is. When several names differ only by
        // case, the first one is returned.
        var liste = await db.Kullanicilar.ToListAsync();
        return liste.FirstOrDefault(k => string.Equals(k.KullaniciAdi, ad, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<Kullanici?> EtkinYoneticiBulAsync(string ad)
    {
        var kullanici = await AdlaBulAsync(ad?.Trim() ?? "");
        return kullanici is not null && kullanici.Etkin && kullanici.Rol == YerelRoller.Yonetici ? kullanici : null;
    }

    public async Task<Kullanici?> DogrulaAsync(string ad, string parola)
    {
        var kullanici = await AdlaBulAsync(ad?.Trim() ?? "");
        // The hash check runs even when no user is found, using SahteHash, so both paths take
        // similar time. Only Failed is rejected, so SuccessRehashNeeded counts as a success;
        // disabled users are refused after verification.
        var sonuc = Hasher.VerifyHashedPassword(kullanici ?? new Kullanici(), kullanici?.ParolaHash ?? SahteHash, parola ?? "");
        return kullanici is not null && kullanici.Etkin && sonuc != PasswordVerificationResult.Failed ? kullanici : null;
    }

    public async Task<Kullanici> EkleAsync(string ad, string parola, string rol)
    {
        ad = ad?.Trim() ?? "";
        if (ad.Length == 0) throw new ArgumentException("Kullanıcı adı boş olamaz.");
        ParolaDogrula(parola);
        RolDogrula(rol);
        // The duplicate check uses the trimmed name and ignores case, so "Ali " and "ali" clash.
        if (await AdlaBulAsync(ad) is not null) throw new InvalidOperationException("Bu kullanıcı adı zaten var.");

        var kullanici = new Kullanici { KullaniciAdi = ad, Rol = rol, Etkin = true };
        // The hash is computed after the object exists because the hasher takes the user instance.
        kullanici.ParolaHash = Hasher.HashPassword(kullanici, parola);
        db.Kullanicilar.Add(kullanici);
        await db.SaveChangesAsync();
        return kullanici;
    }

    public async Task ParolaDegistirAsync(int id, string yeni)
    {
        ParolaDogrula(yeni);
        var kullanici = await BulAsync(id);
        kullanici.ParolaHash = Hasher.HashPassword(kullanici, yeni);
        // Clearing the flag ends the forced password change.
        kullanici.ParolaDegismeli = false;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Kullanıcı tablosu boşsa varsayılan yöneticiyi varsayılan parolayla oluşturur;
    /// ilk girişte parolanın değiştirilmesi istenir. Tabloda kayıt varsa bir şey yapmaz.
    /// </summary>
    public async Task VarsayilanYoneticiyiOlusturAsync()
    {
        // Any row, even a disabled one, skips the seeding.
        if (await db.Kullanicilar.AnyAsync())
            return;

        var yonetici = new Kullanici
        {
            KullaniciAdi = VarsayilanYoneticiAdi,
            Rol = YerelRoller.Yonetici,
            Etkin = true,
            ParolaDegismeli = true
        };
        yonetici.ParolaHash = Hasher.HashPassword(yonetici, VarsayilanParola);
        db.Kullanicilar.Add(yonetici);
        await db.SaveChangesAsync();
    }

    public async Task KendiParolasiniDegistirAsync(int id, string mevcut, string yeni, string tekrar)
    {
        var kullanici = await BulAsync(id);
        // Checks run in order: current password, match with its repetition, minimum length,
        // differs from the old one, not the default. ParolaDegistirAsync then loads the user again
        // and checks the length once more.
        if (Hasher.VerifyHashedPassword(kullanici, kullanici.ParolaHash, mevcut ?? "") == PasswordVerificationResult.Failed)
            throw new ArgumentException("Mevcut parola hatalı.");
        if (yeni != tekrar) throw new ArgumentException("Yeni parola ile tekrarı aynı değil.");
        ParolaDogrula(yeni);
        if (yeni == mevcut) throw new ArgumentException("Yeni parola eskisiyle aynı olamaz.");
        // Case-insensitive, so "ADMIN" is refused as well.
        if (string.Equals(yeni, VarsayilanParola, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Varsayılan parola kullanılamaz.");
        await ParolaDegistirAsync(id, yeni);
    }

    /// <summary>
    /// Varsayılan yöneticinin parolasını verilen değere ayarlar; hesabı etkinleştirir
    /// ve rolünü Yönetici yapar. Hesap yoksa null döner.
    /// </summary>
    public async Task<Kullanici?> VarsayilanYoneticiParolasiniSifirlaAsync(string yeni)
    {
        // The password is validated before the lookup, so a short one throws even when the account
        // is missing.
        ParolaDogrula(yeni);

        var hedef = await AdlaBulAsync(VarsayilanYoneticiAdi);
        if (hedef is null) return null;

        hedef.ParolaHash = Hasher.HashPassword(hedef, yeni);
        hedef.ParolaDegismeli = false;
        hedef.Etkin = true;
        hedef.Rol = YerelRoller.Yonetici;
        await db.SaveChangesAsync();
        return hedef;
    }

    public async Task EtkinlikAsync(int id, bool etkin)
    {
        var kullanici = await BulAsync(id);
        // The admin account is refused first; the last-administrator check runs only when
        // disabling.
        VarsayilanYoneticiDegilse(kullanici);
        if (!etkin) await SonYoneticiDegilseAsync(kullanici);
        kullanici.Etkin = etkin;
        await db.SaveChangesAsync();
    }

    public async Task RolDegistirAsync(int id, string rol)
    {
        RolDogrula(rol);
        var kullanici = await BulAsync(id);
        VarsayilanYoneticiDegilse(kullanici);
        // The last-administrator check runs only when demoting; assigning Yonetici skips it.
        if (rol != YerelRoller.Yonetici) await SonYoneticiDegilseAsync(kullanici);
        kullanici.Rol = rol;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Case-insensitive, so an account named "ADMIN" is locked too.
    /// </summary>
    public static bool VarsayilanYoneticiMi(Kullanici kullanici) =>
        string.Equals(kullanici.KullaniciAdi, VarsayilanYoneticiAdi, StringComparison.OrdinalIgnoreCase);

    private static void VarsayilanYoneticiDegilse(Kullanici kullanici)
    {
        if (VarsayilanYoneticiMi(kullanici))
            throw new InvalidOperationException(VarsayilanYoneticiKilitliHatasi);
    }

    private async Task<Kullanici> BulAsync(int id) =>
        await db.Kullanicilar.FirstOrDefaultAsync(x => x.Id == id) ?? throw new InvalidOperationException("Kullanıcı bulunamadı.");

    private async Task SonYoneticiDegilseAsync(Kullanici kullanici)
    {
        // Only an active Yonetici is counted. With two active administrators A and B, disabling A
        // passes because B remains; disabling B afterwards throws.
        if (kullanici.Rol != YerelRoller.Yonetici || !kullanici.Etkin) return;
        if (!await db.Kullanicilar.AnyAsync(x => x.Id != kullanici.Id && x.Rol == YerelRoller.Yonetici && x.Etkin))
            throw new InvalidOperationException(SonYoneticiHatasi);
    }
}
