<?xml version="1.0" encoding="UTF-8"?>
<!-- STAND-IN for the XRechnung visualization, first pass: maps the main fields of a CII invoice
     into the intermediate invoice.xr that xrechnung-html.xsl renders. -->
<xsl:stylesheet version="2.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:rsm="urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100"
    xmlns:ram="urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100"
    xmlns:udt="urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100"
    xmlns:xr="urn:bcagent:standin:xr" exclude-result-prefixes="rsm ram udt">
  <xsl:output method="xml" indent="yes"/>
  <xsl:template match="/rsm:CrossIndustryInvoice">
    <xsl:variable name="transaction" select="rsm:SupplyChainTradeTransaction"/>
    <xr:invoice kind="invoice">
      <xr:number><xsl:value-of select="rsm:ExchangedDocument/ram:ID"/></xr:number>
      <xr:issueDate><xsl:value-of select="rsm:ExchangedDocument/ram:IssueDateTime/udt:DateTimeString"/></xr:issueDate>
      <xr:currency><xsl:value-of select="$transaction/ram:ApplicableHeaderTradeSettlement/ram:InvoiceCurrencyCode"/></xr:currency>
      <xr:seller><xsl:value-of select="$transaction/ram:ApplicableHeaderTradeAgreement/ram:SellerTradeParty/ram:Name"/></xr:seller>
      <xr:buyer><xsl:value-of select="$transaction/ram:ApplicableHeaderTradeAgreement/ram:BuyerTradeParty/ram:Name"/></xr:buyer>
      <xsl:for-each select="$transaction/ram:IncludedSupplyChainTradeLineItem">
        <xr:line>
          <xr:id><xsl:value-of select="ram:AssociatedDocumentLineDocument/ram:LineID"/></xr:id>
          <xr:name><xsl:value-of select="ram:SpecifiedTradeProduct/ram:Name"/></xr:name>
          <xr:quantity><xsl:value-of select="ram:SpecifiedLineTradeDelivery/ram:BilledQuantity"/></xr:quantity>
          <xr:amount><xsl:value-of select="ram:SpecifiedLineTradeSettlement/ram:SpecifiedTradeSettlementLineMonetarySummation/ram:LineTotalAmount"/></xr:amount>
        </xr:line>
      </xsl:for-each>
      <xr:total><xsl:value-of select="$transaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:DuePayableAmount"/></xr:total>
    </xr:invoice>
  </xsl:template>
</xsl:stylesheet>
