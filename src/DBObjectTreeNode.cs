/*
 * A tree node that carries the database object it stands for, through DBObj.
 */
namespace DLinqEntityGenerator
{
	using System.Windows.Forms;
	
	public class DBObjectTreeNode : TreeNode
	{
		private DBObject dbObj;

		public DBObjectTreeNode(string text): base(text)
		{
		}
		
		public DBObject DBObj
		{
			get {return dbObj;}
			set {dbObj=value;}
		}
		
	}
}
