namespace DLinqEntityGenerator
{
	using System;
	using System.IO;
	using System.Xml;
	using Microsoft.Win32;
	using System.Reflection;
	using System.Windows.Forms;
	using System.Collections;
	using System.Media;
	using System.Resources;
	using System.Security;
	using Extensibility;
	using System.Data.SqlClient;	
	using EnvDTE;
	using EnvDTE80;
	using Microsoft.VisualStudio.CommandBars;
		
	/// <summary>The object for implementing an Add-in.</summary>
	/// <seealso class='IDTExtensibility2' />
	
	public class Connect : IDTExtensibility2, IDTCommandTarget
	{
		private DTE2 _applicationObject;
        private AddIn _addInInstance;

        /// <summary>Implements the constructor for the Add-in object. Place your initialization code within this method.</summary>
		public Connect()
		{
		}

		/// <summary>Implements the OnConnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being loaded.</summary>
		/// <param term='application'>Root object of the host application.</param>
		/// <param term='connectMode'>Describes how the Add-in is being loaded.</param>
		/// <param term='addInInst'>Object representing this Add-in.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
		{
			_applicationObject = (DTE2)application;
			_addInInstance = (AddIn)addInInst;
			if(connectMode == ext_ConnectMode.ext_cm_UISetup)
			{
				// The command is registered once, when Visual Studio sets up the add-in's UI, and
				// its control is put on the Tools menu.
				object []contextGUIDS = new object[] { };
				Commands2 commands = (Commands2)_applicationObject.Commands;
				CommandBar menuBarCommandBar = ((CommandBars)_applicationObject.CommandBars)["MenuBar"];
				CommandBarPopup toolsPopup = (CommandBarPopup)menuBarCommandBar.Controls["Tools"];

				Command command = commands.AddNamedCommand2(_addInInstance, "DLinqEntityGenerator", "DLinq Entity Generator", "Generates DLinq entity classes from a database", true, 59, ref contextGUIDS, (int)vsCommandStatus.vsCommandStatusSupported+(int)vsCommandStatus.vsCommandStatusEnabled, (int)vsCommandStyle.vsCommandStylePictAndText, vsCommandControlType.vsCommandControlTypeButton);
				command.AddControl(toolsPopup.CommandBar, 1);
			}
		}
		
		/// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being unloaded.</summary>
		/// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
		{
		}
		
		/// <summary>Implements the OnAddInsUpdate method of the IDTExtensibility2 interface. Receives notification when the collection of Add-ins has changed.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />		
		public void OnAddInsUpdate(ref Array custom)
		{
		}
		
		/// <summary>Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host application has completed loading.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnStartupComplete(ref Array custom)
		{
		}
		
		/// <summary>Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host application is being unloaded.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnBeginShutdown(ref Array custom)
		{
		}

		/// <summary>Implements the QueryStatus method of the IDTCommandTarget interface. This is called when the command's availability is updated</summary>
		/// <param term='commandName'>The name of the command to determine state for.</param>
		/// <param term='neededText'>Text that is needed for the command.</param>
		/// <param term='status'>The state of the command in the user interface.</param>
		/// <param term='commandText'>Text requested by the neededText parameter.</param>
		/// <seealso class='Exec' />

        public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
        {
            // Status is set only when no text is requested, and only for this add-in's own command
            // name; any other command leaves status untouched.
            if (neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone)
            {
				if(commandName == "DLinqEntityGenerator.Connect.DLinqEntityGenerator")
				{
					// The command is reported as both supported and enabled, so it stays available
					// whatever the solution state.
					status = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
				}
			}
		}

		/// <summary>Implements the Exec method of the IDTCommandTarget interface. This is called when the command is invoked.</summary>
		/// <param term='commandName'>The name of the command to execute.</param>
		/// <param term='executeOption'>Describes how the command should be run.</param>
		/// <param term='varIn'>Parameters passed from the caller to the command handler.</param>
		/// <param term='varOut'>Parameters passed from the command handler to the caller.</param>
		/// <param term='handled'>Informs the caller if the command was handled or not.</param>
		/// <seealso class='Exec' />
		public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
		{
			// Cleared first so that an unrecognised command or execution option reports itself as
			// not handled.
			handled = false;
			if(executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault)
			{
				if(commandName == "DLinqEntityGenerator.Connect.DLinqEntityGenerator")
				{
					handled = true;
					try
					{
						// The wizard is modal; generation runs from the WizardFinished handler,
						// not after ShowDialog returns.
						frmWizard frm = new frmWizard();
						frm.WizardFinished+= new DLinqEntitiesEventHandler(frm_WizardFinished);
						frm.ShowDialog();
					}
					catch (Exception ex)
					{
						// Walks the whole InnerException chain, one message box per level, so the
						// root cause is also shown.
						for (Exception iEx=ex;iEx!=null;iEx=iEx.InnerException)
						{
							MessageBox.Show(iEx.Message,"Error",MessageBoxButtons.OK,MessageBoxIcon.Error);
						}
					}
					return;
				}
			}
		}
		/// <summary>
		/// Generates one source file per table, view, rowset procedure and table function, then a
		/// data context, into e.Path. If UseOneOnlyFile is set, all output goes into one file named
		/// after the database instead. Optionally creates a class-library project and writes an XML
		/// map.
		/// </summary>
		private void frm_WizardFinished(object sender, DLinqEntitiesEventArgs e)
		{	
			// The helper is created outside both try blocks so the finally below can close its
			// connection on any failure.
			DBHelper DbHelper=new DBHelper(e.ConnectionString);

			try {
				try
				{
					_applicationObject.ActiveWindow.SetFocus();
					Solution2 soln = (Solution2)_applicationObject.Solution;
										
					_applicationObject.StatusBar.Progress(true,"Generating objects...",1,100);
					
					if (e.CreateProject)
					{
						string path=e.Path;
						string templatePath = soln.GetProjectTemplate("ClassLibrary.zip", e.LanguageType.ToString());

						soln.AddFromTemplate(templatePath, path, e.ProjectName, false);

						// The project just added from the template is taken to be the last one in
						// the solution; every later lookup relies on this.
						Project prj=soln.Projects.Item(soln.Projects.Count);
						// The template's default Class1 file is removed so the project holds only
						// generated files.
						ProjectItem pi=soln.FindProjectItem(path + "\\Class1." + e.FileExtension);
						pi.Remove();
      				
						templatePath = soln.GetProjectItemTemplate("Class.zip", e.LanguageType.ToString());

						VSLangProj.VSProject vsProj = (VSLangProj.VSProject)prj.Object;
						vsProj.References.Add("System.Data.DLinq");
						vsProj.References.Add("System.Query");
												
						_applicationObject.StatusBar.Progress(true,"Creating project " + e.ProjectName + "." + e.ProjectExtension + "...",2,100);
					}
										
					string strInvokingCode=string.Empty;
					
					// CodeBase can be a file URI with forward slashes, so a backslash is tried
					// first and a slash only if none is found. The folder found this way is where
					// the Templates directory is looked up.
					String PathPart = Assembly.GetExecutingAssembly().CodeBase;
					int i = PathPart.LastIndexOf("\\"); 
					if (i == -1)
					{ 
						i = PathPart.LastIndexOf("/"); 
					} 
					PathPart = PathPart.Substring(0, i); 

					XmlDocument DBObjectsDoc = new XmlDocument();
					// Built up as text across the loop and closed after it. Each object adds one
					// dbobject element carrying the inner XML of its column or parameter document.
					string strDBObjectsXML = "<dbobjects>";

					Hashtable htParameters = new Hashtable();
					htParameters.Add("db_name", e.DBName);
					// Template parameters are passed as strings; the flag becomes "1" or "0".
					htParameters.Add("use_mapping", e.UseMapping ? "1" : "0");

					///OPEN CONNECTION
					DbHelper.OpenConnection();

					// The table template is loaded once and reused for tables, views, procedure
					// rowsets and table-function rowsets.
					XmlDocument xslDoc=DbHelper.SetXslDocumentParameters(PathPart + @"\Templates\table_" + e.LanguageType.ToString()+ ".xsl",htParameters);
					
					int iProgress=1;
					foreach(DBObject dbObj in e.DBObjects)
					{
						switch(dbObj.ObjectType)
						{
							case DBObjectTypes.BaseTable:
							case DBObjectTypes.View:
								XmlDocument xmlColumns=DbHelper.GetTableColumns(dbObj.ObjectName);
								
								if (e.UseOneOnlyFile)
								{
									// In single-file mode the output is only appended here and
									// written once after the data context. In per-object mode each
									// result replaces the previous one and goes to its own file.
									strInvokingCode+=DbHelper.Transform(xmlColumns,xslDoc);
								}
								else 
								{
									strInvokingCode=DbHelper.Transform(xmlColumns,xslDoc);
									
									//CREATE FILE
									StreamWriter swFile=new StreamWriter(e.Path + @"\" + dbObj.ObjectFriendlyName + "." + e.FileExtension);
									swFile.Write(strInvokingCode);
									swFile.Close();
									
									if (e.CreateProject)
									{
										Project prj=soln.Projects.Item(soln.Projects.Count);
										prj.ProjectItems.AddFromFile(e.Path + @"\" + dbObj.ObjectFriendlyName + "." + e.FileExtension);
									}
								}
								// Names are escaped into the attributes. The column document's
								// root element is dropped and only its children are embedded.
								strDBObjectsXML+="<dbobject name=\"" + SecurityElement.Escape(dbObj.ObjectName) + "\"  friendly_name=\"" + dbObj.ObjectFriendlyName + "\" type=\"" + dbObj.ObjectType + "\">" + xmlColumns.DocumentElement.InnerXml + "</dbobject>";
							break;

							case DBObjectTypes.Procedure:
							{
								XmlDocument xmlParams=DbHelper.GetRoutineParameters(dbObj.ObjectName);
								XmlDocument xmlRowsetMetaData;
								string strErrors;
								// Classifies the procedure by running it schema-only. Only the
								// Rowset result yields a metadata document; for the other results
								// xmlRowsetMetaData is null and is not touched. strErrors is
								// filled but not used here.
								ProcedureTypes oProcedureType=DbHelper.GetProcedureType(dbObj.ObjectName,xmlParams,PathPart + @"\Templates\execute_procedure.xsl",out xmlRowsetMetaData,out strErrors);
																
								strDBObjectsXML+="<dbobject name=\"" + SecurityElement.Escape(dbObj.ObjectName) + "\"  friendly_name=\"" + dbObj.ObjectFriendlyName + "\" type=\"" + dbObj.ObjectType + "\" procedure_type=\"" + oProcedureType + "\" >";
								strDBObjectsXML+=xmlParams.DocumentElement.InnerXml;

								if (oProcedureType == ProcedureTypes.Rowset)
								{
									if (e.UseOneOnlyFile)
									{
										strInvokingCode+=DbHelper.Transform(xmlRowsetMetaData,xslDoc);
									}
									else
									{
										strInvokingCode=DbHelper.Transform(xmlRowsetMetaData,xslDoc);
									
										//CREATE FILE
										StreamWriter swFile=new StreamWriter(e.Path + @"\" + dbObj.ObjectFriendlyName + "Rowset." + e.FileExtension);
										swFile.Write(strInvokingCode);
										swFile.Close();
									
										if (e.CreateProject)
										{
											Project prj=soln.Projects.Item(soln.Projects.Count);
											prj.ProjectItems.AddFromFile(e.Path + @"\" + dbObj.ObjectFriendlyName + "Rowset." + e.FileExtension);
										}
									}
									strDBObjectsXML+=xmlRowsetMetaData.DocumentElement.InnerXml;
								}
								strDBObjectsXML+="</dbobject>";
							}
							break;

							case DBObjectTypes.Function:
								strDBObjectsXML+="<dbobject name=\"" + SecurityElement.Escape(dbObj.ObjectName) + "\"  friendly_name=\"" + dbObj.ObjectFriendlyName + "\" type=\"" + dbObj.ObjectType + "\" data_type=\"" + dbObj.RoutineDataType + "\" >";

								XmlDocument xmlParams2=DbHelper.GetRoutineParameters(dbObj.ObjectName);
								
								strDBObjectsXML+=xmlParams2.DocumentElement.InnerXml;
								
								// Only table-valued functions have a result shape. Scalar
								// functions get parameters and data_type only.
								if (dbObj.RoutineDataType=="TABLE")
								{
									XmlDocument xmlRowsetMetaData=DbHelper.GetFunctionColumns(dbObj.ObjectName);
									// Renamed so the generated rowset type matches the "Rowset"
									// file name written below.
									xmlRowsetMetaData.DocumentElement.SetAttribute("friendly_name",dbObj.ObjectFriendlyName + "Rowset");
									
									if (e.UseOneOnlyFile)
									{
										strInvokingCode+=DbHelper.Transform(xmlRowsetMetaData,xslDoc);
									}
									else
									{
										strInvokingCode=DbHelper.Transform(xmlRowsetMetaData,xslDoc);
									
										//CREATE FILE
										StreamWriter swFile=new StreamWriter(e.Path + @"\" + dbObj.ObjectFriendlyName + "Rowset." + e.FileExtension);
										swFile.Write(strInvokingCode);
										swFile.Close();
									
										if (e.CreateProject)
										{
											Project prj=soln.Projects.Item(soln.Projects.Count);
											prj.ProjectItems.AddFromFile(e.Path + @"\" + dbObj.ObjectFriendlyName + "Rowset." + e.FileExtension);
										}
									}
									strDBObjectsXML+=xmlRowsetMetaData.DocumentElement.InnerXml;
									
								}
								strDBObjectsXML+="</dbobject>";
							break;
						}

						// Progress runs from 1 to the object count, one step per object whatever
						// its type.
						_applicationObject.StatusBar.Progress(true,"Generating " + dbObj.ObjectFriendlyName + "...",iProgress,e.DBObjects.Count);
						iProgress++;
					}

					strDBObjectsXML+="</dbobjects>";
					// Parsing here checks that the accumulated markup is well-formed before the
					// data-context template uses it.
					DBObjectsDoc.LoadXml(strDBObjectsXML);


					///CREATE DATA CONTEXT
					xslDoc=DbHelper.SetXslDocumentParameters(PathPart + @"\Templates\data_context_" + e.LanguageType.ToString() + ".xsl",htParameters);
					if (e.UseOneOnlyFile)
					{
						// The data context is appended last in single-file mode, so it follows all
						// entity classes.
						strInvokingCode+=DbHelper.Transform(DBObjectsDoc,xslDoc);
					}
					else 
					{
						strInvokingCode=DbHelper.Transform(DBObjectsDoc,xslDoc);
						
						//CREATE FILE
						StreamWriter swFile=new StreamWriter(e.Path + @"\" + e.DBName + "DataContext." + e.FileExtension);
						swFile.Write(strInvokingCode);
						swFile.Close();
						
						if (e.CreateProject)
						{
							Project prj=soln.Projects.Item(soln.Projects.Count);
							prj.ProjectItems.AddFromFile(e.Path + @"\" + e.DBName + "DataContext." + e.FileExtension);
						}
					}
					_applicationObject.StatusBar.Progress(true,"Generating data context...",98,100);
					if (e.UseOneOnlyFile)
					{
						// The single combined file is named after the database, for example
						// Northwind.cs.
						StreamWriter swFile=new StreamWriter(e.Path + @"\" + e.DBName + "." + e.FileExtension);
						swFile.Write(strInvokingCode);
						swFile.Close();
						
						if (e.CreateProject)
						{
							Project prj=soln.Projects.Item(soln.Projects.Count);
							prj.ProjectItems.AddFromFile(e.Path + @"\" + e.DBName + "." + e.FileExtension);
						}

						_applicationObject.StatusBar.Progress(true,"Saving file...",97,100);
					}

					//Save XMLDbObjects
					StreamWriter swXMLFile=new StreamWriter(e.Path + @"\" + "strDBObjectsXML.xml");
					swXMLFile.Write(strDBObjectsXML);
					swXMLFile.Close();
					
					//CLOSE CONNECTION
					DbHelper.CloseConnection();

					if (e.CreateProject)
					{
						_applicationObject.StatusBar.Progress(true,"Saving project...",98,100);
						Project prj=soln.Projects.Item(soln.Projects.Count);
						// Saved under the project name with the language's project extension, for
						// example MyLib.csproj.
						prj.Save(e.Path + @"\" + e.ProjectName + "." + e.ProjectExtension);
					}

					if (e.GenerateXML)
					{
						_applicationObject.StatusBar.Progress(true,"Generate map...",99,100);
						

						
						xslDoc=DbHelper.SetXslDocumentParameters(PathPart + @"\Templates\map.xsl",htParameters);
						
						// The map is transformed from the same document as the data context, so
						// both see the same objects.
						string s=DbHelper.Transform(DBObjectsDoc,xslDoc);

						//CREATE FILE
						StreamWriter swFile=new StreamWriter(e.XmlMapFileName);
						swFile.Write(s);
						swFile.Close();

					}

					_applicationObject.StatusBar.Progress(false, "Completed", 100 ,100);
					_applicationObject.StatusBar.Clear();
					
					_applicationObject.StatusBar.Text="Done";
				}
				catch (Exception ex)
				{
					// The same inner-exception walk as in Exec. The progress bar is then reset so
					// it does not stay visible after a failure.
					for (Exception iEx=ex;iEx!=null;iEx=iEx.InnerException)
					{
					   MessageBox.Show(iEx.Message,"Error",MessageBoxButtons.OK,MessageBoxIcon.Error);
					}

					_applicationObject.StatusBar.Progress(false, "", 100 ,100);
					_applicationObject.StatusBar.Clear();
				}
			}
			finally {
				// Checked because the connection may never have opened, or may already be closed
				// on the success path.
				if (DbHelper.IsConnectionOpen)
				{
					DbHelper.CloseConnection();
				}
			}
		}
	}
}
