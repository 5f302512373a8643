/*
 * The local SQLite database: users, the single office-settings row (Id 1), per-user display
 * settings, the update status row, the operation log and the integrator accounts. Every
 * DateTimeOffset is stored as a sortable 64-bit number, because SQLite cannot order or compare
 * DateTimeOffset text.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace XmlAktar.Yerel.Veri;

public sealed class YerelDbContext(DbContextOptions<YerelDbContext> secenekler) : DbContext(secenekler)
{
    public DbSet<Kullanici> Kullanicilar => Set<Kullanici>();
    public DbSet<BuroAyari> BuroAyarlari => Set<BuroAyari>();
    public DbSet<GorunumAyari> GorunumAyarlari => Set<GorunumAyari>();
    public DbSet<GuncellemeDurumu> GuncellemeDurumlari => Set<GuncellemeDurumu>();
    public DbSet<IslemLogu> IslemLoglari => Set<IslemLogu>();
    public DbSet<EntegratorHesabi> EntegratorHesaplari => Set<EntegratorHesabi>();

    protected override void ConfigureConventions(ModelConfigurationBuilder yapici)
    {
        yapici.Properties<DateTimeOffset>().HaveConversion<DateTimeOffsetToBinaryConverter>();
    }

    protected override void OnModelCreating(ModelBuilder m)
    {
        m.Entity<Kullanici>().ToTable("kullanici");
        m.Entity<BuroAyari>().ToTable("buro_ayari").Property(x => x.Id).ValueGeneratedNever();
        m.Entity<GorunumAyari>().ToTable("gorunum_ayari").HasKey(x => x.KullaniciId);
        m.Entity<GorunumAyari>().Property(x => x.KullaniciId).ValueGeneratedNever();
        m.Entity<GuncellemeDurumu>().ToTable("guncelleme_durumu");
        m.Entity<IslemLogu>().ToTable("islem_logu").HasIndex(x => new { x.KullaniciId, x.Firma, x.Yil });
        // One account per firm and integrator type.
        m.Entity<EntegratorHesabi>().ToTable("entegrator_hesabi").HasIndex(x => new { x.Firma, x.Tur }).IsUnique();
    }
}
