/*
 * Drives the add-in's Connect class and its wizard end to end. Host calls go to HostObject
 * proxies, and the calls they print are captured from the console, while database calls reach the
 * sample database through DBHelper. Each test gets a fresh instance, so the UI-setup connection
 * and the captured output start anew for each test. Generate runs the command and completes the
 * wizard from Application.Idle, and Fill plays the user's part on the form. Columns, Files and
 * Tree reduce documents, folders and the object tree to strings that the tests compare whole.
 */
namespace DLinqEntityGenerator.Tests
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Xml;
	using System.Data.SqlClient;
	using System.Windows.Forms;
	using EnvDTE;
	using EnvDTE80;
	using Extensibility;
	using VisualStudio;
	using Xunit;

	/// <summary>
	/// The add-in as the Visual Studio stand-in loads it, against the sample database behind the
	/// SQL Server stand-in (started by .ci/run). One class, so the tests run one at a time.
	/// </summary>
	public class AddInTests
	{
		const string ConnectionString="Server=127.0.0.1,14330;Database=Sample;User Id=dlinq;Password=dlinq";
		const string CommandName="DLinqEntityGenerator.Connect.DLinqEntityGenerator";

		StringWriter host=new StringWriter();
		Connect connect=new Connect();

		public AddInTests()
		{
			// HostObject writes each call it receives to the console, so redirecting the console
			// into host lets tests assert on the calls the add-in made.
			Console.SetOut(host);
			Array custom=new object[0];
			// Only this UI-setup connection is made; the first test reads the registration calls
			// it printed.
			connect.OnConnection(HostObject.Create(typeof(DTE2)),ext_ConnectMode.ext_cm_UISetup,HostObject.Create(typeof(AddIn)),ref custom);
		}

		[Fact]
		public void OnConnectionRegistersTheCommandOnTheToolsMenu()
		{
			Assert.Contains("CommandBarControls.get_Item(Tools)",host.ToString());
			Assert.Contains("Commands2.AddNamedCommand2(AddIn, DLinqEntityGenerator,",host.ToString());
			Assert.Contains("Command.AddControl(CommandBar, 1)",host.ToString());
		}

		[Fact]
		public void QueryStatusEnablesOnlyItsOwnCommand()
		{
			// other must still be Unsupported afterwards, showing that QueryStatus does not enable
			// a foreign command.
			vsCommandStatus status=vsCommandStatus.vsCommandStatusUnsupported,other=vsCommandStatus.vsCommandStatusUnsupported;
			object text=null;
			connect.QueryStatus(CommandName,vsCommandStatusTextWanted.vsCommandStatusTextWantedNone,ref status,ref text);
			connect.QueryStatus("Other.Command",vsCommandStatusTextWanted.vsCommandStatusTextWantedNone,ref other,ref text);
			Assert.Equal(vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled,status);
			Assert.Equal(vsCommandStatus.vsCommandStatusUnsupported,other);
		}

		[Fact]
		public void ExecLeavesOtherCommandsAndOptionsUnhandled()
		{
			object varIn=null,varOut=null;
			// Both flags start true, so the asserts show that Exec clears them rather than merely
			// leaving them unset.
			bool handled=true,handledHelp=true;
			connect.Exec("Other.Command",vsCommandExecOption.vsCommandExecOptionDoDefault,ref varIn,ref varOut,ref handled);
			connect.Exec(CommandName,vsCommandExecOption.vsCommandExecOptionShowHelp,ref varIn,ref varOut,ref handledHelp);
			Assert.False(handled);
			Assert.False(handledHelp);
		}

		[Fact]
		public void WizardListsTheObjectsAndFinishesWithTheChoices()
		{
			DLinqEntitiesEventArgs args=null;
			frmWizard frm=new frmWizard();
			frm.WizardFinished+=delegate(object sender,DLinqEntitiesEventArgs e) { args=e; };
			// Show, not ShowDialog, returns at once, so the test can drive the buttons itself.
			frm.Show();
			Fill(frm,LanguageTypes.VisualBasic,true,"/tmp/out","Lib",false);
			Assert.Equal("Tables: Customers Orders|Views: CustomerOrders|Procedures: AddCustomer DeleteOldOrders GetCustomerOrders|Functions: OrderCount",Tree(frm));
			frm.btnFinish.PerformClick();

			// Index 6 is the first function, because two tables, one view and three procedures
			// come before it in branch order.
			DBObject function=(DBObject)args.DBObjects[6];
			Assert.Equal("Sample 7 OrderCount Function int VisualBasic True Lib False /tmp/out",string.Join(" ",args.DBName,args.DBObjects.Count,function.ObjectFriendlyName,function.ObjectType,function.RoutineDataType,args.LanguageType,args.UseOneOnlyFile,args.ProjectName,args.GenerateXML,args.Path));
			// Finish closes the form after raising the event, so it is no longer visible.
			Assert.False(frm.Visible);
		}

		[Fact]
		public void TableColumnsDocumentCarriesKeysIdentityAndNullability()
		{
			DBHelper db=new DBHelper(ConnectionString);
			db.OpenConnection();
			XmlDocument doc=db.GetTableColumns("Orders");
			db.CloseConnection();
			// A failure reaches the caller, not an empty document.
			Assert.Throws<InvalidOperationException>(delegate { db.GetTableColumns("Orders"); });
			// Friendly names come out of SQL as CreateFriendlyName makes them (order_date).
			Assert.Equal("OrderID,int,NO,1,PRIMARY KEY,|CustomerID,int,NO,0,FOREIGN KEY,Customers|orderDate,datetime,YES,0,,|Total,decimal,YES,0,,|Shipped,bit,NO,0,,",Columns(doc,"referenced_table"));
		}

		[Fact]
		public void ProcedureTypesFromARowsetNoRowsetAndAFailure()
		{
			DBHelper db=new DBHelper(ConnectionString);
			db.OpenConnection();
			XmlDocument rowset=null;
			string errors=null;
			// Resolving a relative Uri against the assembly's CodeBase replaces the file name,
			// which gives Templates/execute_procedure.xsl beside the assembly.
			string template=new Uri(new Uri(typeof(DBHelper).Assembly.CodeBase),"Templates/execute_procedure.xsl").LocalPath;
			// rowset and errors are captured variables that each classify call overwrites, so each
			// is asserted right after the call that filled it.
			Func<string,ProcedureTypes> classify=name => db.GetProcedureType(name,db.GetRoutineParameters(name),template,out rowset,out errors);
			Assert.Equal(ProcedureTypes.Rowset,classify("GetCustomerOrders"));
			Assert.Equal("OrderID,int,NO,1,|orderDate,datetime,YES,0,|Total,decimal,YES,0,|Shipped,bit,NO,0,",Columns(rowset));
			Assert.Equal(ProcedureTypes.ReturnValue,classify("DeleteOldOrders"));
			Assert.Equal(ProcedureTypes.UnableToHandleSQL,classify("AddCustomer"));
			// The error text carries the server's error number and the statement that was run,
			// here EXEC with NULL passed for the parameter.
			Assert.Contains("Number = 1048",errors);
			Assert.Contains("EXEC [AddCustomer] NULL",errors);
			db.CloseConnection();
			// Once the connection is closed, each metadata call throws instead of returning empty
			// results.
			Assert.Throws<InvalidOperationException>(delegate { db.GetRoutineParameters("AddCustomer"); });
			Assert.Throws<InvalidOperationException>(delegate { db.GetFunctionColumns("OrderCount"); });
		}

		[Fact]
		public void WrongPasswordIsALoginError()
		{
			DBHelper db=new DBHelper(ConnectionString.Replace("Password=dlinq","Password=wrong"));
			// The login failure surfaces from OpenConnection as a SqlException whose message is
			// the one the server sent.
			Assert.Contains("Access denied",Assert.Throws<SqlException>(delegate { db.OpenConnection(); }).Message);
		}

		[Fact]
		public void GeneratesCSharpFilePerObject()
		{
			string dir=Generate(LanguageTypes.CSharp,false,"",false);
			// Files sorts ordinally, so strDBObjectsXML.xml, which starts lower-case, follows
			// every name that starts upper-case.
			Assert.Equal("CustomerOrders.cs Customers.cs GetCustomerOrdersRowset.cs Orders.cs SampleDataContext.cs strDBObjectsXML.xml",Files(dir));
			string all=string.Concat(Directory.GetFiles(dir).Select(File.ReadAllText));
			// No escaped markup and no errors element may end up in any generated file.
			Assert.DoesNotContain("&lt;",all);
			Assert.DoesNotContain("<errors>",all);
			string customers=File.ReadAllText(dir + "/Customers.cs"),orders=File.ReadAllText(dir + "/Orders.cs"),context=File.ReadAllText(dir + "/SampleDataContext.cs");
			Assert.Contains("[Table(Name=\"Customers\")]",customers);
			Assert.Contains("[Column(Name=\"CustomerID\", Storage=\"_CustomerID\", DBType=\"int NOT NULL IDENTITY\", Id=true, AutoGen=true)]",customers);
			Assert.Contains("public Table<Customers> Customers",context);
			Assert.Contains("public StoredProcedureResult<GetCustomerOrdersRowset> GetCustomerOrders(int? customerId)",context);
			Assert.Contains("public int DeleteOldOrders(DateTime? beforeDate)",context);
			Assert.Contains("Completed",host.ToString());

			// Value types are nullable where the column is; a procedure that can't be read gets a comment.
			Assert.Contains("public string City",customers);
			Assert.Contains("public decimal? Total",orders);
			Assert.Contains("public DateTime? orderDate",orders);
			Assert.Contains("public bool Shipped",orders);
			Assert.Contains("public int? OrderCount(int? customerId)",context);
			Assert.Contains("// AddCustomer: UnableToHandleSQL",context);
		}

		[Fact]
		public void GeneratesVisualBasicInOneFile()
		{
			string dir=Generate(LanguageTypes.VisualBasic,true,"",false);
			// A single file named after the database takes the place of the per-object files.
			Assert.Equal("Sample.vb strDBObjectsXML.xml",Files(dir));
			string code=File.ReadAllText(dir + "/Sample.vb");
			Assert.Contains("<System.Data.DLinq.Table(Name:=\"Customers\")> _",code);
			Assert.Contains("Public Property Total() As Nullable(Of Decimal)",code);
			// The data context comes last.
			Assert.Equal(code.IndexOf("Partial Public Class SampleDataContext"),code.LastIndexOf("Partial Public Class"));
		}

		[Fact]
		public void CreatesTheClassLibraryProject()
		{
			string dir=Generate(LanguageTypes.CSharp,false,"Lib",false);
			// DIR marks the generated folder; each call must appear somewhere in the printed host
			// output, in any order.
			string[] calls={"GetProjectTemplate(ClassLibrary.zip, CSharp)","AddFromTemplate(GetProjectTemplate, DIR, Lib, False)","FindProjectItem(DIR\\Class1.cs)","ProjectItem.Remove()",
				"References.Add(System.Data.DLinq)","References.Add(System.Query)","AddFromFile(DIR\\Customers.cs)","AddFromFile(DIR\\SampleDataContext.cs)","Project.Save(DIR\\Lib.csproj)"};
			foreach (string call in calls)
			{
				Assert.Contains(call.Replace("DIR",dir),host.ToString());
			}
		}

		[Fact]
		public void WritesTheMapAndLeavesAttributesOut()
		{
			string dir=Generate(LanguageTypes.CSharp,false,"",true);
			Assert.Contains("<Table Name=\"Customers\">\n    <Type Name=\"Sample.Customers\">\n      <Column Name=\"CustomerID\" Member=\"CustomerID\" Storage=\"_CustomerID\" DBType=\"int NOT NULL IDENTITY\" Id=\"true\" AutoGen=\"true\" />",File.ReadAllText(dir + "/map.xml"));
			// The absence of any '[' in the entity file means no attribute was written.
			Assert.DoesNotContain("[",File.ReadAllText(dir + "/Customers.cs"));
		}

		/// <summary>Runs the command as the host does, and fills in and finishes the wizard it opens.</summary>
		string Generate(LanguageTypes language,bool oneFile,string project,bool map)
		{
			// A new folder named by a GUID keeps each run's output apart.
			string dir=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			EventHandler idle=null;
			// Idle is raised by a running message loop, so this handler reaches the wizard while
			// Exec has not yet returned; until a form is open it returns and waits for the next
			// Idle.
			idle=delegate
			{
				if (Application.OpenForms.Count==0)
				{
					return;
				}
				frmWizard frm=(frmWizard)Application.OpenForms[0];
				// The handler is unhooked before Fill, so Idle events raised while connecting or
				// after Finish don't fill and click again.
				Application.Idle-=idle;
				Fill(frm,language,oneFile,dir,project,map);
				frm.btnFinish.PerformClick();
			};
			Application.Idle+=idle;
			object varIn=null,varOut=null;
			bool handled=false;
			connect.Exec(CommandName,vsCommandExecOption.vsCommandExecOptionDoDefault,ref varIn,ref varOut,ref handled);
			// handled must come back true, showing that Exec took the command.
			Assert.True(handled);
			return dir;
		}

		/// <summary>Connects, ticks every object and picks the options.</summary>
		static void Fill(frmWizard frm,LanguageTypes language,bool oneFile,string dir,string project,bool map)
		{
			frm.txtConnectionString.Text=ConnectionString;
			frm.btnConnect.PerformClick();
			// Every leaf under every branch is ticked, so all listed objects are generated.
			foreach (TreeNode node in frm.tvObjects.Nodes.Cast<TreeNode>().SelectMany(b => b.Nodes.Cast<TreeNode>()))
			{
				node.Checked=true;
			}
			// SelectedItem matches by value against the LanguageTypes items the wizard added.
			frm.cboLanguage.SelectedItem=language;
			frm.chkUseOneOnlyFile.Checked=oneFile;
			frm.txtPath.Text=dir;
			frm.txtProjectName.Text=project;
			// An empty map file name goes together with mapping turned off.
			frm.txtXmlMapFileName.Text=map ? Path.Combine(dir,"map.xml") : "";
			frm.chkUseMapping.Checked=map;
		}

		/// <summary>Per column: friendly name, data type, nullability, identity, constraint and any other attributes named.</summary>
		static string Columns(XmlDocument doc,params string[] more)
		{
			// GetAttribute returns an empty string for a missing attribute, so OrderID yields
			// "OrderID,int,NO,1,PRIMARY KEY," with an empty referenced_table at the end.
			string[] names=new string[] {"column_friendly_name","data_type","is_nullable","identity","constraint_type"}.Concat(more).ToArray();
			return string.Join("|",doc.DocumentElement.SelectNodes("column").Cast<XmlElement>().Select(c => string.Join(",",names.Select(c.GetAttribute))));
		}

		static string Files(string dir)
		{
			return string.Join(" ",Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f,StringComparer.Ordinal));
		}

		static string Tree(frmWizard frm)
		{
			// Each branch becomes its text, a colon, then " name" per leaf, for example "Views:
			// CustomerOrders".
			return string.Join("|",frm.tvObjects.Nodes.Cast<TreeNode>().Select(b => b.Text + ":" + string.Concat(b.Nodes.Cast<DBObjectTreeNode>().Select(n => " " + n.DBObj.ObjectName))));
		}
	}
}
