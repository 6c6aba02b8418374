// A stand-in for Visual Studio, which these machines lack. It loads an add-in as Visual Studio
// does: reads the .AddIn file, creates the add-in's class, connects it (UI setup, then as after
// start-up), runs its command as a user would from the Tools menu and disconnects it. The host
// objects the add-in reaches are plain stand-ins that print each call they receive.
namespace VisualStudio
{
	using System;
	using System.IO;
	using System.Xml;
	using System.Reflection;
	using System.Runtime.Remoting;
	using System.Runtime.Remoting.Messaging;
	using System.Runtime.Remoting.Proxies;
	using EnvDTE;
	using EnvDTE80;
	using Extensibility;

	/// <summary>
	/// Stands in for any of the host's interfaces: prints the call and answers with the least that
	/// lets the add-in go on.
	/// </summary>
	public class HostObject : RealProxy, IRemotingTypeInfo
	{
		public static int ProjectCount;
		public static string CommandName;
		private string typeName;

		public HostObject(Type type) : base(type)
		{
			typeName=type.Name;
		}

		public static object Create(Type type)
		{
			return new HostObject(type).GetTransparentProxy();
		}

		public string TypeName { get; set; }

		// Any cast succeeds, as with the casts to Solution2, Commands2 and VSProject.
		public bool CanCastTo(Type fromType, object o)
		{
			return true;
		}

		public override IMessage Invoke(IMessage msg)
		{
			IMethodCallMessage call=(IMethodCallMessage)msg;
			if (call.MethodName=="ToString")
			{
				return new ReturnMessage(typeName,null,0,call.LogicalCallContext,call);
			}
			Console.WriteLine("VS: {0}.{1}({2})",call.MethodBase.DeclaringType.Name,call.MethodName,string.Join(", ",call.Args));
			if (call.MethodName=="AddFromTemplate")
			{
				ProjectCount++;
			}
			if (call.MethodName=="AddNamedCommand2")
			{
				CommandName=(string)call.Args[1];
			}
			Type type=((MethodInfo)call.MethodBase).ReturnType;
			object ret=null;
			if (type==typeof(int))
			{
				ret=ProjectCount;
			}
			else if (type==typeof(string))
			{
				ret=call.MethodName;
			}
			else if (type!=typeof(void))
			{
				ret=type.IsValueType ? Activator.CreateInstance(type) : Create(type.IsInterface ? type : typeof(IDisposable));
			}
			return new ReturnMessage(ret,call.Args,call.ArgCount,call.LogicalCallContext,call);
		}
	}

	public class Program
	{
		[STAThread]
		public static void Main(string[] args)
		{
			XmlDocument addInFile=new XmlDocument();
			addInFile.Load(args[0]);
			string progID=addInFile.GetElementsByTagName("FullClassName")[0].InnerText;
			string assemblyPath=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0])),addInFile.GetElementsByTagName("Assembly")[0].InnerText);
			IDTExtensibility2 addIn=(IDTExtensibility2)Assembly.LoadFrom(assemblyPath).CreateInstance(progID);

			object application=HostObject.Create(typeof(DTE2));
			object addInInst=HostObject.Create(typeof(AddIn));
			Array custom=new object[0];
			if (addInFile.GetElementsByTagName("CommandPreload")[0].InnerText=="1")
			{
				addIn.OnConnection(application,ext_ConnectMode.ext_cm_UISetup,addInInst,ref custom);
			}
			addIn.OnConnection(application,ext_ConnectMode.ext_cm_AfterStartup,addInInst,ref custom);

			// The user picks the command on the Tools menu.
			string commandName=progID + "." + HostObject.CommandName;
			IDTCommandTarget target=(IDTCommandTarget)addIn;
			vsCommandStatus status=vsCommandStatus.vsCommandStatusUnsupported;
			object commandText=null,varIn=null,varOut=null;
			bool handled=false;
			target.QueryStatus(commandName,vsCommandStatusTextWanted.vsCommandStatusTextWantedNone,ref status,ref commandText);
			Console.WriteLine("QueryStatus {0}: {1}",commandName,status);
			target.Exec(commandName,vsCommandExecOption.vsCommandExecOptionDoDefault,ref varIn,ref varOut,ref handled);
			Console.WriteLine("Exec {0}: handled={1}",commandName,handled);

			addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown,ref custom);
		}
	}
}
