<?xml version="1.0" encoding="utf-8"?>
<!-- The Visual Basic edition of table_CSharp.xsl. Names are qualified in full, since one-file
     output puts several namespaces in a file and Imports must stand at its top. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
	<xsl:import href="map.xsl"/>
	<xsl:param name="db_name"/>
	<xsl:param name="use_mapping">0</xsl:param>

	<xsl:template match="/table"><xsl:variable name="code">
Namespace <xsl:value-of select="$db_name"/>
<xsl:if test="$use_mapping!='1'">
	&lt;System.Data.DLinq.Table(Name:="<xsl:value-of select="@name"/>")&gt; _</xsl:if>
	Partial Public Class <xsl:value-of select="@friendly_name"/>
<xsl:for-each select="column">
		Private _<xsl:value-of select="@column_friendly_name"/> As <xsl:call-template name="type"/>
<xsl:if test="$use_mapping!='1'">
		&lt;System.Data.DLinq.Column(Name:="<xsl:value-of select="@column_name"/>", Storage:="_<xsl:value-of select="@column_friendly_name"/>", DBType:="<xsl:call-template name="db_type"/>"<xsl:if test="@constraint_type='PRIMARY KEY'">, Id:=True</xsl:if><xsl:if test="@identity='1'">, AutoGen:=True</xsl:if>)&gt; _</xsl:if>
		Public Property <xsl:value-of select="@column_friendly_name"/>() As <xsl:call-template name="type"/>
			Get
				Return _<xsl:value-of select="@column_friendly_name"/>
			End Get
			Set(ByVal value As <xsl:call-template name="type"/>)
				_<xsl:value-of select="@column_friendly_name"/> = value
			End Set
		End Property
</xsl:for-each>	End Class
End Namespace
</xsl:variable><xsl:value-of select="$code" disable-output-escaping="yes"/></xsl:template>

	<!-- The CLR type of a SQL Server type; a value type is nullable where the column is. -->
	<xsl:template name="type">
		<xsl:param name="nullable" select="@is_nullable='YES'"/>
		<xsl:variable name="t" select="substring-before(substring-after('|bigint:Long|int:Integer|smallint:Short|tinyint:Byte|bit:Boolean|decimal:Decimal|numeric:Decimal|money:Decimal|smallmoney:Decimal|float:Double|real:Single|datetime:Date|smalldatetime:Date|date:Date|datetime2:Date|uniqueidentifier:Guid|binary:Byte()|varbinary:Byte()|image:Byte()|timestamp:Byte()|',concat('|',@data_type,':')),'|')"/>
		<xsl:choose>
			<xsl:when test="$t=''">String</xsl:when>
			<xsl:when test="$nullable and $t!='Byte()'">Nullable(Of <xsl:value-of select="$t"/>)</xsl:when>
			<xsl:otherwise><xsl:value-of select="$t"/></xsl:otherwise>
		</xsl:choose>
	</xsl:template>
</xsl:stylesheet>
