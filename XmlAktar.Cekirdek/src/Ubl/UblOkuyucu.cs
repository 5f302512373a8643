/*
 * Parses one UBL invoice XML into a Fatura record. The stream is loaded into a DOM with DTD
 * processing off, and the root must be the invoice element. Header fields and monetary totals are
 * then read from the root's direct children. Taxes, withholdings, parties and lines are read
 * through XPath expressions. Element names, XPath strings and prefixes all come from I18n.Cevir
 * lookups and share one XmlNamespaceManager. Every amount goes through SayiOku, so one
 * unparsable number aborts the whole read with FaturaOkumaHatasi, and no partial invoice is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using XmlAktar.Cekirdek.Faturalar;

namespace XmlAktar.Cekirdek.Ubl;

/// <summary>
/// UBL-TR e-fatura XML dosyalarını okur, XXE'ye kapalı.
/// Cari açmaz, vergi servisine gitmez, ödeme yöntemine dokunmaz.
/// </summary>
public static class UblOkuyucu
{
    /// <summary>XML Schema ondalık sayı biçimi.</summary>
    private const System.Globalization.NumberStyles XmlSayiBicimi = System.Globalization.NumberStyles.AllowLeadingWhite
                                                       | System.Globalization.NumberStyles.AllowTrailingWhite
                                                       | System.Globalization.NumberStyles.AllowLeadingSign
                                                       | System.Globalization.NumberStyles.AllowTrailingSign
                                                       | System.Globalization.NumberStyles.AllowDecimalPoint;

    /// <summary>
    /// Header children are matched on NamespaceURI against these URIs rather than on prefix, so any
    /// prefix the file declares for them works.
    /// </summary>
    private const string CacAdUzayi = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private const string CbcAdUzayi = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    private const string KdvVergiTuruKodu = "0015";

    /// <summary>Bir e-fatura XML'ini dosyadan okur.</summary>
    public static Fatura Oku(string dosyaYolu)
    {
        // Only I/O and access failures are wrapped here; XML errors are wrapped in XmldenYukle,
        // and FaturaOkumaHatasi from parsing passes through unchanged.
        try
        {
            // The stream stays open only until the document has been loaded and the record built.
            using var akis = File.OpenRead(dosyaYolu);
            return Oku(akis, dosyaYolu);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new FaturaOkumaHatasi(I18n.Cevir("hata.xmlOkunamadi"), ex);
        }
    }

    /// <summary>Bir e-fatura XML'ini akıştan okur.</summary>
    public static Fatura Oku(Stream akis, string dosyaYolu)
    {
        XmlDocument belge = XmldenYukle(akis);
        XmlElement kokEleman = belge.DocumentElement
            ?? throw new FaturaOkumaHatasi(I18n.Cevir("hata.xmlOkunamadi"));

        // Only the root's local name is checked, so the root's namespace is not tested.
        if (!FaturaKokuMu(kokEleman))
        {
            throw new FaturaOkumaHatasi(
                I18n.Cevir("hata.faturaDegil") + kokEleman.LocalName + I18n.Cevir("hata.faturaDegilSonuc"));
        }

        // The XPath strings fetched later must use the same prefixes registered here, since all of
        // them come from the same lookup source.
        var nsYoneticisi = new XmlNamespaceManager(belge.NameTable);
        nsYoneticisi.AddNamespace(I18n.Cevir("ubl.onek.cac"), CacAdUzayi);
        nsYoneticisi.AddNamespace(I18n.Cevir("ubl.onek.cbc"), CbcAdUzayi);

        // Fatura düzeyi
        string? faturaNo = null;
        string? tarihMetni = null;
        string? tur = null;
        string? paraBirimi = null;
        string? toplamTutarMetni = null;
        string? toplamOdenecekMetni = null;

        // Only direct children of the root are scanned, so an ID or date nested inside a party or
        // line is never taken for the invoice's. If an element repeats, the last one wins.
        foreach (XmlNode cocuk in kokEleman.ChildNodes)
        {
            if (cocuk.NamespaceURI == CbcAdUzayi)
            {
                string yerelAd = cocuk.LocalName;
                if (yerelAd == I18n.Cevir("ubl.id")) faturaNo = cocuk.InnerText;
                else if (yerelAd == I18n.Cevir("ubl.issueDate")) tarihMetni = cocuk.InnerText;
                else if (yerelAd == I18n.Cevir("ubl.invoiceTypeCode")) tur = cocuk.InnerText;
                else if (yerelAd == I18n.Cevir("ubl.documentCurrencyCode")) paraBirimi = cocuk.InnerText;
            }
            else if (cocuk.NamespaceURI == CacAdUzayi && cocuk.LocalName == "LegalMonetaryTotal")
            {
                // Only these two totals are taken from LegalMonetaryTotal; the discount and
                // rounding amounts are read further down through XPath.
                foreach (XmlNode detay in cocuk.ChildNodes)
                {
                    if (detay.NamespaceURI != CbcAdUzayi) continue;
                    if (detay.LocalName == "PayableAmount")
                        toplamOdenecekMetni = detay.InnerText;
                    else if (detay.LocalName == "LineExtensionAmount")
                        toplamTutarMetni = detay.InnerText;
                }
            }
        }

        // ID, IssueDate and PayableAmount are required and abort the read when absent; type,
        // currency and LineExtensionAmount are optional.
        if (faturaNo is null)
            throw new FaturaOkumaHatasi(I18n.Cevir("hata.idEksik"));

        if (tarihMetni is null)
            throw new FaturaOkumaHatasi(I18n.Cevir("hata.issueDateEksik"));
        // The date text must match the looked-up format exactly in the invariant culture. Extra
        // whitespace or any other layout fails.
        if (!DateOnly.TryParseExact(
            tarihMetni, I18n.Cevir("ubl.dateFormat"),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var tarih))
        {
            throw new FaturaOkumaHatasi(I18n.Cevir("hata.issueDateBicim"));
        }

        if (toplamOdenecekMetni is null)
            throw new FaturaOkumaHatasi(I18n.Cevir("hata.payableAmountEksik"));

        // A missing type becomes empty, while a missing currency stays null in the record.
        if (tur is null) tur = string.Empty;

        // An absent LineExtensionAmount becomes 0, but one that is present and unparsable still
        // throws.
        decimal toplamTutar    = toplamTutarMetni is null ? 0m : SayiOku(toplamTutarMetni);
        decimal toplamOdenecek = SayiOku(toplamOdenecekMetni);

        // Vergiler
        decimal? toplamVergi   = VarsaSayiOku(DugumMetni(belge, I18n.Cevir("ubl.xp.ustTaxTotal.taxAmount"), nsYoneticisi));
        // VarsaSayiOku keeps null for an absent node, so "no discount element" stays
        // distinguishable from a zero discount.
        decimal? iskonto       = VarsaSayiOku(DugumMetni(belge, I18n.Cevir("ubl.xp.allowanceTotal"), nsYoneticisi));
        string? yuvarlamaMetni = DugumMetni(belge, I18n.Cevir("ubl.xp.payableRounding"), nsYoneticisi);
        // Rounding has three states: null when the node is absent, 0 when it is present but empty,
        // and the parsed value otherwise. The length test is needed because SayiOku throws on
        // empty text.
        decimal? yuvarlama    = yuvarlamaMetni is null ? null : (yuvarlamaMetni.Length == 0 ? 0m : SayiOku(yuvarlamaMetni));

        // Vergi altkırılımları: yalnız üst TaxTotal (satırdakiler alına girmez)
        var altToplamlar = new List<VergiAltToplami>();
        // A subtotal's parent is its TaxTotal, so requiring the grandparent to be the invoice root
        // keeps only TaxTotals placed directly under the root.
        foreach (XmlNode altDugum in belge.SelectNodes(I18n.Cevir("ubl.xp.taxSubtotal"), nsYoneticisi)!)
        {
            if (FaturaKokuMu(altDugum.ParentNode?.ParentNode))
                altToplamlar.Add(OkuVergiAlt(altDugum, nsYoneticisi));
        }

        // KDV oranlarına ve ÖİV'e göre dağılım
        decimal kdvsizMatrah = 0m, kdv1Tutar = 0m, kdv1Matrah = 0m,
                kdv10Tutar = 0m, kdv10Matrah = 0m,
                kdv20Tutar = 0m, kdv20Matrah = 0m,
                oivTutar = 0m, oivMatrah = 0m;

        foreach (VergiAltToplami altToplam in altToplamlar)
        {
            // These are independent ifs. A subtotal enters a KDV bucket only if its code matches
            // and its percent is exactly 0, 1, 10 or 20. The zero bucket also needs a zero amount,
            // and the others a positive one. Example: percent 20, amount 200, base 1000 adds 200
            // to kdv20Tutar and 1000 to kdv20Matrah. A rate of 18, or a non-positive amount at 20,
            // lands in no bucket but stays in VergiAltToplamlari.
            if (altToplam.Yuzde == 0m && altToplam.Tutar == 0m && altToplam.Kod == I18n.Cevir("ubl.kodlar.kdv0015"))
            {
                kdvsizMatrah += altToplam.Matrah;
            }
            if (altToplam.Yuzde == 1m && altToplam.Tutar > 0m && altToplam.Kod == I18n.Cevir("ubl.kodlar.kdv0015"))
            {
                kdv1Tutar += altToplam.Tutar;
                kdv1Matrah += altToplam.Matrah;
            }
            if (altToplam.Yuzde == 10m && altToplam.Tutar > 0m && altToplam.Kod == I18n.Cevir("ubl.kodlar.kdv0015"))
            {
                kdv10Tutar += altToplam.Tutar;
                kdv10Matrah += altToplam.Matrah;
            }
            if (altToplam.Yuzde == 20m && altToplam.Tutar > 0m && altToplam.Kod == I18n.Cevir("ubl.kodlar.kdv0015"))
            {
                kdv20Tutar += altToplam.Tutar;
                kdv20Matrah += altToplam.Matrah;
            }
            // ÖİV is matched on either code alone, with no percent or amount test, so zero-amount
            // ÖİV subtotals are still added.
            if (altToplam.Kod == I18n.Cevir("ubl.kodlar.oiv8017") || altToplam.Kod == I18n.Cevir("ubl.kodlar.oiv9015"))
            {
                oivTutar += altToplam.Tutar;
                oivMatrah += altToplam.Matrah;
            }
        }

        // Tevkifat
        decimal? tevkifatTutari  = null;
        decimal? tevkifatYuzdesi = null;
        // SelectSingleNode returns only the first match in document order.
        XmlNode? wht = belge.SelectSingleNode(I18n.Cevir("ubl.xp.whtUstTotali"), nsYoneticisi);
        if (wht is not null)
        {
            // Only cbc children are read; if the amount or percent element repeats, the last one
            // wins.
            foreach (XmlNode whtCocuk in wht.ChildNodes)
            {
                if (whtCocuk.NamespaceURI != CbcAdUzayi) continue;
                if (whtCocuk.LocalName == I18n.Cevir("ubl.whtTutar"))
                    tevkifatTutari = SayiOku(whtCocuk.InnerText);
                else if (whtCocuk.LocalName == I18n.Cevir("ubl.whtYuzde"))
                    tevkifatYuzdesi = SayiOku(whtCocuk.InnerText);
            }
        }

        // Tevkifat kırılımları: fatura ve satır düzeyi
        var faturaTevkifatlari = new List<VergiAltToplami>();
        var satirTevkifatlari  = new List<VergiAltToplami>();
        // A WithholdingTaxTotal directly under the root is invoice-level: each of its subtotals is
        // read by OkuVergiAlt, and continue skips the line test. One whose parent is a root child
        // becomes a single line-level record built from its own fields. Deeper ones are ignored.
        foreach (XmlNode whtDugum in belge.SelectNodes(I18n.Cevir("ubl.xp.withholdingTaxTotals"), nsYoneticisi)!)
        {
            if (FaturaKokuMu(whtDugum.ParentNode))
            {
                foreach (XmlNode altDugum in whtDugum.SelectNodes(I18n.Cevir("ubl.xp.whtTaxSubtotal"), nsYoneticisi)!)
                    faturaTevkifatlari.Add(OkuVergiAlt(altDugum, nsYoneticisi));
                continue;
            }
            if (FaturaKokuMu(whtDugum.ParentNode?.ParentNode))
            {
                satirTevkifatlari.Add(new VergiAltToplami(
                    DugumMetni(whtDugum, I18n.Cevir("ubl.xp.satirWht.taxCategoryID"), nsYoneticisi) ?? string.Empty,
                    DugumMetni(whtDugum, I18n.Cevir("ubl.xp.satirWht.percent"), nsYoneticisi),
                    SayiOku(DugumMetni(whtDugum, I18n.Cevir("ubl.xp.satirWht.taxAmount"), nsYoneticisi) ?? I18n.Cevir("ubl.sifirMetin")),
                    SayiOku(DugumMetni(whtDugum, I18n.Cevir("ubl.xp.satirWht.taxableAmount"), nsYoneticisi) ?? I18n.Cevir("ubl.sifirMetin")),
                    SayiOku(DugumMetni(whtDugum, I18n.Cevir("ubl.xp.satirWht.rateCalculationRate"), nsYoneticisi) ?? I18n.Cevir("ubl.sifirMetin"))));
            }
        }

        // Tarafla (Satıcı, Alıcı)
        var satici = OkuTaraf(belge, I18n.Cevir("ubl.party.satici"), nsYoneticisi);
        // Both parties go through OkuTaraf with a different role name spliced into the same XPath
        // pattern.
        var alici  = OkuTaraf(belge, I18n.Cevir("ubl.party.alici"),  nsYoneticisi);

        // Kalemler
        var satirlar = new List<FaturaSatiri>();
        // Each matched line gives one FaturaSatiri. A missing code or name becomes empty, and a
        // missing quantity or price parses the ubl.sifirMetin fallback text.
        foreach (XmlNode satirDugum in belge.SelectNodes(I18n.Cevir("ubl.xp.invoiceLines"), nsYoneticisi)!)
        {
            string stokKodu  = DugumMetni(satirDugum, I18n.Cevir("ubl.xp.sellersItemID"), nsYoneticisi)
                               ?? string.Empty;
            string stokAdi   = DugumMetni(satirDugum, I18n.Cevir("ubl.xp.itemName"), nsYoneticisi)
                               ?? string.Empty;
            decimal miktar   = SayiOku(DugumMetni(satirDugum, I18n.Cevir("ubl.xp.invoicedQuantity"), nsYoneticisi)
                               ?? I18n.Cevir("ubl.sifirMetin"));
            decimal birimFiyat = SayiOku(DugumMetni(satirDugum, I18n.Cevir("ubl.xp.priceAmount"), nsYoneticisi)
                               ?? I18n.Cevir("ubl.sifirMetin"));
            // The note is trimmed, and a blank or absent note is stored as null rather than empty.
            string? aciklama = DugumMetni(satirDugum, I18n.Cevir("ubl.xp.noteNode"), nsYoneticisi)?.Trim();

            // The line's name joins the stock code, a looked-up separator and the stock name. A
            // line without a code therefore still starts with the separator.
            satirlar.Add(new FaturaSatiri(
                stokKodu + I18n.Cevir("ubl.stokAdAyraci") + stokAdi, miktar, birimFiyat,
                string.IsNullOrEmpty(aciklama) ? null : aciklama));
        }

        // VergiAltToplamlari keeps every root-level subtotal, including those that matched no KDV
        // or ÖİV bucket above.
        return new Fatura
        {
            DosyaYolu           = dosyaYolu,
            FaturaNo            = faturaNo,
            Tarih               = tarih,
            Tur                 = tur,
            ParaBirimi          = paraBirimi,
            ToplamTutar         = toplamTutar,
            ToplamOdenecek      = toplamOdenecek,
            ToplamVergi         = toplamVergi,
            Iskonto             = iskonto,
            Yuvarlama           = yuvarlama,
            KdvsizMatrah        = kdvsizMatrah,
            Kdv1Tutar           = kdv1Tutar,
            Kdv1Matrah          = kdv1Matrah,
            Kdv10Tutar          = kdv10Tutar,
            Kdv10Matrah         = kdv10Matrah,
            Kdv20Tutar          = kdv20Tutar,
            Kdv20Matrah         = kdv20Matrah,
            OivTutar            = oivTutar,
            OivMatrah           = oivMatrah,
            TevkifatTutar       = tevkifatTutari,
            TevkifatYuzde       = tevkifatYuzdesi,
            Satici              = satici,
            Alici               = alici,
            Satirlar            = satirlar,
            VergiAltToplamlari  = altToplamlar,
            FaturaTevkifatlari  = faturaTevkifatlari,
            SatirTevkifatlari   = satirTevkifatlari
        };
    }

    /// <summary>
    /// XmldenYukle loads the whole stream into an XmlDocument and turns XmlException into
    /// FaturaOkumaHatasi.
    /// </summary>
    private static XmlDocument XmldenYukle(Stream akis)
    {
        try
        {
            // With DtdProcessing.Ignore and no resolver, DTDs and external references in the file
            // are not processed or fetched. Normalization false leaves attribute values
            // unnormalized.
            using var okuyucu = new XmlTextReader(akis)
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null,
                Normalization = false
            };
            // The document's own resolver is also null, so loading through it resolves nothing
            // external either.
            var xmlBelge = new XmlDocument { XmlResolver = null };
            xmlBelge.Load(okuyucu);
            return xmlBelge;
        }
        catch (XmlException xml)
        {
            throw new FaturaOkumaHatasi(I18n.Cevir("hata.xmlOkunamadi"), xml);
        }
    }

    /// <summary>
    /// Only the local name is compared. This serves both the root check and the parent and
    /// grandparent tests that separate invoice-level from line-level nodes.
    /// </summary>
    private static bool FaturaKokuMu(XmlNode? node) =>
        node is not null && node.LocalName == I18n.Cevir("ubl.invoiceRoot");

    /// <summary>XPath ile tek düğümün metnini okur; düğüm yoksa null döner.</summary>
    private static string? DugumMetni(XmlNode node, string xpath, XmlNamespaceManager ns) =>
        node.SelectSingleNode(xpath, ns)?.InnerText;

    /// <summary>
    /// Parses with the invariant culture and XmlSayiBicimi: the period is the only decimal
    /// separator, signs may lead or trail, and whitespace is allowed. Thousands separators,
    /// exponents and empty text throw. For example, "12.50-" gives -12.50, while "1,234.50" and
    /// "1e3" throw.
    /// </summary>
    private static decimal SayiOku(string deger)
    {
        if (decimal.TryParse(deger, XmlSayiBicimi, CultureInfo.InvariantCulture, out decimal sonuc)) return sonuc;
        throw new FaturaOkumaHatasi(I18n.Cevir("hata.sayisalAyrismaHata") + deger + I18n.Cevir("hata.sayisalAyrismaSon"));
    }

    /// <summary>
    /// A null input returns null without parsing; any non-null text, including empty, goes to
    /// SayiOku.
    /// </summary>
    private static decimal? VarsaSayiOku(string? deger)
    {
        return deger is null ? null : SayiOku(deger);
    }

    /// <summary>
    /// Category ID defaults to empty and percent is passed as the node text or null. The three
    /// amounts parse their text or the ubl.sifirMetin fallback.
    /// </summary>
    private static VergiAltToplami OkuVergiAlt(XmlNode altDugum, XmlNamespaceManager ns) =>
        new(
            DugumMetni(altDugum, I18n.Cevir("ubl.xp.taxCategoryID"), ns) ?? string.Empty,
            DugumMetni(altDugum, I18n.Cevir("ubl.xp.percent"), ns),
            SayiOku(DugumMetni(altDugum, I18n.Cevir("ubl.xp.taxAmount"), ns) ?? I18n.Cevir("ubl.sifirMetin")),
            SayiOku(DugumMetni(altDugum, I18n.Cevir("ubl.xp.taxableAmount"), ns) ?? I18n.Cevir("ubl.sifirMetin")),
            SayiOku(DugumMetni(altDugum, I18n.Cevir("ubl.xp.rateCalculationRate"), ns) ?? I18n.Cevir("ubl.sifirMetin")));

    /// <summary>
    /// Builds the party's XPath prefix by wrapping the role name in looked-up start and end parts;
    /// all of the party's queries start from it.
    /// </summary>
    private static Taraf OkuTaraf(XmlNode node, string taraf, XmlNamespaceManager ns)
    {
        string on = I18n.Cevir("ubl.xp.party.onEk") + taraf + I18n.Cevir("ubl.xp.party.sonEk");

        string? kimlikNo = DugumMetni(node,
            on + I18n.Cevir("ubl.xp.party.partyIdentityId") + on + I18n.Cevir("ubl.xp.party.partyIdentityIdSon"), ns);

        // The firm name path (a party without a person's surname) is tried first. Only when it is
        // absent is the person's first name used, with a surname appended when one exists.
        string? unvan = DugumMetni(node, on + I18n.Cevir("ubl.xp.party.firmaAdi"), ns);
        if (unvan is null)
        {
            string? kisiAdi  = DugumMetni(node, on + I18n.Cevir("ubl.xp.party.kisiAdi"), ns);
            string? soyad    = DugumMetni(node, on + I18n.Cevir("ubl.xp.party.kisiSoyadi"), ns);
            unvan = kisiAdi;
            // C# concatenation treats a null kisiAdi as empty, so a surname without a first name
            // yields the separator followed by the surname. If both are absent, unvan stays null.
            if (soyad is not null) unvan += I18n.Cevir("ubl.bosluk") + soyad;
        }

        return new Taraf(kimlikNo, unvan);
    }
}
