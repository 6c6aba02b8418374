<?xml version="1.0" encoding="utf-8"?>
<!-- A DLinq entity class from a table document: a table, a view, or the rowset of a procedure or a
     table function. Without mapping attributes when use_mapping is 1 (the XML map holds them).
     The code is built in a variable and written unescaped, since DBHelper.Transform writes
     through an XmlTextWriter. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
	<xsl:import href="map.xsl"/>
	<xsl:param name="db_name"/>
	<xsl:param name="use_mapping">0</xsl:param>

	<xsl:template match="/table"><xsl:variable name="code">
namespace <xsl:value-of select="$db_name"/>
{
	using System;
	using System.Data.DLinq;
<xsl:if test="$use_mapping!='1'">
	[Table(Name="<xsl:value-of select="@name"/>")]</xsl:if>
	public partial class <xsl:value-of select="@friendly_name"/>
	{<xsl:for-each select="column">
		private <xsl:call-template name="type"/> _<xsl:value-of select="@column_friendly_name"/>;
<xsl:if test="$use_mapping!='1'">
		[Column(Name="<xsl:value-of select="@column_name"/>", Storage="_<xsl:value-of select="@column_friendly_name"/>", DBType="<xsl:call-template name="db_type"/>"<xsl:if test="@constraint_type='PRIMARY KEY'">, Id=true</xsl:if><xsl:if test="@identity='1'">, AutoGen=true</xsl:if>)]</xsl:if>
		public <xsl:call-template name="type"/><xsl:value-of select="concat(' ',@column_friendly_name)"/>
		{
			get { return _<xsl:value-of select="@column_friendly_name"/>; }
			set { _<xsl:value-of select="@column_friendly_name"/> = value; }
		}
</xsl:for-each>	}
}
</xsl:variable><xsl:value-of select="$code" disable-output-escaping="yes"/></xsl:template>

	<!-- The CLR type of a SQL Server type; a value type is nullable where the column is. -->
	<xsl:template name="type">
		<xsl:param name="nullable" select="@is_nullable='YES'"/>
		<xsl:variable name="t" select="substring-before(substring-after('|bigint:long|int:int|smallint:short|tinyint:byte|bit:bool|decimal:decimal|numeric:decimal|money:decimal|smallmoney:decimal|float:double|real:float|datetime:DateTime|smalldatetime:DateTime|date:DateTime|datetime2:DateTime|uniqueidentifier:Guid|binary:byte[]|varbinary:byte[]|image:byte[]|timestamp:byte[]|',concat('|',@data_type,':')),'|')"/>
		<xsl:choose>
			<xsl:when test="$t=''">string</xsl:when>
			<xsl:when test="$nullable and $t!='byte[]'"><xsl:value-of select="$t"/>?</xsl:when>
			<xsl:otherwise><xsl:value-of select="$t"/></xsl:otherwise>
		</xsl:choose>
	</xsl:template>
</xsl:stylesheet>
