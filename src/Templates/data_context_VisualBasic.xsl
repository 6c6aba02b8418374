<?xml version="1.0" encoding="utf-8"?>
<!-- The Visual Basic edition of data_context_CSharp.xsl. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
	<xsl:import href="table_VisualBasic.xsl"/>
	<xsl:param name="db_name"/>
	<xsl:param name="use_mapping">0</xsl:param>

	<xsl:template match="/dbobjects"><xsl:variable name="code">
Namespace <xsl:value-of select="$db_name"/>
	Partial Public Class <xsl:value-of select="$db_name"/>DataContext
		Inherits System.Data.DLinq.DataContext

		Public Sub New(ByVal connection As String)
			MyBase.New(connection)
		End Sub
<xsl:for-each select="dbobject[@type='BaseTable' or @type='View']">
		Public ReadOnly Property <xsl:value-of select="@friendly_name"/>() As System.Data.DLinq.Table(Of <xsl:value-of select="concat($db_name,'.',@friendly_name)"/>)
			Get
				Return Me.GetTable(Of <xsl:value-of select="concat($db_name,'.',@friendly_name)"/>)()
			End Get
		End Property
</xsl:for-each><xsl:apply-templates select="dbobject[@type='Procedure' or @type='Function']"/>	End Class
End Namespace
</xsl:variable><xsl:value-of select="$code" disable-output-escaping="yes"/></xsl:template>

	<xsl:template match="dbobject[@procedure_type='Rowset']">
		&lt;System.Data.DLinq.StoredProcedure(Name:="<xsl:value-of select="@name"/>")&gt; _
		Public Function <xsl:value-of select="@friendly_name"/>(<xsl:call-template name="parameters"/>) As System.Data.DLinq.StoredProcedureResult(Of <xsl:value-of select="@friendly_name"/>Rowset)
			Return Me.ExecuteStoredProcedure(Of <xsl:value-of select="@friendly_name"/>Rowset)(CType(System.Reflection.MethodInfo.GetCurrentMethod(), System.Reflection.MethodInfo)<xsl:call-template name="arguments"/>)
		End Function
</xsl:template>

	<xsl:template match="dbobject[@procedure_type='ReturnValue']">
		&lt;System.Data.DLinq.StoredProcedure(Name:="<xsl:value-of select="@name"/>")&gt; _
		Public Function <xsl:value-of select="@friendly_name"/>(<xsl:call-template name="parameters"/>) As Integer
			Return Me.ExecuteStoredProcedure(CType(System.Reflection.MethodInfo.GetCurrentMethod(), System.Reflection.MethodInfo)<xsl:call-template name="arguments"/>).ReturnValue.Value
		End Function
</xsl:template>

	<xsl:template match="dbobject[starts-with(@procedure_type,'UnableToHandle')]">
		' <xsl:value-of select="@name"/>: <xsl:value-of select="@procedure_type"/>, its result could not be read, so no method is generated for it.
</xsl:template>

	<xsl:template match="dbobject[@type='Function']">
		<xsl:variable name="type"><xsl:choose>
			<xsl:when test="@data_type='TABLE'">System.Query.IQueryable(Of <xsl:value-of select="@friendly_name"/>Rowset)</xsl:when>
			<xsl:otherwise><xsl:call-template name="type"><xsl:with-param name="nullable" select="true()"/></xsl:call-template></xsl:otherwise>
		</xsl:choose></xsl:variable>
		&lt;System.Data.DLinq.Function(Name:="<xsl:value-of select="@name"/>")&gt; _
		Public Function <xsl:value-of select="@friendly_name"/>(<xsl:call-template name="parameters"/>) As <xsl:value-of select="$type"/>
			Return Me.ExecuteMethodCall(Of <xsl:value-of select="$type"/>)(Me, CType(System.Reflection.MethodInfo.GetCurrentMethod(), System.Reflection.MethodInfo)<xsl:call-template name="arguments"/>)
		End Function
</xsl:template>

	<xsl:template name="parameters"><xsl:for-each select="parameter"><xsl:if test="position()>1">, </xsl:if>ByVal <xsl:value-of select="@parameter_friendly_name"/> As <xsl:call-template name="type"><xsl:with-param name="nullable" select="true()"/></xsl:call-template></xsl:for-each></xsl:template>

	<xsl:template name="arguments"><xsl:for-each select="parameter">, <xsl:value-of select="@parameter_friendly_name"/></xsl:for-each></xsl:template>
</xsl:stylesheet>
