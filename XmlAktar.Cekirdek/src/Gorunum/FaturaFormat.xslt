<?xml version="1.0" encoding="utf-8"?>
<!--
  Standard (GİB) view of a UBL-TR invoice: header, seller and buyer, lines, taxes, withholdings and
  totals as one HTML page. Used when the invoice's own embedded view is not asked for or fails.
-->
<xsl:stylesheet version="1.0"
    xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2"
    xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2"
    exclude-result-prefixes="cac cbc">
  <xsl:output method="html" encoding="utf-8" indent="no" doctype-system="about:legacy-compat"/>

  <xsl:template match="/">
    <xsl:variable name="f" select="/*"/>
    <html lang="tr">
      <head>
        <meta charset="utf-8"/>
        <title>e-Fatura <xsl:value-of select="$f/cbc:ID"/></title>
        <style>
          body{font-family:system-ui,sans-serif;font-size:13px;color:#222;margin:1rem}
          table{border-collapse:collapse;width:100%;margin:.5rem 0}
          th,td{border:1px solid #bbb;padding:3px 6px;text-align:left}
          td.s{text-align:right}
          .taraflar{display:flex;gap:1rem}.taraflar>div{flex:1;border:1px solid #bbb;padding:.5rem}
          table.toplam{width:auto;margin-left:auto}
        </style>
      </head>
      <body>
        <h2>e-FATURA</h2>
        <div class="taraflar">
          <div><b>SATICI</b><xsl:apply-templates select="$f/cac:AccountingSupplierParty/cac:Party"/></div>
          <div><b>ALICI</b><xsl:apply-templates select="$f/cac:AccountingCustomerParty/cac:Party"/></div>
        </div>
        <table>
          <tr><th>Fatura No</th><td><xsl:value-of select="$f/cbc:ID"/></td>
              <th>Tarih</th><td><xsl:value-of select="$f/cbc:IssueDate"/></td></tr>
          <tr><th>Senaryo</th><td><xsl:value-of select="$f/cbc:ProfileID"/></td>
              <th>Tip</th><td><xsl:value-of select="$f/cbc:InvoiceTypeCode"/></td></tr>
          <tr><th>ETTN</th><td><xsl:value-of select="$f/cbc:UUID"/></td>
              <th>Para Birimi</th><td><xsl:value-of select="$f/cbc:DocumentCurrencyCode"/></td></tr>
        </table>
        <table>
          <tr><th>Sıra</th><th>Kod</th><th>Mal/Hizmet</th><th>Miktar</th><th>Birim Fiyat</th><th>KDV %</th><th>KDV</th><th>Tutar</th></tr>
          <xsl:for-each select="$f/cac:InvoiceLine">
            <tr>
              <td><xsl:value-of select="cbc:ID"/></td>
              <td><xsl:value-of select="cac:Item/cac:SellersItemIdentification/cbc:ID"/></td>
              <td><xsl:value-of select="cac:Item/cbc:Name"/></td>
              <td class="s"><xsl:value-of select="cbc:InvoicedQuantity"/>&#160;<xsl:value-of select="cbc:InvoicedQuantity/@unitCode"/></td>
              <td class="s"><xsl:value-of select="cac:Price/cbc:PriceAmount"/></td>
              <td class="s"><xsl:value-of select="cac:TaxTotal/cac:TaxSubtotal/cbc:Percent"/></td>
              <td class="s"><xsl:value-of select="cac:TaxTotal/cbc:TaxAmount"/></td>
              <td class="s"><xsl:value-of select="cbc:LineExtensionAmount"/></td>
            </tr>
          </xsl:for-each>
        </table>
        <table class="toplam">
          <xsl:for-each select="$f/cac:LegalMonetaryTotal/cbc:LineExtensionAmount">
            <tr><th>Mal/Hizmet Toplam Tutarı</th><td class="s"><xsl:value-of select="."/></td></tr>
          </xsl:for-each>
          <xsl:for-each select="$f/cac:LegalMonetaryTotal/cbc:AllowanceTotalAmount">
            <tr><th>Toplam İskonto</th><td class="s"><xsl:value-of select="."/></td></tr>
          </xsl:for-each>
          <xsl:for-each select="$f/cac:TaxTotal/cac:TaxSubtotal">
            <tr><th>Hesaplanan <xsl:value-of select="cac:TaxCategory/cac:TaxScheme/cbc:Name"/> (%<xsl:value-of select="cbc:Percent"/>)</th>
                <td class="s"><xsl:value-of select="cbc:TaxAmount"/></td></tr>
          </xsl:for-each>
          <xsl:for-each select="$f/cac:WithholdingTaxTotal/cac:TaxSubtotal">
            <tr><th>Tevkifat <xsl:value-of select="cac:TaxCategory/cac:TaxScheme/cbc:TaxTypeCode"/> (%<xsl:value-of select="cbc:Percent"/>)</th>
                <td class="s"><xsl:value-of select="cbc:TaxAmount"/></td></tr>
          </xsl:for-each>
          <xsl:for-each select="$f/cac:LegalMonetaryTotal/cbc:TaxInclusiveAmount">
            <tr><th>Vergiler Dahil Toplam Tutar</th><td class="s"><xsl:value-of select="."/></td></tr>
          </xsl:for-each>
          <xsl:for-each select="$f/cac:LegalMonetaryTotal/cbc:PayableRoundingAmount">
            <tr><th>Yuvarlama</th><td class="s"><xsl:value-of select="."/></td></tr>
          </xsl:for-each>
          <tr><th>Ödenecek Tutar</th><td class="s"><b><xsl:value-of select="$f/cac:LegalMonetaryTotal/cbc:PayableAmount"/></b></td></tr>
        </table>
        <xsl:for-each select="$f/cbc:Note">
          <p><xsl:value-of select="."/></p>
        </xsl:for-each>
      </body>
    </html>
  </xsl:template>

  <xsl:template match="cac:Party">
    <div><xsl:value-of select="normalize-space(concat(cac:PartyName/cbc:Name, ' ', cac:Person/cbc:FirstName, ' ', cac:Person/cbc:FamilyName))"/></div>
    <div><xsl:value-of select="cac:PostalAddress/cbc:StreetName"/>&#160;<xsl:value-of select="cac:PostalAddress/cbc:CitySubdivisionName"/>&#160;<xsl:value-of select="cac:PostalAddress/cbc:CityName"/></div>
    <div>Vergi Dairesi: <xsl:value-of select="cac:PartyTaxScheme/cac:TaxScheme/cbc:Name"/></div>
    <xsl:for-each select="cac:PartyIdentification/cbc:ID">
      <div><xsl:value-of select="@schemeID"/>: <xsl:value-of select="."/></div>
    </xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
