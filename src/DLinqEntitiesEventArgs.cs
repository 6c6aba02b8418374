/*
 * Carries the wizard's choices to frm_WizardFinished: connection string, database name, selected
 * objects, single-file layout, language, target folder, optional project name and optional map
 * file. Derived properties turn the project name, language and map file name into the switches and
 * extensions the generator uses.
 */
namespace DLinqEntityGenerator
{
	using System;
	using System.Collections;
	public class DLinqEntitiesEventArgs
	{
		private string cnnString;
		private string dbName;
		private ArrayList dbObjects;
		private bool bUseOneOnlyFile;
		private LanguageTypes languageType;
		private string path;
		private string projectName;
		private string xmlMapFileName;
		

		private bool bUseMapping;
		/// <summary>
		/// The object list is stored by reference, so later changes to it are seen here.
		/// </summary>
		public DLinqEntitiesEventArgs(string cnnString,string dbName,ArrayList dbObjects,bool bUseOneOnlyFile, LanguageTypes languageType,string path,string projectName,string xmlMapFileName,bool bUseMapping)
		{
			this.cnnString=cnnString;
			this.dbName=dbName;
			this.dbObjects=dbObjects;
			this.bUseOneOnlyFile=bUseOneOnlyFile;
			this.languageType=languageType;
			this.path=path;
			this.projectName=projectName;
			this.xmlMapFileName=xmlMapFileName;
			
			this.bUseMapping=bUseMapping;
		}
	
		public string ConnectionString 
		{ 
			get { return cnnString; } 
			set { cnnString=value; } 
		}
	
		public string DBName 
		{ 
			get { return dbName; } 
			set { dbName=value; } 
		}
		
		public ArrayList DBObjects 
		{ 
			get { return dbObjects; } 
			set { dbObjects=value; } 
		}

		public bool UseOneOnlyFile 
		{ 
			get { return bUseOneOnlyFile; } 
			set { bUseOneOnlyFile=value; } 
		}
		
		public LanguageTypes LanguageType
		{ 
			get { return languageType; } 
			set { languageType=value; } 
		}

		public string Path 
		{ 
			get { return path; } 
			set { path=value; } 
		}
		
		public string ProjectName 
		{ 
			get { return projectName; } 
			set { projectName=value; } 
		}
		
		public bool CreateProject
		{
			// Null, empty or whitespace-only names mean generated files are only written to Path,
			// with no project.
			get { return projectName!=null && projectName.Trim()!=string.Empty;}
		}

		public string ProjectExtension
		{
			get
			{
				// Any language other than Visual Basic falls back to C#.
				switch(languageType)
				{
					case LanguageTypes.CSharp:
						return "csproj";
					case LanguageTypes.VisualBasic:
						return "vbproj";
					default:
						return "csproj";
				}
			}
		}

		public string FileExtension
		{
			get 
			{
				switch(languageType)
				{
					case LanguageTypes.CSharp:
						return "cs";
					case LanguageTypes.VisualBasic:
						return "vb";
					default:
						return "cs";
				}
			}
		}

		public bool GenerateXML
		{
			// A blank map file name skips map generation.
			get {return xmlMapFileName!=null && xmlMapFileName.Trim()!=string.Empty;}
		}
	
		public string XmlMapFileName
		{
			get { return xmlMapFileName; } 
			set { xmlMapFileName=value; } 
		}

		public bool UseMapping
		{
			// Connect passes this to the templates as use_mapping, 1 or 0.
			get { return bUseMapping;} 
			set { bUseMapping=value;} 
		}


	}
}
