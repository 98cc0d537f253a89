<?xml version="1.0" encoding="UTF-8"?>
<!-- Lays an invoice out the way CreatePDF.addBreakPages pages it: the product rows in tbody.prds,
     the page counter in p#countPage, and the signer blocks, shown on the last page only, in
     div.fl-l, div.fl-r and span.hide. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="UTF-8"/>
  <xsl:template match="/Invoice">
    <html>
      <head>
        <title>Hoa don <xsl:value-of select="Content/InvoiceNo"/></title>
        <style>
          table { width: 100%; border-collapse: collapse; }
          th, td { border: 1px solid #000; padding: 2px 6px; }
          .fl-l { float: left; width: 40%; }
          .fl-r { float: right; width: 40%; }
        </style>
      </head>
      <body>
        <div id="printView">
          <div class="VATTEMP">
            <div>
              <h2>HOA DON GIA TRI GIA TANG</h2>
              <p>So <xsl:value-of select="Content/InvoiceNo"/>, ngay <xsl:value-of select="Content/Date"/></p>
              <p>Ben ban: <xsl:value-of select="Content/Seller"/>. Ben mua: <xsl:value-of select="Content/Buyer"/></p>
              <p id="countPage"></p>
            </div>
            <table>
              <thead>
                <tr><th>STT</th><th>Ten hang</th><th>So luong</th><th>Don gia</th><th>Thanh tien</th></tr>
              </thead>
              <tbody class="prds">
                <xsl:for-each select="Content/Products/Product">
                  <tr class="data">
                    <td><xsl:value-of select="No"/></td>
                    <td><xsl:value-of select="Name"/></td>
                    <td><xsl:value-of select="Quantity"/></td>
                    <td><xsl:value-of select="Price"/></td>
                    <td><xsl:value-of select="Amount"/></td>
                  </tr>
                </xsl:for-each>
              </tbody>
            </table>
            <p>Tong cong: <xsl:value-of select="Content/Total"/></p>
            <div class="fl-l">
              <p>Nguoi mua hang: <xsl:value-of select="CNCus"/></p>
              <xsl:if test="ImgCus"><img src="data:image/png;base64,{ImgCus}"/></xsl:if>
            </div>
            <div class="fl-r">
              <p>Nguoi ban hang: <xsl:value-of select="CNCom"/></p>
              <img src="data:image/png;base64,{ImgCom}"/>
            </div>
            <span class="hide"><img src="data:image/png;base64,{qrCodeData}"/></span>
          </div>
        </div>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
