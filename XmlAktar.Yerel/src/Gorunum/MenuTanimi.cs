/*
 * Holds a fixed side menu of groups and routed items and trims it for users who are not admins.
 * Gorunen derives a per-user copy. Bul maps a request path back to its group and item.
 */
namespace XmlAktar.Yerel.Gorunum;

public sealed record MenuOgesi(string Ad, string Yol, bool YalnizYonetici);

public sealed record MenuGrubu(string Ad, string Simge, IReadOnlyList<MenuOgesi> Ogeler);

/// <summary>Yan menü grupları ve öğeleri.</summary>
public static class MenuTanimi
{
    /// <summary>
    /// Declaration order is the display order and also the search order for Bul.
    /// </summary>
    public static IReadOnlyList<MenuGrubu> Gruplar { get; } = new[]
    {
        new MenuGrubu("Aktarım", "import", new[]
        {
            new MenuOgesi("Fatura Aktarım", "/aktarim", false),
            new MenuOgesi("Stok Detay", "/stok", false),
        }),
        new MenuGrubu("Muhasebe", "money", new[]
        {
            new MenuOgesi("Fiş Listesi", "/fisler", false),
            new MenuOgesi("Hesap Planı", "/hesap-plani", false),
            new MenuOgesi("Stok Hesap Eşleştirmeleri", "/stok-eslesmeleri", false),
            new MenuOgesi("Hesap Kodları", "/hesap-kodlari", true),
        }),
        new MenuGrubu("Kayıtlar", "textdocument", new[]
        {
            new MenuOgesi("Log Kayıtları", "/log", false),
            new MenuOgesi("Talep / Öneri", "/talep", false),
        }),
        new MenuGrubu("Sistem", "preferences", new[]
        {
            new MenuOgesi("Kullanıcılar", "/kullanicilar", true),
            new MenuOgesi("Ayarlar", "/ayarlar", true),
            new MenuOgesi("Entegratör Hesapları", "/entegrator-hesaplari", true),
            new MenuOgesi("Yedek Al", "/yedek", true),
            new MenuOgesi("Lisans ve Güncelleme", "/lisans", true),
            new MenuOgesi("Sürüm Güncelleme", "/guncelleme", true),
        }),
    };

    /// <summary>Etkin kullanıcının gördüğü gruplar; yönetici olmayana yalnız yönetici-dışı öğeler.</summary>
    public static IReadOnlyList<MenuGrubu> Gorunen(bool yonetici)
    {
        if (yonetici)
        {
            // Admins get the shared static list itself, not a copy.
            return Gruplar;
        }

        // Non-admins get filtered copies via `with`, and groups left empty are dropped. Sistem,
        // whose items are all admin-only, disappears entirely.
        return Gruplar
            .Select(g => g with { Ogeler = g.Ogeler.Where(o => !o.YalnizYonetici).ToList() })
            .Where(g => g.Ogeler.Count > 0)
            .ToList();
    }

    /// <summary>
    /// Matching ignores case and accepts exact paths or sub-paths. "/fisler/12" finds Fiş Listesi,
    /// but "/fislerx" does not. All items are searched regardless of the admin flag, and the first
    /// match wins.
    /// </summary>
    public static (MenuGrubu Grup, MenuOgesi Oge)? Bul(string yol)
    {
        if (string.IsNullOrEmpty(yol))
        {
            return null;
        }

        foreach (var g in Gruplar)
        {
            foreach (var o in g.Ogeler)
            {
                if (yol.Equals(o.Yol, StringComparison.OrdinalIgnoreCase)
                    || yol.StartsWith(o.Yol + "/", StringComparison.OrdinalIgnoreCase))
                {
                    return (g, o);
                }
            }
        }

        return null;
    }
}
