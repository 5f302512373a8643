/*
 * Serves the chart-of-accounts screen. Index renders the page, Liste returns one level of child
 * rows as JSON for the tree, Ac creates an account, and Popup prefills a new-account form from a
 * listed invoice's counterparty. Liste and Ac open the target through _hedef with the firma and yil
 * values from Alan(), while Popup reads the shared invoice list of the workspace under its lock.
 */
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using XmlAktar.Cekirdek.Hesaplar;
using XmlAktar.Yerel.Calisma;
using XmlAktar.Yerel.Hedef;
using XmlAktar.Yerel.Kimlik;

namespace XmlAktar.Yerel.Controllers;

/// <summary>Yeni hesap açma isteği.</summary>
public sealed record HesapAcIstegi(string? Kod, string? Ad, string? VergiNo);

/// <summary>Hesap planı ekranının ve popup'ının modeli.</summary>
public sealed record HesapPlaniModeli(string Ust, string Kod, string Ad, string VergiNo, bool Popup);

/// <summary>Zirve hesap planı ekranı: ağaç listesi + yeni hesap açma.</summary>
[FirmaGerekli]
public sealed class HesapPlaniController : AlanKontrolcusu
{
    private readonly IHedefOrtami _hedef;
    /// <summary>Popup kaydında aynı anlam tek yerde bulunsun diye sunucu mesajı.</summary>
    public const string CariDolu = "Bu satırın cari kodu dolu.";

    public HesapPlaniController(CalismaAlanlari alanlar, IHedefOrtami hedef) : base(alanlar) => _hedef = hedef;

    /// <summary>Hesap planı; <paramref name="ust"/> dolu gelirse o hesabın altındakiler.</summary>
    [HttpGet("/hesap-plani")]
    public IActionResult Index(string? ust)
        => View(new HesapPlaniModeli(ust?.Trim() ?? "", "", "", "", false));

    /// <summary>Ağacın çocuk listeleri — yalnız görüntüler.</summary>
    [HttpGet("/hesap-plani/liste")]
    public async Task<IActionResult> Liste(string? ust)
    {
        var (_, firma, yil) = Alan();
        // Cancellation is left out of the catch filter and propagates, while any other failure
        // from opening the target or querying it goes to HedefHatasiYaniti.
        try
        {
            // A blank or whitespace-only ust is passed as null; otherwise it is trimmed, so " 120
            // " and "120" give the same query.
            var satirlar = await _hedef.Ac(firma, yil).HesapPlaniAsync(string.IsNullOrWhiteSpace(ust) ? null : ust.Trim());
            // Only these four fields are sent, whatever else the row carries.
            return Json(satirlar.Select(s => new { s.Kod, s.Ad, s.VergiNo, s.Detay }));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return HedefHatasiYaniti(e);
        }
    }

    /// <summary>Yeni hesap açar; oluşan hesap kodu yanıtta döner.</summary>
    [HttpPost("/hesap-plani/ac")]
    public async Task<IActionResult> Ac([FromBody] HesapAcIstegi? istek)
    {
        if (istek is null) return Hata("Hesap bilgileri gönderilmedi.");
        var (_, firma, yil) = Alan();
        try
        {
            // Missing Kod and Ad become empty strings and VergiNo stays nullable; checking the
            // values is left to HesapAcAsync.
            var sonuc = await _hedef.Ac(firma, yil).HesapAcAsync(istek.Kod ?? "", istek.Ad ?? "", istek.VergiNo);
            // Hata can be null on failure, so a fixed message stands in.
            if (!sonuc.Basarili) return Hata(sonuc.Hata ?? "Hesap planı kaydı yapılamadı");
            return Json(new { mesaj = "Hesap planı kaydı yapıldı.", kod = sonuc.Kod });
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return HedefHatasiYaniti(e);
        }
    }

    /// <summary>Popup'ın içi — seçilen fatura için. Satır kilit altında okunur, sonra kilit bırakılır.</summary>
    [HttpGet("/hesap-plani/popup")]
    public async Task<IActionResult> Popup(string? id)
    {
        var (alan, _, _) = Alan();
        // Kayitlar is shared workspace state, so it is read only while the lock is held.
        await alan.Kilit.WaitAsync();
        HesapPlaniModeli model;
        try
        {
            var kayit = alan.Kayitlar.FirstOrDefault(x => x.Id == id);
            if (kayit is null) return NotFound(new { hata = "Fatura listede yok." });
            // A manual cari code takes precedence over the assigned one; for example, a blank
            // ElleCari with Atama.CariKodu set still counts as filled and is rejected.
            if (!string.IsNullOrWhiteSpace(!string.IsNullOrWhiteSpace(kayit.ElleCari) ? kayit.ElleCari : kayit.Atama?.CariKodu)) return Hata(CariDolu);
            // For a sent invoice the counterparty is the buyer; otherwise it is the seller.
            var karsi = kayit.Yon == Cekirdek.Faturalar.Yon.Satis ? kayit.Fatura.Alici : kayit.Fatura.Satici;
            var ust = CariKodu.UstKod(kayit.Yon);
            // Ust and Kod both start as the parent code, so the form opens with the parent
            // prefilled as the code; VergiNo becomes empty when KimlikNo is null.
            model = new HesapPlaniModeli(ust, ust, CariKodu.Ad(karsi.Unvan), karsi.KimlikNo ?? "", true);
        }
        finally { alan.Kilit.Release(); }
        // The model is built inside the lock and rendered after it is released, so rendering never
        // holds it; early returns inside try still release through finally.
        return PartialView("_Popup", model);
    }

}
