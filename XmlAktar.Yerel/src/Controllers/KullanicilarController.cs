/*
 * Lets administrators list office users and add them, reset passwords, enable or disable them and
 * change roles. Every POST action runs its KullaniciServisi call through Calistir, which stores
 * the outcome in TempData and redirects to the list, so the message appears on the next GET.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using XmlAktar.Yerel.Kimlik;
using XmlAktar.Yerel.Veri;

namespace XmlAktar.Yerel.Controllers;

/// <summary>Ofis kullanıcı yönetimi — yalnız yönetici. Kullanıcıyı silmek yoktur: etkin/pasif.</summary>
[Authorize(Policy = YerelKimlik.YoneticiPolitikasi)]
[Route("kullanicilar")]
public sealed class KullanicilarController : Controller
{
    private readonly YerelDbContext _db;
    private readonly KullaniciServisi _servis;
    public KullanicilarController(YerelDbContext db, KullaniciServisi servis) { _db = db; _servis = servis; }

    [HttpGet("")]
    public async Task<IActionResult> Index()
        => View(await _db.Kullanicilar.AsNoTracking().OrderBy(k => k.Id).ToListAsync());

    [HttpPost("ekle")]
    public Task<IActionResult> Ekle(string kullaniciAdi, string parola, string rol)
        => Calistir(async () =>
        {
            // Null form values become empty strings, and a missing role defaults to "Kullanici".
            await _servis.EkleAsync(kullaniciAdi ?? "", parola ?? "", rol ?? YerelRoller.Kullanici);
            return "Kullanıcı eklendi.";
        });

    [HttpPost("{id:int}/parola")]
    public Task<IActionResult> Parola(int id, string parola)
        => Calistir(async () => { await _servis.ParolaDegistirAsync(id, parola ?? ""); return "Parola değiştirildi."; });

    [HttpPost("{id:int}/etkin")]
    public Task<IActionResult> Etkin(int id, bool etkin)
        => Calistir(async () => { await _servis.EtkinlikAsync(id, etkin); return etkin ? "Kullanıcı etkinleştirildi." : "Kullanıcı pasifleştirildi."; });

    [HttpPost("{id:int}/rol")]
    public Task<IActionResult> Rol(int id, string rol)
        => Calistir(async () => { await _servis.RolDegistirAsync(id, rol ?? ""); return "Rol değiştirildi."; });

    /// <summary>Servisin doğrulama hataları sayfada mesaj olarak gösterilir.</summary>
    private async Task<IActionResult> Calistir(Func<Task<string>> islem)
    {
        // On success the operation's own text becomes the page message.
        try { TempData["Mesaj"] = await islem(); }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException) { TempData["Hata"] = e.Message; }
        // The redirect follows both success and handled failure.
        return Redirect("/kullanicilar");
    }
}
