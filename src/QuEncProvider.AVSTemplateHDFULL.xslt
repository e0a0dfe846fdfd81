<?xml version="1.0"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text"/>
  <xsl:template match="/">
    <xsl:for-each select="*/XMLEncoderData[1]"># 1080 lines, full width
AVISource("<xsl:value-of select="AVIFile"/>")
ConvertToYV12(<xsl:if test="IsProgressive = 'false'">interlaced=true</xsl:if>)
</xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
