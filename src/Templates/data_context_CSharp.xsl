<?xml version="1.0" encoding="utf-8"?>
<!-- The data context from the dbobjects document: a table member per table and view, a method per
     procedure and function. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
	<xsl:import href="table_CSharp.xsl"/>
	<xsl:param name="db_name"/>
	<xsl:param name="use_mapping">0</xsl:param>

	<xsl:template match="/dbobjects"><xsl:variable name="code">
namespace <xsl:value-of select="$db_name"/>
{
	using System;
	using System.Data.DLinq;
	using System.Query;
	using System.Reflection;

	public partial class <xsl:value-of select="$db_name"/>DataContext : DataContext
	{
		public <xsl:value-of select="$db_name"/>DataContext(string connection) : base(connection)
		{
		}
<xsl:for-each select="dbobject[@type='BaseTable' or @type='View']">
		public Table&lt;<xsl:value-of select="@friendly_name"/>&gt; <xsl:value-of select="@friendly_name"/>
		{
			get { return this.GetTable&lt;<xsl:value-of select="@friendly_name"/>&gt;(); }
		}
</xsl:for-each><xsl:apply-templates select="dbobject[@type='Procedure' or @type='Function']"/>	}
}
</xsl:variable><xsl:value-of select="$code" disable-output-escaping="yes"/></xsl:template>

	<xsl:template match="dbobject[@procedure_type='Rowset']">
		[StoredProcedure(Name="<xsl:value-of select="@name"/>")]
		public StoredProcedureResult&lt;<xsl:value-of select="@friendly_name"/>Rowset&gt; <xsl:value-of select="@friendly_name"/>(<xsl:call-template name="parameters"/>)
		{
			return this.ExecuteStoredProcedure&lt;<xsl:value-of select="@friendly_name"/>Rowset&gt;((MethodInfo)MethodInfo.GetCurrentMethod()<xsl:call-template name="arguments"/>);
		}
</xsl:template>

	<xsl:template match="dbobject[@procedure_type='ReturnValue']">
		[StoredProcedure(Name="<xsl:value-of select="@name"/>")]
		public int <xsl:value-of select="@friendly_name"/>(<xsl:call-template name="parameters"/>)
		{
			return this.ExecuteStoredProcedure((MethodInfo)MethodInfo.GetCurrentMethod()<xsl:call-template name="arguments"/>).ReturnValue.Value;
		}
</xsl:template>

	<xsl:template match="dbobject[starts-with(@procedure_type,'UnableToHandle')]">
		// <xsl:value-of select="@name"/>: <xsl:value-of select="@procedure_type"/>, its result could not be read, so no method is generated for it.
</xsl:template>

	<xsl:template match="dbobject[@type='Function']">
		<xsl:variable name="type"><xsl:choose>
			<xsl:when test="@data_type='TABLE'">IQueryable&lt;<xsl:value-of select="@friendly_name"/>Rowset&gt;</xsl:when>
			<xsl:otherwise><xsl:call-template name="type"><xsl:with-param name="nullable" select="true()"/></xsl:call-template></xsl:otherwise>
		</xsl:choose></xsl:variable>
		[Function(Name="<xsl:value-of select="@name"/>")]
		public <xsl:value-of select="concat($type,' ',@friendly_name)"/>(<xsl:call-template name="parameters"/>)
		{
			return this.ExecuteMethodCall&lt;<xsl:value-of select="$type"/>&gt;(this, (MethodInfo)MethodInfo.GetCurrentMethod()<xsl:call-template name="arguments"/>);
		}
</xsl:template>

	<xsl:template name="parameters"><xsl:for-each select="parameter"><xsl:if test="position()>1">, </xsl:if><xsl:call-template name="type"><xsl:with-param name="nullable" select="true()"/></xsl:call-template><xsl:value-of select="concat(' ',@parameter_friendly_name)"/></xsl:for-each></xsl:template>

	<xsl:template name="arguments"><xsl:for-each select="parameter">, <xsl:value-of select="@parameter_friendly_name"/></xsl:for-each></xsl:template>
</xsl:stylesheet>
