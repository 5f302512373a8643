/*
 * Renders an invoice XML as HTML in one of two ways: the standard view, through an XSLT stylesheet
 * embedded in this assembly, or the invoice's own view, through a Base64 XSLT stored inside the
 * invoice. Both Olustur overloads turn the input into bytes and pass it to Baytlarla. Baytlarla
 * tries the invoice's own view only when asked and falls back to the standard view with a warning
 * if that fails. Read and standard-transform failures are not thrown; they return an HTML warning
 * card built by InceKarti. The standard stylesheet is compiled once and shared through a lazy
 * field.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using XmlAktar.Cekirdek.Faturalar;

namespace XmlAktar.Cekirdek.Gorunum;

/// <summary>
/// Kullanilan reports the view actually produced, which can differ from the one requested; Uyari is
/// set only when the own view failed and fell back.
/// </summary>
public sealed record GorunumSonucu(string Html, GorunumTuru Kullanilan, string? Uyari);

public static class FaturaGorunumu
{
    private const string CbcAd = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    private const string DonusumAdi = "XmlAktar.Cekirdek.Gorunum.FaturaFormat.xslt";
    /// <summary>
    /// PublicationOnly lets concurrent first callers each build the transform and keeps one result;
    /// a failure is not cached, so a later call tries again.
    /// </summary>
    private static readonly Lazy<XslCompiledTransform> Donusum = new(
        () =>
        {
            using var akis = typeof(FaturaGorunumu).Assembly.GetManifestResourceStream(DonusumAdi)
                ?? throw new FileNotFoundException("Dönüşüm betiği gömülü kaynaklarda bulunamadı.");
            return Yukle(akis);
        },
        LazyThreadSafetyMode.PublicationOnly);

    public static GorunumSonucu Olustur(string xmlYolu, GorunumTuru tercih)
    {
        byte[] baytlar;
        try
        {
            baytlar = File.ReadAllBytes(xmlYolu);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A read failure becomes a warning page marked as the standard view, with Uyari left
            // null.
            return new GorunumSonucu(InceKarti(string.Empty, "Dosya okunamadı: " + ex.Message),
                GorunumTuru.Gib, null);
        }
        return Baytlarla(baytlar, tercih);
    }

    public static GorunumSonucu Olustur(Stream xml, GorunumTuru tercih)
    {
        using var bellek = new MemoryStream();
        // Copies from the stream's current position; the stream is not disposed here, so the
        // caller still owns it.
        xml.CopyTo(bellek);
        return Baytlarla(bellek.ToArray(), tercih);
    }

    private static GorunumSonucu Baytlarla(byte[] baytlar, GorunumTuru tercih)
    {
        if (tercih == GorunumTuru.Kendi)
        {
            try
            {
                return new GorunumSonucu(KendiGorunumu(baytlar), GorunumTuru.Kendi, null);
            }
            catch (Exception ex)
            {
                var uyari = "Serbest Görünüm modelden üretilemedi; standart görünüm gösteriliyor. Sebep: " + ex.Message;
                return new GorunumSonucu(InceKarti(GibGorunumu(baytlar), uyari), GorunumTuru.Gib, uyari);
            }
        }
        return new GorunumSonucu(GibGorunumu(baytlar), GorunumTuru.Gib, null);
    }

    private static string GibGorunumu(byte[] baytlar)
    {
        try
        {
            return Donustur(Donusum.Value, baytlar);
        }
        catch (Exception ex)
        {
            // Parse or transform errors become a warning card with no invoice content beneath it.
            return InceKarti(string.Empty, "Dosya okunamadı: " + ex.Message);
        }
    }

    /// <summary>Faturanın içine gömülü XSLT şablonuyla faturanın kendi görünümünü üretir.</summary>
    private static string KendiGorunumu(byte[] baytlar)
    {
        var belge = new XmlDocument { XmlResolver = null };
        using (var okuyucu = XmlReader.Create(new MemoryStream(baytlar), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
        {
            belge.Load(okuyucu);
        }
        var sablon = string.Empty;
        foreach (XmlNode dugum in belge.GetElementsByTagName("EmbeddedDocumentBinaryObject", CbcAd))
        {
            // A node is skipped only when neither mimeCode is application/xml nor format is XSLT,
            // so either attribute selects it; the first match wins.
            if (dugum.Attributes?["mimeCode"]?.Value != "application/xml"
                && dugum.Attributes?["format"]?.Value != "XSLT")
            {
                continue;
            }
            sablon = dugum.InnerText;
            break;
        }
        // No matching node, or a blank payload, throws so that Baytlarla falls back to the
        // standard view.
        if (sablon.Trim().Length == 0)
        {
            throw new InvalidOperationException("Faturada gömülü görünüm şablonu bulunamadı.");
        }
        var metin = Encoding.UTF8.GetString(Convert.FromBase64String(sablon));
        var bas = metin.IndexOf('<');
        // Any characters before the first '<' are dropped so the stylesheet loader starts at
        // markup.
        if (bas > 0) metin = metin[bas..];
        using var akis = new MemoryStream(Encoding.UTF8.GetBytes(metin));
        return Donustur(Yukle(akis), baytlar);
    }

    private static XslCompiledTransform Yukle(Stream akis)
    {
        var donusum = new XslCompiledTransform();
        using var okuyucu = XmlReader.Create(akis, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null,
        });
        // The document() function and embedded scripts are disabled for both the bundled
        // stylesheet and those taken from invoices.
        donusum.Load(okuyucu, new XsltSettings(enableDocumentFunction: false, enableScript: false), null);
        return donusum;
    }

    private static string Donustur(XslCompiledTransform donusum, byte[] baytlar)
    {
        using var akis = new MemoryStream(baytlar);
        using var okuyucu = XmlReader.Create(akis, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
        var belge = new XPathDocument(okuyucu);
        using var yazilan = new StringWriter();
        donusum.Transform(belge, null, yazilan);
        // Literal &#xA; entities left in the output are turned back into newline characters.
        return yazilan.ToString().Replace("&#xA;", "\n");
    }

    /// <summary>
    /// Uyarıyı belgenin gövdesinin başına ekler; belgede gövde yoksa belgeyi uyarıyla birlikte yeni bir sayfaya sarar.
    /// </summary>
    private static string InceKarti(string belge, string uyari)
    {
        // The warning is HTML-encoded so that its text cannot inject markup into the page.
        var kutu = "<div style=\"font-family:system-ui,sans-serif;padding:.75rem 1rem;margin:0 0 1rem;background:#fff4e5;color:#303030;border:1px solid #f0c080\">"
            + WebUtility.HtmlEncode(uyari) + "</div>";
        var govde = belge.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
        // For <body class="a"> the card goes right after that tag's closing '>'; an empty document
        // has no body tag and is wrapped in a new page.
        var yer = govde >= 0 ? belge.IndexOf('>', govde) : -1;
        if (yer < 0)
        {
            return "<!DOCTYPE html><html lang=\"tr\"><head><meta charset=\"utf-8\"/></head><body>" + kutu + belge + "</body></html>";
        }
        return belge.Insert(yer + 1, kutu);
    }
}
