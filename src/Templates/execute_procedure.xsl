<?xml version="1.0" encoding="utf-8"?>
<!-- From a routine's parameters document: an EXEC of the routine with NULL for each parameter. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
	<xsl:template match="/*">EXEC [<xsl:value-of select="@name" disable-output-escaping="yes"/>]<xsl:for-each select="parameter"><xsl:if test="position()>1">,</xsl:if> NULL</xsl:for-each></xsl:template>
</xsl:stylesheet>
