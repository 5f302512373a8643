/*
 * Shows the support request form and forwards a submitted request to the central server. Gonder
 * trims the fields, drops file entries that have no name, and validates everything with Denetle.
 * It then builds a multipart form holding the subject, the description prefixed with a sender
 * line, and each attachment as a stream, and posts it through MerkezIstemcisi. On success it
 * stores the returned number in TempData and redirects to the form, and on any failure Goster
 * shows the form again with the entered text and an error.
 */
using XmlAktar.Yerel.Merkez;
using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace XmlAktar.Yerel.Controllers;

/// <summary>Talep ekranının modeli (değerler + hata mesajı tek anlık modelde).</summary>
public sealed class TalepModeli
{
    public string Gonderen { get; init; } = "";
    public string Konu { get; init; } = "";
    public string Aciklama { get; init; } = "";
    /// <summary>
    /// A null Hata means the view shows no error.
    /// </summary>
    public string? Hata { get; init; }
}

/// <summary>
/// Merkezi Sunucu'ya talep gönderir. Gönderen operatörün kendisidir. Ekler
/// (XML, ekran görüntüsü, PDF…) sınırları denetlendikten sonra Merkezi Sunucu'ya iletilir.
/// </summary>
[Route("talep")]
public sealed class TalepController(MerkezIstemcisi merkez) : Controller
{
    private readonly MerkezIstemcisi _merkez = merkez;

    public const int KonuAzami = 200;
    public const int AciklamaAzami = 4000;
    public const int DosyaAzami = 5;
    /// <summary>
    /// 20 MiB, that is 20,971,520 bytes, across all attachments together.
    /// </summary>
    public const long ToplamAzami = 20 * 1024 * 1024;
    public const string UlasilamadiMesaji =
        "Merkezi Sunucuya ulaşılamadı. İnternet bağlantınızı kontrol edip yeniden deneyin.";
    /// <summary>
    /// The body limit leaves 1 MiB over the attachment total for text fields and multipart framing,
    /// so a total between 20 and 21 MiB still reaches Denetle and gets its message, while a larger
    /// body is rejected before the action runs.
    /// </summary>
    private const long GovdeSiniri = ToplamAzami + 1024 * 1024;

    private static readonly HashSet<string> IzinliUzantilar =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ".xml", ".pdf", ".png", ".jpg", ".jpeg", ".zip", ".txt", ".xlsx",
        };

    /// <summary>
    /// Empty when the request has no authenticated name.
    /// </summary>
    private string Gonderen => User.Identity?.Name ?? "";

    [HttpGet("")]
    public IActionResult Index() => View(new TalepModeli { Gonderen = Gonderen });

    [HttpPost("")]
    [RequestSizeLimit(GovdeSiniri)]
    [RequestFormLimits(MultipartBodyLengthLimit = GovdeSiniri)]
    public async Task<IActionResult> Gonder(
        [FromForm] string? konu,
        [FromForm] string? aciklama,
        [FromForm] List<IFormFile>? dosyalar,
        CancellationToken ct)
    {
        konu = (konu ?? "").Trim();
        aciklama = (aciklama ?? "").Trim();
        // Parts with an empty file name are skipped rather than counted against the file limit or
        // rejected for their extension.
        var ekler = (dosyalar ?? new List<IFormFile>()).Where(d => !string.IsNullOrEmpty(d.FileName)).ToList();
        // The prefix counts toward AciklamaAzami; for a sender "op1" it is 14 characters, which
        // leaves 3986 for the description.
        var onEk = "Gönderen: " + Gonderen + "\n";

        var hata = Denetle(konu, aciklama, onEk.Length, ekler);
        if (hata is not null) return Goster(konu, aciklama, hata);

        using var form = new MultipartFormDataContent
        {
            { new StringContent(konu, System.Text.Encoding.UTF8), "konu" },
            { new StringContent(onEk + aciklama, System.Text.Encoding.UTF8), "aciklama" },
        };
        var akislar = new List<Stream>();
        try
        {
            foreach (var dosya in ekler)
            {
                // Each stream is recorded as soon as it is opened, so the finally block disposes
                // it even if a later step throws.
                var akis = dosya.OpenReadStream();
                akislar.Add(akis);
                var icerik = new StreamContent(akis);
                // An empty or unparseable content type leaves the part without an explicit type.
                if (!string.IsNullOrWhiteSpace(dosya.ContentType)
                    && System.Net.Http.Headers.MediaTypeHeaderValue
                        .TryParse(dosya.ContentType, out var tur))
                {
                    icerik.Headers.ContentType = tur;
                }
                form.Add(icerik, "dosyalar", Path.GetFileName(dosya.FileName));
            }

            var sonuc = await _merkez.GonderFormAsync<Sozlesme.Api.TalepYaniti>(
                "/api/v1/talep", form, ct);
            // Success needs both a successful result and a parsed body; success without a body
            // falls through to the next check.
            if (sonuc.Basarili && sonuc.Veri is { } yanit)
            {
                TempData["Mesaj"] = $"Talebiniz iletildi (no: {yanit.Id}).";
                return Redirect("/talep");
            }
            if (sonuc.Basarili) return Goster(konu, aciklama, "Merkezden beklenmeyen yanıt geldi.");
            if (sonuc.Ulasilamadi)
            {
                // Bilgisayar etkinleştirilmemişse asıl sebebi göster; diğer
                // durumlarda ulaşılamadı mesajı verilir.
                var etkinDegil = sonuc.Mesaj == MerkezIstemcisi.BuroYokMesaji;
                // Only this exact activation message is passed through; any other message for an
                // unreachable server is replaced by UlasilamadiMesaji.
                return Goster(konu, aciklama, etkinDegil ? sonuc.Mesaj! : UlasilamadiMesaji);
            }
            // A 400 that carries a HataKodu shows that text as the error; anything else shows the
            // generic message, where a null status prints as empty.
            return sonuc.Durum == HttpStatusCode.BadRequest && !string.IsNullOrWhiteSpace(sonuc.HataKodu)
                ? Goster(konu, aciklama, sonuc.HataKodu)
                : Goster(konu, aciklama, $"Merkezi Sunucu talebi kabul etmedi (HTTP {(int?)sonuc.Durum}). Bu bilgisayarın lisans durumunu Lisans ekranından kontrol edin.");
        }
        finally
        {
            foreach (var akis in akislar) await akis.DisposeAsync();
        }
    }

    /// <summary>
    /// Attachments are not kept when the form is shown again, so the user must select them again.
    /// </summary>
    private ViewResult Goster(string konu, string aciklama, string hata) => View("Index",
        new TalepModeli { Gonderen = Gonderen, Konu = konu, Aciklama = aciklama, Hata = hata });

    /// <summary>
    /// Returns the first failing rule's message or null: subject, description with prefix, file
    /// count, each extension in turn, then the total size, which is checked only after every
    /// extension passes.
    /// </summary>
    private static string? Denetle(string konu, string aciklama, int onEkUzunlugu, List<IFormFile> ekler)
    {
        if (konu.Length == 0) return "Konu zorunludur.";
        if (konu.Length > KonuAzami) return $"Konu en fazla {KonuAzami} karakter olabilir.";
        if (aciklama.Length + onEkUzunlugu > AciklamaAzami)
            return $"Açıklama en fazla {AciklamaAzami - onEkUzunlugu} karakter olabilir.";
        if (ekler.Count > DosyaAzami) return $"En fazla {DosyaAzami} dosya eklenebilir.";

        long toplam = 0;
        foreach (var dosya in ekler)
        {
            toplam += dosya.Length;
            // Yol bileşenlerini at, sonra uzantıyı büyük/küçük harf duyarsız
            // karşılaştır ("TALEP.XML" da kabul edilsin, sessizce atlanmasın).
            var ad = Path.GetFileName(dosya.FileName.Replace('\\', '/'));
            // A name without a dot gives an empty extension, which the set rejects and the message
            // shows as "(uzantısız)".
            var uzanti = Path.GetExtension(ad);
            if (!IzinliUzantilar.Contains(uzanti))
                return $"İzin verilmeyen dosya türü: {(uzanti.Length == 0 ? "(uzantısız)" : uzanti.ToLowerInvariant())}";
        }
        // A total of exactly 20 MiB is still accepted.
        if (toplam > ToplamAzami) return "Dosyaların toplam boyutu 20 MB'ı geçemez.";
        return null;
    }
}
