<?xml version="1.0" encoding="utf-8"?>
<!-- The XML map of the database's tables, types and columns, from the dbobjects document, for
     DLinq's XML mapping source. The table templates import it for db_type. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
	<xsl:param name="db_name"/>
	<xsl:param name="use_mapping">0</xsl:param>

	<xsl:template match="/dbobjects">
		<Database Name="{$db_name}">
			<xsl:for-each select="dbobject[@type='BaseTable' or @type='View']">
				<Table Name="{@name}">
					<Type Name="{$db_name}.{@friendly_name}">
						<xsl:for-each select="column">
							<Column Name="{@column_name}" Member="{@column_friendly_name}" Storage="_{@column_friendly_name}">
								<xsl:attribute name="DBType"><xsl:call-template name="db_type"/></xsl:attribute>
								<xsl:if test="@constraint_type='PRIMARY KEY'"><xsl:attribute name="Id">true</xsl:attribute></xsl:if>
								<xsl:if test="@identity='1'"><xsl:attribute name="AutoGen">true</xsl:attribute></xsl:if>
							</Column>
						</xsl:for-each>
					</Type>
				</Table>
			</xsl:for-each>
		</Database>
	</xsl:template>

	<!-- The column's database type, for example "nvarchar(50) NOT NULL" or "int NOT NULL IDENTITY". -->
	<xsl:template name="db_type">
		<xsl:value-of select="@data_type"/>
		<xsl:if test="contains(@data_type,'char') or contains(@data_type,'binary')">(<xsl:choose>
			<xsl:when test="@character_maximum_length=-1">max</xsl:when>
			<xsl:otherwise><xsl:value-of select="@character_maximum_length"/></xsl:otherwise>
		</xsl:choose>)</xsl:if>
		<xsl:if test="@data_type='decimal' or @data_type='numeric'">(<xsl:value-of select="@numeric_precision"/>,<xsl:value-of select="@numeric_scale"/>)</xsl:if>
		<xsl:if test="@is_nullable!='YES'"> NOT NULL</xsl:if>
		<xsl:if test="@identity='1'"> IDENTITY</xsl:if>
	</xsl:template>
</xsl:stylesheet>
