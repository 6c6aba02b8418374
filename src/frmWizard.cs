/*
 * Collects a connection string, the database objects to generate from and the output options, and
 * hands them on through WizardFinished. Connect fills the tree with one branch per object kind,
 * and each leaf is a DBObjectTreeNode carrying a DBObject. Finish walks those branches in order
 * and gathers the ticked DBObjects, so Connect must run first for Finish to yield any objects. An
 * error from either button is shown in message boxes, and the form stays open.
 */
namespace DLinqEntityGenerator
{
	using System;
	using System.Data;
	using System.Data.SqlClient;
	using System.Collections;
	using System.Windows.Forms;

	/// <summary>
	/// The wizard: connects to a database, lists its objects and takes the generation options.
	/// Finish raises WizardFinished while the dialog is still open, then closes it.
	/// </summary>
	public class frmWizard : Form
	{
		internal TextBox txtConnectionString=new TextBox();
		internal Button btnConnect=new Button();
		internal TreeView tvObjects=new TreeView();
		internal ComboBox cboLanguage=new ComboBox();
		internal CheckBox chkUseOneOnlyFile=new CheckBox();
		internal TextBox txtPath=new TextBox();
		internal TextBox txtProjectName=new TextBox();
		internal TextBox txtXmlMapFileName=new TextBox();
		internal CheckBox chkUseMapping=new CheckBox();
		internal Button btnFinish=new Button();
		internal Button btnCancel=new Button();

		public event DLinqEntitiesEventHandler WizardFinished;

		public frmWizard()
		{
			Text="DLinq Entity Generator";
			ClientSize=new System.Drawing.Size(480,530);
			FormBorderStyle=FormBorderStyle.FixedDialog;

			AddControl(txtConnectionString,"Connection string:",120,12,260);
			AddControl(btnConnect,"Connect",390,10,80);
			AddControl(tvObjects,null,10,44,460);
			tvObjects.Height=260;
			tvObjects.CheckBoxes=true;
			AddControl(cboLanguage,"Language:",120,316,150);
			cboLanguage.DropDownStyle=ComboBoxStyle.DropDownList;
			// The items are LanguageTypes values, not strings, which lets Finish cast SelectedItem
			// straight back to LanguageTypes; index 0 makes CSharp the default.
			cboLanguage.Items.AddRange(new object[] {LanguageTypes.CSharp,LanguageTypes.VisualBasic});
			cboLanguage.SelectedIndex=0;
			AddControl(chkUseOneOnlyFile,"One file only",280,314,190);
			AddControl(txtPath,"Output folder:",120,346,350);
			AddControl(txtProjectName,"Project name:",120,376,350);
			AddControl(txtXmlMapFileName,"XML map file:",120,406,350);
			AddControl(chkUseMapping,"Use mapping (no attributes in the entity classes)",120,436,350);
			AddControl(btnFinish,"Finish",300,490,80);
			AddControl(btnCancel,"Cancel",390,490,80);
			// With CancelButton set, Escape presses Cancel, whose DialogResult ends a modal dialog
			// without raising WizardFinished.
			btnCancel.DialogResult=DialogResult.Cancel;
			CancelButton=btnCancel;

			btnConnect.Click+=new EventHandler(btnConnect_Click);
			btnFinish.Click+=new EventHandler(btnFinish_Click);
		}

		/// <summary>
		/// Text boxes and combo boxes get a label with the text on their left; other controls
		/// take the text themselves.
		/// </summary>
		private void AddControl(Control c,string text,int x,int y,int width)
		{
			if (c is TextBox || c is ComboBox)
			{
				Label lbl=new Label();
				lbl.Text=text;
				// Labels sit at x=10 and are 110 wide, which is why labelled controls are placed
				// from x=120; the extra 3 pixels line the label up with the control's text.
				lbl.SetBounds(10,y+3,110,20);
				Controls.Add(lbl);
			}
			else if (text!=null)
			{
				c.Text=text;
			}
			c.SetBounds(x,y,width,c.Height);
			Controls.Add(c);
		}

		private void btnConnect_Click(object sender, EventArgs e)
		{
			DBHelper DbHelper=new DBHelper(txtConnectionString.Text);
			try
			{
				DbHelper.OpenConnection();
				// The tree is cleared only after the connection opens, so a failed connect keeps
				// the objects listed before.
				tvObjects.Nodes.Clear();
				// Branch order fixes the order of the event's object list: tables, views,
				// procedures, then functions. With two tables, one view and three procedures, the
				// first function sits at index 6.
				AddObjects("Tables",DbHelper.GetTables(),DBObjectTypes.BaseTable);
				AddObjects("Views",DbHelper.GetViews(),DBObjectTypes.View);
				AddObjects("Procedures",DbHelper.GetProcedures(),DBObjectTypes.Procedure);
				AddObjects("Functions",DbHelper.GetFunctions(),DBObjectTypes.Function);
				tvObjects.ExpandAll();
			}
			catch (Exception ex)
			{
				ShowErrors(ex);
			}
			finally
			{
				// The connection is closed even when one of the queries failed, but only if
				// OpenConnection got that far.
				if (DbHelper.IsConnectionOpen)
				{
					DbHelper.CloseConnection();
				}
			}
		}

		private void AddObjects(string text,DataTable dt,DBObjectTypes objectType)
		{
			TreeNode branch=tvObjects.Nodes.Add(text);
			foreach (DataRow row in dt.Rows)
			{
				string name=row["name"].ToString();
				// Finish casts every child node to DBObjectTreeNode, so nothing else may be added
				// under a branch.
				DBObjectTreeNode node=new DBObjectTreeNode(name);
				// Only functions carry a data type: what they return, TABLE for a table function.
				node.DBObj=new DBObject(name,DBHelper.CreateFriendlyName(name),objectType,dt.Columns.Contains("data_type") ? row["data_type"].ToString() : null);
				branch.Nodes.Add(node);
			}
		}

		private void btnFinish_Click(object sender, EventArgs e)
		{
			try
			{
				ArrayList dbObjects=new ArrayList();
				foreach (TreeNode branch in tvObjects.Nodes)
				{
					foreach (DBObjectTreeNode node in branch.Nodes)
					{
						if (node.Checked)
						{
							dbObjects.Add(node.DBObj);
						}
					}
				}
				// A malformed connection string throws here, before WizardFinished is raised, and
				// is shown with the form left open.
				string dbName=new SqlConnectionStringBuilder(txtConnectionString.Text).InitialCatalog;

				if (WizardFinished!=null)
				{
					WizardFinished(this,new DLinqEntitiesEventArgs(txtConnectionString.Text,dbName,dbObjects,chkUseOneOnlyFile.Checked,(LanguageTypes)cboLanguage.SelectedItem,txtPath.Text,txtProjectName.Text,txtXmlMapFileName.Text,chkUseMapping.Checked));
				}
				// Close is reached only when the handlers returned; an exception from a handler
				// skips it and is shown instead.
				Close();
			}
			catch (Exception ex)
			{
				ShowErrors(ex);
			}
		}

		/// <summary>One message box per exception in the InnerException chain, as Connect shows them.</summary>
		private void ShowErrors(Exception ex)
		{
			for (Exception iEx=ex;iEx!=null;iEx=iEx.InnerException)
			{
				MessageBox.Show(iEx.Message,"Error",MessageBoxButtons.OK,MessageBoxIcon.Error);
			}
		}
	}
}
