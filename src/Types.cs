namespace DLinqEntityGenerator
{
	public delegate void DLinqEntitiesEventHandler(object sender, DLinqEntitiesEventArgs e);

	// The names below are written into the XML that the templates read, and LanguageTypes names
	// the template files and the project templates' language.
	public enum DBObjectTypes {BaseTable, View, Procedure, Function}

	public enum ProcedureTypes {Rowset, ReturnValue, UnableToHandleSQL, UnableToHandleOther}

	public enum LanguageTypes {CSharp, VisualBasic}
}
