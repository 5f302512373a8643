/*
 * Plain key-to-text table of the core: UBL-TR element names, XPath expressions (prefixes cac and
 * cbc, evaluated from the document or from the node named in the key), tax codes and the Turkish
 * messages of the invoice reader and stock voucher checks. An unknown key throws.
 */
namespace XmlAktar.Cekirdek;

public static class I18n
{
    private const string Ust = "/*/";

    private static readonly Dictionary<string, string> Metinler = new(StringComparer.Ordinal)
    {
        // Element names and formats
        ["ubl.invoiceRoot"] = "Invoice",
        ["ubl.onek.cac"] = "cac",
        ["ubl.onek.cbc"] = "cbc",
        ["ubl.id"] = "ID",
        ["ubl.issueDate"] = "IssueDate",
        ["ubl.invoiceTypeCode"] = "InvoiceTypeCode",
        ["ubl.documentCurrencyCode"] = "DocumentCurrencyCode",
        ["ubl.dateFormat"] = "yyyy-MM-dd",
        ["ubl.whtTutar"] = "TaxAmount",
        ["ubl.whtYuzde"] = "Percent",
        ["ubl.sifirMetin"] = "0",
        ["ubl.bosluk"] = " ",
        ["ubl.stokAdAyraci"] = " ",
        ["ubl.party.satici"] = "AccountingSupplierParty",
        ["ubl.party.alici"] = "AccountingCustomerParty",

        // Tax type codes
        ["ubl.kodlar.kdv0015"] = "0015",
        ["ubl.kodlar.oiv8017"] = "8017",
        ["ubl.kodlar.oiv9015"] = "9015",

        // XPaths from the document
        ["ubl.xp.ustTaxTotal.taxAmount"] = Ust + "cac:TaxTotal/cbc:TaxAmount",
        ["ubl.xp.allowanceTotal"] = Ust + "cac:LegalMonetaryTotal/cbc:AllowanceTotalAmount",
        ["ubl.xp.payableRounding"] = Ust + "cac:LegalMonetaryTotal/cbc:PayableRoundingAmount",
        ["ubl.xp.taxSubtotal"] = "//cac:TaxTotal/cac:TaxSubtotal",
        ["ubl.xp.whtUstTotali"] = Ust + "cac:WithholdingTaxTotal/cac:TaxSubtotal",
        ["ubl.xp.withholdingTaxTotals"] = "//cac:WithholdingTaxTotal",
        ["ubl.xp.invoiceLines"] = Ust + "cac:InvoiceLine",

        // XPaths from a TaxSubtotal
        ["ubl.xp.taxCategoryID"] = "cac:TaxCategory/cac:TaxScheme/cbc:TaxTypeCode",
        ["ubl.xp.percent"] = "cbc:Percent",
        ["ubl.xp.taxAmount"] = "cbc:TaxAmount",
        ["ubl.xp.taxableAmount"] = "cbc:TaxableAmount",
        ["ubl.xp.rateCalculationRate"] = "cbc:CalculationSequenceNumeric",

        // XPaths from a WithholdingTaxTotal and from an invoice-level withholding total
        ["ubl.xp.whtTaxSubtotal"] = "cac:TaxSubtotal",
        ["ubl.xp.satirWht.taxCategoryID"] = "cac:TaxSubtotal/cac:TaxCategory/cac:TaxScheme/cbc:TaxTypeCode",
        ["ubl.xp.satirWht.percent"] = "cac:TaxSubtotal/cbc:Percent",
        ["ubl.xp.satirWht.taxAmount"] = "cbc:TaxAmount",
        ["ubl.xp.satirWht.taxableAmount"] = "cac:TaxSubtotal/cbc:TaxableAmount",
        ["ubl.xp.satirWht.rateCalculationRate"] = "cac:TaxSubtotal/cbc:CalculationSequenceNumeric",

        // XPaths of a party: onEk + role + sonEk gives the cac:Party, and the rest follow it. The
        // identity is the VKN, else the TCKN. A party without a person's surname is a firm and
        // takes its name; a person takes first name and surname.
        ["ubl.xp.party.onEk"] = Ust + "cac:",
        ["ubl.xp.party.sonEk"] = "/cac:Party",
        ["ubl.xp.party.partyIdentityId"] = "/cac:PartyIdentification/cbc:ID[@schemeID='VKN'] | ",
        ["ubl.xp.party.partyIdentityIdSon"] = "/cac:PartyIdentification/cbc:ID[@schemeID='TCKN']",
        ["ubl.xp.party.firmaAdi"] = "[not(cac:Person/cbc:FamilyName)]/cac:PartyName/cbc:Name",
        ["ubl.xp.party.kisiAdi"] = "/cac:Person/cbc:FirstName",
        ["ubl.xp.party.kisiSoyadi"] = "/cac:Person/cbc:FamilyName",

        // XPaths from an InvoiceLine
        ["ubl.xp.sellersItemID"] = "cac:Item/cac:SellersItemIdentification/cbc:ID",
        ["ubl.xp.itemName"] = "cac:Item/cbc:Name",
        ["ubl.xp.invoicedQuantity"] = "cbc:InvoicedQuantity",
        ["ubl.xp.priceAmount"] = "cac:Price/cbc:PriceAmount",
        ["ubl.xp.noteNode"] = "cbc:Note",

        // Messages
        ["hata.xmlOkunamadi"] = "XML dosyası okunamadı.",
        ["hata.faturaDegil"] = "Dosya bir e-fatura değil: kök eleman '",
        ["hata.faturaDegilSonuc"] = "'.",
        ["hata.idEksik"] = "Faturada numara (ID) yok.",
        ["hata.issueDateEksik"] = "Faturada tarih (IssueDate) yok.",
        ["hata.issueDateBicim"] = "Fatura tarihi (IssueDate) yyyy-AA-gg biçiminde değil.",
        ["hata.payableAmountEksik"] = "Faturada ödenecek tutar (PayableAmount) yok.",
        ["hata.sayisalAyrismaHata"] = "Sayı okunamadı: '",
        ["hata.sayisalAyrismaSon"] = "'.",
        ["stokFis.eksikHesapKodu"] = "Hesap kodu eksik.",
        ["stokFis.tutarHata"] = "Tutar eksi olamaz.",
    };

    public static string Cevir(string anahtar) =>
        Metinler.TryGetValue(anahtar, out var metin)
            ? metin
            : throw new KeyNotFoundException("Tanımsız metin anahtarı: " + anahtar);
}
