namespace DLinqEntityGenerator
{
	/// <summary>
	/// A table, view, procedure or function picked in the wizard.
	/// </summary>
	public class DBObject
	{
		private string objectName;
		private string objectFriendlyName;
		private DBObjectTypes objectType;
		private string routineDataType;

		public DBObject(string objectName,string objectFriendlyName,DBObjectTypes objectType,string routineDataType)
		{
			this.objectName=objectName;
			this.objectFriendlyName=objectFriendlyName;
			this.objectType=objectType;
			this.routineDataType=routineDataType;
		}

		public string ObjectName 
		{ 
			get { return objectName; } 
			set { objectName=value; } 
		}

		public string ObjectFriendlyName 
		{ 
			get { return objectFriendlyName; } 
			set { objectFriendlyName=value; } 
		}

		public DBObjectTypes ObjectType 
		{ 
			get { return objectType; } 
			set { objectType=value; } 
		}

		/// <summary>The data type a function returns; TABLE for a table-valued function.</summary>
		public string RoutineDataType 
		{ 
			get { return routineDataType; } 
			set { routineDataType=value; } 
		}
	}
}
