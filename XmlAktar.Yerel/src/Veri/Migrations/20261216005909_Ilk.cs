/*
 * Builds the first local SQLite schema: Up creates six independent tables and two indexes, and
 * Down drops those tables again. Program runs Database.Migrate at startup, which applies Up when
 * this migration is not yet recorded, while the password-reset command refuses to work while any
 * migration is still pending. No table declares a foreign key, so rows linked by user id are
 * matched only by value.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace XmlAktar.Yerel.Veri.Migrations
{
    /// <inheritdoc />
    public partial class Ilk : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Holds the office-wide settings. Id has no Autoincrement annotation because the
            // startup code inserts the single row with Id 1 itself. Only the three Cari columns
            // are required; every other column may be null.
            migrationBuilder.CreateTable(
                name: "buro_ayari",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    BuroKodu = table.Column<string>(type: "TEXT", nullable: true),
                    BuroAdi = table.Column<string>(type: "TEXT", nullable: true),
                    CihazAnahtariSifreli = table.Column<byte[]>(type: "BLOB", nullable: true),
                    MerkezAdresi = table.Column<string>(type: "TEXT", nullable: true),
                    ZirveKlasoru = table.Column<string>(type: "TEXT", nullable: true),
                    SqlSifresiSifreli = table.Column<byte[]>(type: "BLOB", nullable: true),
                    YedekKokKlasoru = table.Column<string>(type: "TEXT", nullable: true),
                    CariKoduBicimi = table.Column<string>(type: "TEXT", nullable: false),
                    CariAlisGrup = table.Column<string>(type: "TEXT", nullable: false),
                    CariSatisGrup = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The key is the Id alone, so adding a second row with Id 1 fails; this is why
                    // startup checks for that row before adding it.
                    table.PrimaryKey("PK_buro_ayari", x => x.Id);
                });

            // Integrator login records; the password column is a required byte array, not text.
            migrationBuilder.CreateTable(
                name: "entegrator_hesabi",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Firma = table.Column<string>(type: "TEXT", nullable: false),
                    Tur = table.Column<string>(type: "TEXT", nullable: false),
                    KullaniciAdi = table.Column<string>(type: "TEXT", nullable: false),
                    SifreSifreli = table.Column<byte[]>(type: "BLOB", nullable: false),
                    PostaKutusu = table.Column<string>(type: "TEXT", nullable: true),
                    TestOrtami = table.Column<bool>(type: "INTEGER", nullable: false),
                    Guncelleme = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Autoincrement makes SQLite never reuse the id of a deleted row for a new
                    // one.
                    table.PrimaryKey("PK_entegrator_hesabi", x => x.Id);
                });

            // Keyed by KullaniciId, so each user id has at most one row of display settings.
            migrationBuilder.CreateTable(
                name: "gorunum_ayari",
                columns: table => new
                {
                    KullaniciId = table.Column<int>(type: "INTEGER", nullable: false),
                    Tema = table.Column<string>(type: "TEXT", nullable: false),
                    Yogunluk = table.Column<string>(type: "TEXT", nullable: false),
                    MiktarHane = table.Column<int>(type: "INTEGER", nullable: false),
                    FiyatHane = table.Column<int>(type: "INTEGER", nullable: false),
                    TekGrupAcik = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The user id itself is the primary key, with no separate surrogate id.
                    table.PrimaryKey("PK_gorunum_ayari", x => x.KullaniciId);
                });

            // Every column except Id and Zorunlu may be null. The two time columns are stored as
            // 64-bit integers rather than text.
            migrationBuilder.CreateTable(
                name: "guncelleme_durumu",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    HazirSurum = table.Column<string>(type: "TEXT", nullable: true),
                    Notlar = table.Column<string>(type: "TEXT", nullable: true),
                    Zorunlu = table.Column<bool>(type: "INTEGER", nullable: false),
                    UygulamaSonTarihi = table.Column<long>(type: "INTEGER", nullable: true),
                    PaketYolu = table.Column<string>(type: "TEXT", nullable: true),
                    Sha256 = table.Column<string>(type: "TEXT", nullable: true),
                    OnaylayanKullanici = table.Column<string>(type: "TEXT", nullable: true),
                    OnayZamani = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // Id is autoincremented here, so nothing in this schema limits the table to
                    // one row.
                    table.PrimaryKey("PK_guncelleme_durumu", x => x.Id);
                });

            // The operation log; one row per logged action, with the file type and file name as
            // the only optional fields.
            migrationBuilder.CreateTable(
                name: "islem_logu",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    KullaniciId = table.Column<int>(type: "INTEGER", nullable: false),
                    Firma = table.Column<string>(type: "TEXT", nullable: false),
                    Yil = table.Column<int>(type: "INTEGER", nullable: false),
                    Zaman = table.Column<long>(type: "INTEGER", nullable: false),
                    Fatura = table.Column<string>(type: "TEXT", nullable: false),
                    Aciklama = table.Column<string>(type: "TEXT", nullable: false),
                    FaturaTuru = table.Column<string>(type: "TEXT", nullable: true),
                    DosyaAdi = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Rows are never unique by user, company and year; the composite index below
                    // only speeds lookups.
                    table.PrimaryKey("PK_islem_logu", x => x.Id);
                });

            // Users; EtkinYoneticilerAsync filters this table on Rol and Etkin to list enabled
            // administrators.
            migrationBuilder.CreateTable(
                name: "kullanici",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    KullaniciAdi = table.Column<string>(type: "TEXT", nullable: false),
                    ParolaHash = table.Column<string>(type: "TEXT", nullable: false),
                    Rol = table.Column<string>(type: "TEXT", nullable: false),
                    Etkin = table.Column<bool>(type: "INTEGER", nullable: false),
                    ParolaDegismeli = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Autoincrement keeps the ids of deleted users from being reused, so stale
                    // references in other tables cannot point at a new user.
                    table.PrimaryKey("PK_kullanici", x => x.Id);
                });

            // Unique over the pair, so a company can hold only one account per integrator type;
            // inserting a second row with the same Firma and Tur fails.
            migrationBuilder.CreateIndex(
                name: "IX_entegrator_hesabi_Firma_Tur",
                table: "entegrator_hesabi",
                columns: new[] { "Firma", "Tur" },
                unique: true);

            // KullaniciId comes first, so a query filtering on the user alone, or on user and
            // company, can also use this index.
            migrationBuilder.CreateIndex(
                name: "IX_islem_logu_KullaniciId_Firma_Yil",
                table: "islem_logu",
                columns: new[] { "KullaniciId", "Firma", "Yil" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table in SQLite also removes its indexes, so the two indexes need no
            // separate DropIndex calls.
            migrationBuilder.DropTable(
                name: "buro_ayari");

            // Because no table references another, these drops succeed in any order.
            migrationBuilder.DropTable(
                name: "entegrator_hesabi");

            migrationBuilder.DropTable(
                name: "gorunum_ayari");

            // Dropping these tables deletes all of their rows too; Down keeps no data.
            migrationBuilder.DropTable(
                name: "guncelleme_durumu");

            migrationBuilder.DropTable(
                name: "islem_logu");

            // Once this last drop runs, every table created in Up is gone, leaving only EF's own
            // migration history table.
            migrationBuilder.DropTable(
                name: "kullanici");
        }
    }
}
