/*
 * Reads SQL Server metadata over one shared connection and renders XSLT templates over XML.
 * Callers open the connection first, then fetch object lists or per-object XML from stored
 * procedures, each loaded from its first element. Templates get parameters written into their
 * top-level xsl:param elements, then Transform applies them, returning text or an errors document.
 * GetProcedureType runs a generated statement in schema-only mode on its own connection to learn a
 * procedure's result columns.
 */
namespace DLinqEntityGenerator
{
	using System;
	using System.IO;
	using System.Xml;
	using System.Xml.Xsl;
	using System.Data;        // Use ADO.NET namespace.
	using System.Data.SqlClient; // Use SQL Server .NET Data Provider
	using System.Xml.XPath;
	using System.Collections;
	using System.Security;

	public class DBHelper
	{
		/// <summary>
		/// Null until OpenConnection runs, so CloseConnection and the query methods need
		/// OpenConnection first.
		/// </summary>
		SqlConnection sql_cnn;
		string cnnString;
										 		
		public DBHelper(string cnnString)
		{
			this.cnnString=cnnString;
		}

		public void OpenConnection()
		{
			sql_cnn=new SqlConnection(cnnString);
			sql_cnn.Open();
		}

		public void CloseConnection()
		{
			sql_cnn.Close();
		}

		public bool IsConnectionOpen
		{
			get
			{
				// False before OpenConnection, so a finally block can test this without a null
				// check.
				if (sql_cnn==null) return false;
				return sql_cnn.State==ConnectionState.Open;
			}
		}
			
		public DataTable GetTables()
		{
			DataTable oDataTable=new DataTable("TABLES");
			// Fill opens the shared connection if it is closed and restores its state afterwards.
			SqlDataAdapter oDataAdapter=new SqlDataAdapter("SELECT * FROM vwGetTables",sql_cnn);
			oDataAdapter.Fill(oDataTable);
			return oDataTable;
		}

		public DataTable GetViews()
		{
			DataTable oDataTable=new DataTable("VIEWS");
			SqlDataAdapter oDataAdapter=new SqlDataAdapter("SELECT * FROM vwGetViews",sql_cnn);
			oDataAdapter.Fill(oDataTable);
			return oDataTable;
		}

		public DataTable GetProcedures()
		{
			DataTable oDataTable=new DataTable("PROCEDURES");
			SqlDataAdapter oDataAdapter=new SqlDataAdapter("SELECT * FROM vwGetProcedures",sql_cnn);
			oDataAdapter.Fill(oDataTable);
			return oDataTable;
		}

		public DataTable GetFunctions()
		{
			DataTable oDataTable=new DataTable("FUNCTIONS");
			SqlDataAdapter oDataAdapter=new SqlDataAdapter("SELECT * FROM vwGetFunctions",sql_cnn);
			oDataAdapter.Fill(oDataTable);
			return oDataTable;
		}

			
		/// <summary>
		/// Loads the XSL file and, for each entry, overwrites the text of the top-level xsl:param
		/// with that name, which becomes its default value. Entries with no matching param are
		/// skipped. Example: db_name = Sales turns the db_name param's content into the text Sales.
		/// </summary>
		public XmlDocument SetXslDocumentParameters(string xslTemplatePath, Hashtable htParameters)
		{
			XmlDocument docXslTemplate=new XmlDocument();
			// The XPath below uses the xsl prefix, so it must be bound in this manager.
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(docXslTemplate.NameTable);
			
			nsmgr.AddNamespace("xsl", "http://www.w3.org/1999/XSL/Transform");
			
			docXslTemplate.Load(xslTemplatePath);
	
			foreach (DictionaryEntry o in htParameters)
			{
				XmlNode n=docXslTemplate.SelectSingleNode("/xsl:stylesheet/xsl:param[@name='" + o.Key + "']",nsmgr);
				if (n!=null)
				{
					n.InnerText=o.Value.ToString();
				}
			}

			return docXslTemplate;
		}

		/// <summary>
		/// Compiles the template and writes the result through an indented XML writer into a
		/// string. Any failure in compiling or running is returned as an errors string with one
		/// error element per exception in the inner-exception chain, so callers get text, not an
		/// exception.
		/// </summary>
		public string Transform(XmlReader xmlRdr, XmlDocument xslTemplateDoc)
		{
			string s=string.Empty;
			try
			{
				XmlUrlResolver res = new XmlUrlResolver();
				
				XslCompiledTransform oTransform=new XslCompiledTransform();
				oTransform.Load(xslTemplateDoc,null,res);
                
				TextWriter outStream=new StringWriter();
				XmlTextWriter writer = new XmlTextWriter(outStream);
				writer.Formatting = Formatting.Indented;

				oTransform.Transform(xmlRdr,writer);
				s=outStream.ToString();
			}
			catch(Exception ex)
			{
				s="<errors>";
				for (Exception iEx=ex;iEx!=null;iEx=iEx.InnerException)
				{
					s+="<error>";
					s+=iEx.Message;
					s+="</error>";
				}
				s+="</errors>";
			}
			
			return s;
		}

		public string Transform(XmlDocument xmlDoc, XmlDocument xslTemplateDoc)
		{
			return Transform(new XmlNodeReader(xmlDoc),xslTemplateDoc);
		}

		public string Transform(XmlDocument xmlDoc, string xslTemplatePath)
		{
			XmlDocument xslTemplateDoc=new XmlDocument();
			xslTemplateDoc.Load(xslTemplatePath);
			return Transform(xmlDoc,xslTemplateDoc);
		}

		
		/// <summary>
		/// Runs GetTableColumnsXML for one table or view and loads its first XML element into a new
		/// document; a null name is sent as an empty string.
		/// </summary>
		public XmlDocument GetTableColumns(string tableName)
		{
			XmlReader xmlRdr=null;
			
			XmlDocument xmlTable=new XmlDocument();

			try {
				string strCommandText="EXEC GetTableColumnsXML @name";
				SqlCommand sql_cmd=new SqlCommand(strCommandText,sql_cnn);
				sql_cmd.Parameters.AddWithValue("@name",tableName ?? string.Empty);

				xmlRdr=sql_cmd.ExecuteXmlReader();
				
				// Read moves onto the first node so ReadOuterXml returns that element with its
				// content; later sibling elements are not loaded.
				xmlRdr.Read();

				xmlTable.LoadXml(xmlRdr.ReadOuterXml());
				
			}
			finally
			{
				// Closing the reader frees the shared connection for the next command.
				if (xmlRdr!=null)
				{
					xmlRdr.Close();
				}
			}
			return xmlTable;

		}

		public XmlDocument GetRoutineParameters(string routineName)
		{
			XmlReader xmlRdr=null;
			
			XmlDocument xmlTable=new XmlDocument();

			try {
				string strCommandText="EXEC GetRoutineParametersXML @name";
				SqlCommand sql_cmd=new SqlCommand(strCommandText,sql_cnn);
				sql_cmd.Parameters.AddWithValue("@name",routineName ?? string.Empty);

				xmlRdr=sql_cmd.ExecuteXmlReader();
				
				xmlRdr.Read();

				xmlTable.LoadXml(xmlRdr.ReadOuterXml());
				
			}
			finally
			{
				if (xmlRdr!=null)
				{
					xmlRdr.Close();
				}
			}
			return xmlTable;

		}

		public XmlDocument GetFunctionColumns(string functionName)
		{
			XmlReader xmlRdr=null;
			
			XmlDocument xmlTable=new XmlDocument();

			try {
				string strCommandText="EXEC GetFunctionColumnsXML @name";
				SqlCommand sql_cmd=new SqlCommand(strCommandText,sql_cnn);
				sql_cmd.Parameters.AddWithValue("@name",functionName ?? string.Empty);

				xmlRdr=sql_cmd.ExecuteXmlReader();
				
				xmlRdr.Read();

				xmlTable.LoadXml(xmlRdr.ReadOuterXml());
				
			}
			finally
			{
				if (xmlRdr!=null)
				{
					xmlRdr.Close();
				}
			}

			return xmlTable;

		}

		/// <summary>
		/// Builds an identifier: leading digits become x, ASCII letters and digits are kept, and
		/// any other character is dropped and upper-cases the next kept one. Example: '1st
		/// order_line' becomes 'xstOrderLine'; an empty name gives an empty result.
		/// </summary>
		public static string CreateFriendlyName(string name)
		{
			string oldName=name,newName=string.Empty;
			int i,j,c;

			bool bNextCharIsToUpper=false;

			//Replace leading digits with 'x'
			for(i=0,j=oldName.Length; i<j && char.IsDigit(oldName[i]);oldName=oldName.Remove(i,1),oldName=oldName.Insert(i,"x"),i++);
			// j still holds the original length, which the x replacement leaves unchanged.
			i=0;

			//Convert name to friendly name
			for(;i<j;i++)
			{
				c=oldName[i];
				//alpha (A-Z)
				if ( (c>=65 && c<=90))
				{
					if (bNextCharIsToUpper)
					{
						newName+=oldName[i].ToString().ToUpper();
						bNextCharIsToUpper=false;
					}
					else
						newName+=oldName[i];
				}
				//alpha (a-z)
				else if ( (c>=97 && c<=122))
				{
					if (bNextCharIsToUpper)
					{
						newName+=oldName[i].ToString().ToUpper();
						bNextCharIsToUpper=false;
					}
					else
						newName+=oldName[i];
				}
				//decimal digit (0-9)
				else if ( (c>=48 && c<=57))
				{
					if (bNextCharIsToUpper)
					{
						// Digits do not change under ToUpper but still clear the flag, so 'a_1b'
						// gives 'a1b'.
						newName+=oldName[i].ToString().ToUpper();
						bNextCharIsToUpper=false;
					}
					else
						newName+=oldName[i];
				}
				else
				{
					// Non-ASCII letters also land here and are dropped.
					bNextCharIsToUpper=true;
				}
			}
			return newName;
		}

		/// <summary>
		/// Turns the parameter document into a statement with the given template and runs it with
		/// SchemaOnly, so only column metadata returns. Columns yield Rowset plus a column
		/// document; none yield ReturnValue; SQL errors give UnableToHandleSQL and other failures
		/// UnableToHandleOther, with details in strErrors and a null document.
		/// </summary>
		public ProcedureTypes GetProcedureType(string procedureName, XmlDocument parametersDoc,string xslExecuteProcTemplatePath, out XmlDocument rowsetMetaDataDoc, out string strErrors)
		{
			string executeProcedureStatement=string.Empty;
			strErrors=string.Empty;
			SqlCommand cmd=null;
			try
			{
				executeProcedureStatement=Transform(parametersDoc,xslExecuteProcTemplatePath);

				cmd=new SqlCommand(executeProcedureStatement);
				// A separate connection from the same string, leaving the shared one untouched;
				// finally closes it.
				cmd.Connection=new SqlConnection(cnnString);
				cmd.Connection.Open();
				

				SqlDataReader dr=cmd.ExecuteReader(CommandBehavior.SchemaOnly);
				if (dr.FieldCount > 0)
				{
 					rowsetMetaDataDoc=new XmlDocument();
					// Connect feeds this document to the table template, so it has a table root.
					// Example: 'get orders' gives name 'get ordersRowset' and friendly_name
					// 'getOrdersRowset'.
					rowsetMetaDataDoc.LoadXml("<table name=\"" + SecurityElement.Escape(procedureName) + "Rowset\" friendly_name=\"" + CreateFriendlyName(procedureName) + "Rowset\"></table>");

					DataTable dt=dr.GetSchemaTable();

 					foreach (DataRow row in dt.Rows) 
					{
						XmlElement e=rowsetMetaDataDoc.CreateElement("column");
						
						// Each schema-table row becomes one column element; attributes with no
						// schema-table counterpart are set empty.
						e.SetAttribute("column_name" , row["ColumnName"].ToString());
						e.SetAttribute("column_friendly_name" , CreateFriendlyName(row["ColumnName"].ToString()));
						e.SetAttribute("ordinal_position" , row["ColumnOrdinal"].ToString());
						e.SetAttribute("data_type" , row["DataTypeName"].ToString());
						try
						{
							// A value that does not parse, such as DBNull, falls back to YES.
							e.SetAttribute("is_nullable" , bool.Parse(row["AllowDBNull"].ToString()) ? "YES" : "NO");
						}
						catch
						{
							e.SetAttribute("is_nullable" , "YES" );
						}
						e.SetAttribute("character_maximum_length" , row["ColumnSize"].ToString());
						e.SetAttribute("character_octet_length" , string.Empty);
						e.SetAttribute("numeric_precision" , row["NumericPrecision"].ToString());
						e.SetAttribute("numeric_precision_radix" , string.Empty);
						e.SetAttribute("numeric_scale" , row["NumericScale"].ToString());
						e.SetAttribute("datetime_precision" , string.Empty);
						e.SetAttribute("identity" ,  bool.Parse(row["IsIdentity"].ToString()) ? "1" : "0");
						
						try
						{
							e.SetAttribute("constraint_type" , bool.Parse(row["IsKey"].ToString()) ? "PRIMARY KEY" : string.Empty );
						}
						catch
						{
							e.SetAttribute("constraint_type" , string.Empty );
						}
						e.SetAttribute("referenced_table" , string.Empty);
						e.SetAttribute("column_description" , string.Empty);
						
						rowsetMetaDataDoc.DocumentElement.AppendChild(e);
					}
					strErrors=null;
					return ProcedureTypes.Rowset;
				}

				strErrors=null;
				rowsetMetaDataDoc=null;
				return ProcedureTypes.ReturnValue;
			}
			catch (SqlException se)
			{
				// One block per SqlError; the generated statement is appended after all blocks.
				foreach (SqlError error in  se.Errors)
				{
					strErrors+="*************************************************" + Environment.NewLine;
					strErrors+="Number = " + error.Number.ToString() + Environment.NewLine; 
					strErrors+="Message = " + error.Message + Environment.NewLine; 
					strErrors+="Procedure = " + error.Procedure + Environment.NewLine; 
					strErrors+="Line number = " + error.LineNumber.ToString() + Environment.NewLine; 
					strErrors+="*************************************************"; 
				}
				strErrors+=Environment.NewLine + Environment.NewLine + "SQL Statemetent  = " + Environment.NewLine + executeProcedureStatement;
				      
				rowsetMetaDataDoc=null;
				return ProcedureTypes.UnableToHandleSQL;
			}
			catch (Exception e)
			{
				for (Exception iEx=e;iEx!=null;iEx=iEx.InnerException)
				{
					strErrors+="*************************************************" + Environment.NewLine;
					strErrors+="Message = " + iEx.Message + Environment.NewLine; 
					strErrors+="Source = " + iEx.Source + Environment.NewLine; 
					strErrors+="StackTrace" + iEx.StackTrace + Environment.NewLine; 
					strErrors+="*************************************************"; 
				}
				strErrors+=Environment.NewLine + Environment.NewLine + "SQL Statemetent  = " + Environment.NewLine + executeProcedureStatement;
				rowsetMetaDataDoc=null;
				return ProcedureTypes.UnableToHandleOther;
			}
			finally
			{
				if (cmd!=null && cmd.Connection!=null)
				{
					cmd.Connection.Close();
				}
			}
		}
	}
}
