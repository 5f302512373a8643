/*
 * Adds, lists and deletes invoice-operation log rows through the shared YerelDbContext, always
 * filtered by the same three keys: user id, company and year. Each write is saved at once, stamped
 * with the injected clock's UTC time rather than a caller-supplied one. Listing returns untracked
 * rows, and clearing deletes directly in the database, so neither touches the context's change
 * tracker.
 */
using Microsoft.EntityFrameworkCore;
using XmlAktar.Yerel.Veri;

namespace XmlAktar.Yerel.Log;

/// <summary>
/// İşlem günlüğü deposu: günlük satırlarını yazar, listeler ve temizler.
/// Her erişim Kullanıcı + Firma + Yil kapsamında yapılır.
/// </summary>
public class IslemLogcusu
{
    private readonly YerelDbContext _db;
    private readonly TimeProvider _zaman;

    public IslemLogcusu(YerelDbContext db, TimeProvider zaman)
    {
        _db = db;
        _zaman = zaman;
    }

    /// <summary>Yeni bir günlük satırı ekler (Zaman sunucunun saatidir), kaydeder.</summary>
    public virtual async Task YazAsync(
        int kullaniciId,
        string firma,
        int yil,
        string fatura,
        string aciklama,
        string faturaTuru,
        string dosyaAdi)
    {
        // Zaman comes from the TimeProvider, so tests can fix the clock, and callers cannot
        // backdate an entry.
        _db.IslemLoglari.Add(new IslemLogu
        {
            KullaniciId = kullaniciId,
            Firma = firma,
            Yil = yil,
            Zaman = _zaman.GetUtcNow(),
            Fatura = fatura,
            Aciklama = aciklama,
            FaturaTuru = faturaTuru,
            DosyaAdi = dosyaAdi,
        });
        // Each call saves on its own, so every entry is committed as soon as it is written.
        await _db.SaveChangesAsync();
    }

    /// <summary>Kapsam içindeki günlüğü en yeniden eskiye verir.</summary>
    public async Task<IReadOnlyList<IslemLogu>> ListeleAsync(int kullaniciId, string firma, int yil)
    {
        // When two rows share the same Zaman, ordering by Id descending as a tie-break keeps their
        // order stable between calls.
        return await _db.IslemLoglari
            .AsNoTracking()
            .Where(l => l.KullaniciId == kullaniciId && l.Firma == firma && l.Yil == yil)
            .OrderByDescending(l => l.Zaman)
            .ThenByDescending(l => l.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Kapsamdaki tüm günlüğü siler.
    /// </summary>
    public async Task TemizleAsync(int kullaniciId, string firma, int yil)
    {
        // ExecuteDeleteAsync issues one DELETE without loading the rows, so no SaveChangesAsync is
        // needed, and entries already tracked by this context are not updated.
        await _db.IslemLoglari
            .Where(l => l.KullaniciId == kullaniciId && l.Firma == firma && l.Yil == yil)
            .ExecuteDeleteAsync();
    }
}
