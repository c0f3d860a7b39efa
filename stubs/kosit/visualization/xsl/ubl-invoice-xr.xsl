<?xml version="1.0" encoding="UTF-8"?>
<!-- STAND-IN for the XRechnung visualization, first pass: maps the main fields of a UBL Invoice into the
     intermediate invoice.xr that xrechnung-html.xsl renders. -->
<xsl:stylesheet version="2.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:ubl="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2"
    xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2"
    xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2"
    xmlns:xr="urn:bcagent:standin:xr" exclude-result-prefixes="ubl cbc cac">
  <xsl:output method="xml" indent="yes"/>
  <xsl:template match="/ubl:Invoice">
    <xr:invoice kind="invoice">
      <xr:number><xsl:value-of select="cbc:ID"/></xr:number>
      <xr:issueDate><xsl:value-of select="cbc:IssueDate"/></xr:issueDate>
      <xr:currency><xsl:value-of select="cbc:DocumentCurrencyCode"/></xr:currency>
      <xr:seller><xsl:value-of select="(cac:AccountingSupplierParty/cac:Party/cac:PartyLegalEntity/cbc:RegistrationName, cac:AccountingSupplierParty/cac:Party/cac:PartyName/cbc:Name)[1]"/></xr:seller>
      <xr:buyer><xsl:value-of select="(cac:AccountingCustomerParty/cac:Party/cac:PartyLegalEntity/cbc:RegistrationName, cac:AccountingCustomerParty/cac:Party/cac:PartyName/cbc:Name)[1]"/></xr:buyer>
      <xsl:for-each select="cac:InvoiceLine">
        <xr:line>
          <xr:id><xsl:value-of select="cbc:ID"/></xr:id>
          <xr:name><xsl:value-of select="cac:Item/cbc:Name"/></xr:name>
          <xr:quantity><xsl:value-of select="cbc:InvoicedQuantity"/></xr:quantity>
          <xr:amount><xsl:value-of select="cbc:LineExtensionAmount"/></xr:amount>
        </xr:line>
      </xsl:for-each>
      <xr:total><xsl:value-of select="cac:LegalMonetaryTotal/cbc:PayableAmount"/></xr:total>
    </xr:invoice>
  </xsl:template>
</xsl:stylesheet>
