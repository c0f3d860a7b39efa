<?xml version="1.0" encoding="UTF-8"?>
<!-- STAND-IN for the XRechnung visualization, second pass: renders the intermediate invoice.xr as
     HTML, with labels in the language of the lang parameter (de, else en). -->
<xsl:stylesheet version="2.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:xr="urn:bcagent:standin:xr" exclude-result-prefixes="xr">
  <xsl:param name="lang" select="'de'"/>
  <xsl:output method="html" version="5.0" encoding="UTF-8"/>
  <xsl:variable name="de" select="$lang = 'de'"/>
  <xsl:function name="xr:label">
    <xsl:param name="de" as="xs:boolean" xmlns:xs="http://www.w3.org/2001/XMLSchema"/>
    <xsl:param name="german"/>
    <xsl:param name="english"/>
    <xsl:value-of select="if ($de) then $german else $english"/>
  </xsl:function>
  <xsl:template match="/xr:invoice">
    <html lang="{if ($de) then 'de' else 'en'}">
      <head>
        <meta charset="utf-8"/>
        <title><xsl:value-of select="xr:label($de, 'Rechnung', 'Invoice')"/>&#160;<xsl:value-of select="xr:number"/></title>
      </head>
      <body>
        <h1>
          <xsl:value-of select="if (@kind = 'creditNote') then xr:label($de, 'Gutschrift', 'Credit note') else xr:label($de, 'Rechnung', 'Invoice')"/>
          <xsl:text> </xsl:text><xsl:value-of select="xr:number"/>
        </h1>
        <table>
          <tr><th><xsl:value-of select="xr:label($de, 'Rechnungsdatum', 'Issue date')"/></th><td><xsl:value-of select="xr:issueDate"/></td></tr>
          <tr><th><xsl:value-of select="xr:label($de, 'Verkaeufer', 'Seller')"/></th><td><xsl:value-of select="xr:seller"/></td></tr>
          <tr><th><xsl:value-of select="xr:label($de, 'Kaeufer', 'Buyer')"/></th><td><xsl:value-of select="xr:buyer"/></td></tr>
        </table>
        <table>
          <tr>
            <th><xsl:value-of select="xr:label($de, 'Pos.', 'Line')"/></th>
            <th><xsl:value-of select="xr:label($de, 'Artikel', 'Item')"/></th>
            <th><xsl:value-of select="xr:label($de, 'Menge', 'Quantity')"/></th>
            <th><xsl:value-of select="xr:label($de, 'Betrag', 'Amount')"/></th>
          </tr>
          <xsl:for-each select="xr:line">
            <tr><td><xsl:value-of select="xr:id"/></td><td><xsl:value-of select="xr:name"/></td><td><xsl:value-of select="xr:quantity"/></td><td><xsl:value-of select="xr:amount"/></td></tr>
          </xsl:for-each>
        </table>
        <p><xsl:value-of select="xr:label($de, 'Gesamtbetrag', 'Total')"/>: <xsl:value-of select="xr:total"/>&#160;<xsl:value-of select="xr:currency"/></p>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
