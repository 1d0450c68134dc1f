// Part of the Visual Studio stand-in (see Host.cs): its object model, with only the members the
// add-in calls. Plain classes, put behind the real interop interfaces by Proxy.
namespace VisualStudioStandIn {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Reflection;
	using System.Runtime.Remoting;
	using System.Runtime.Remoting.Messaging;
	using System.Runtime.Remoting.Proxies;
	using EnvDTE;
	using EnvDTE80;
	using Microsoft.VisualStudio.CommandBars;

	/// <summary>Shows a plain object as an interop interface: each call goes to the member of the same name.</summary>
	public class Proxy : RealProxy
	{
		// Calls come from the add-in's socket threads too; the model takes one at a time, as Visual Studio's does.
		private static readonly object model = new object();
		private readonly object target;

		private Proxy(Type type, object target) : base(type)
		{
			this.target = target;
		}

		public static T Of<T>(object target)
		{
			return (T)new Proxy(typeof(T), target).GetTransparentProxy();
		}

		public static object Target(object proxy)
		{
			return ((Proxy)RemotingServices.GetRealProxy(proxy)).target;
		}

		public override IMessage Invoke(IMessage message)
		{
			IMethodCallMessage call = (IMethodCallMessage)message;
			object[] args = call.Args;
			MethodInfo method = target.GetType().GetMethod(call.MethodName);
			if (method == null)
				return new ReturnMessage(new NotImplementedException(call.MethodName + " is not in the stand-in"), call);
			try {
				lock (model) {
					object result = method.Invoke(target, args);
					return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
				}
			} catch (TargetInvocationException e) {
				return new ReturnMessage(e.InnerException, call);
			}
		}
	}

	public class VsDte
	{
		public readonly VsWindow MainWindow = new VsWindow();
		public readonly VsCommands commands = new VsCommands();
		public readonly VsCommandBars commandBars = new VsCommandBars();
		public readonly VsDocuments documents = new VsDocuments();
		public readonly VsSolution solution = new VsSolution();

		/// <summary>
		/// Always a fixed value here, while Visual Studio gives its own locale ID.
		/// </summary>
		public int LocaleID { get { return 1033; } }
		public Commands Commands { get { return Proxy.Of<Commands2>(commands); } }
		public object CommandBars { get { return Proxy.Of<CommandBars>(commandBars); } }
		public Documents Documents { get { return Proxy.Of<Documents>(documents); } }
		public Solution Solution { get { return Proxy.Of<Solution>(solution); } }
		public Document ActiveDocument { get { return documents.Active == null ? null : Proxy.Of<Document>(documents.Active); } }
		public Window ActiveWindow { get { return Proxy.Of<Window>(documents.Active == null ? MainWindow : documents.Active.window); } }
	}

	public class VsAddIn
	{
		public string ProgID;
	}

	public class VsCommands
	{
		public readonly List<VsCommand> list = new List<VsCommand>();

		/// <summary>
		/// Only the name and button text are kept; the tooltip, bitmap, context GUIDs, status,
		/// style and control type are ignored.
		/// </summary>
		public Command AddNamedCommand2(AddIn AddInInstance, string Name, string ButtonText, string Tooltip, bool MSOButton, object Bitmap, ref object[] ContextUIGUIDs, int vsCommandStatusValue, int CommandStyleFlags, vsCommandControlType ControlType)
		{
			VsCommand command = new VsCommand { Name = ((VsAddIn)Proxy.Target(AddInInstance)).ProgID + "." + Name, ButtonText = ButtonText };
			list.Add(command);
			Console.WriteLine("command " + command.Name + " added");
			return Proxy.Of<Command>(command);
		}
	}

	public class VsCommand
	{
		public string Name, ButtonText;

		public object AddControl(object Owner, int Position)
		{
			VsButton button = new VsButton { Caption = ButtonText };
			((VsCommandBar)Proxy.Target(Owner)).buttons.Insert(Position - 1, button);
			return Proxy.Of<CommandBarButton>(button);
		}
	}

	public class VsCommandBars
	{
		/// <summary>
		/// Only these two built-in bars exist here, where Visual Studio has many.
		/// </summary>
		public readonly Dictionary<string, VsCommandBar> bars = new Dictionary<string, VsCommandBar> {
			{ "MenuBar", new VsCommandBar() }, { "Toolbox", new VsCommandBar() },
		};

		public CommandBar this[object Index] {
			get {
				VsCommandBar bar;
				if (!bars.TryGetValue((string)Index, out bar))
					throw new ArgumentException("no command bar " + Index);
				return Proxy.Of<CommandBar>(bar);
			}
		}

		public CommandBar Add(object Name, object Position, object MenuBar, object Temporary)
		{
			bars.Add((string)Name, new VsCommandBar());
			Console.WriteLine("toolbar " + Name + " created");
			return this[Name];
		}
	}

	// A command bar, which is also its own Controls collection.
	public class VsCommandBar
	{
		public readonly List<VsButton> buttons = new List<VsButton>();

		public bool Enabled { get; set; }
		public bool Visible { get; set; }
		public CommandBarControls Controls { get { return Proxy.Of<CommandBarControls>(this); } }
		public int Count { get { return buttons.Count; } }
	}

	public class VsButton
	{
		public string Caption;

		public stdole.StdPicture Picture { get; set; }
	}

	public class VsDocuments
	{
		public readonly List<VsDocument> list = new List<VsDocument>();
		public VsDocument Active;

		// Opens the file, or finds it open, and makes it the active document.
		public Document Open(string PathName, string Kind, bool ReadOnly)
		{
			string path = Path.GetFullPath(PathName);
			Active = list.Find(document => document.FullName == path);
			if (Active == null) {
				Active = new VsDocument(path, File.ReadAllLines(path));
				list.Add(Active);
			}
			Console.WriteLine("document " + path + " opened");
			return Proxy.Of<Document>(Active);
		}
	}

	public class VsDocument
	{
		public readonly string[] lines;
		public readonly VsWindow window = new VsWindow();
		public readonly VsSelection selection;

		public VsDocument(string fullName, string[] lines)
		{
			FullName = fullName;
			this.lines = lines;
			selection = new VsSelection(this);
		}

		public string FullName { get; private set; }
		public string Type { get { return "Text"; } }
		/// <summary>
		/// Always 4 here, while Visual Studio takes the tab size from its editor settings.
		/// </summary>
		public int TabSize { get { return 4; } }
		public object Selection { get { return Proxy.Of<TextSelection>(selection); } }
		public Window ActiveWindow { get { return Proxy.Of<Window>(window); } }
	}

	public class VsSelection
	{
		private readonly VsDocument document;

		public VsSelection(VsDocument document)
		{
			this.document = document;
		}

		public int CurrentLine { get; private set; } = 1;
		public int CurrentColumn { get; private set; } = 1;
		public string Text { get; set; } = "";

		/// <summary>
		/// Extend is ignored, so this stub never extends the selection, unlike Visual Studio.
		/// </summary>
		public void MoveTo(int Line, int Column, bool Extend)
		{
			CurrentLine = Line;
			CurrentColumn = Column;
			Text = "";
			Console.WriteLine("cursor at line " + Line + ", column " + Column);
		}

		// Selects the whole line the cursor is on, with its line end.
		public void SelectLine()
		{
			// The stub appends "\n" whatever the file used, since ReadAllLines drops line ends;
			// Visual Studio keeps the file's own line end.
			Text = document.lines[CurrentLine - 1] + "\n";
		}
	}

	public class VsSolution
	{
		public readonly VsProjects projects = new VsProjects();

		public Projects Projects { get { return Proxy.Of<Projects>(projects); } }

		/// <summary>
		/// The file is only recorded and never read, where Visual Studio loads it as a project;
		/// Exclusive is ignored.
		/// </summary>
		public Project AddFromFile(string FileName, bool Exclusive)
		{
			projects.Add(new VsProject { FullName = FileName });
			Console.WriteLine("project " + FileName + " added to the solution");
			return projects.Item(projects.Count);
		}
	}

	public class VsProjects : List<VsProject>
	{
		public Project Item(object index)
		{
			return Proxy.Of<Project>(this[(int)index - 1]);
		}
	}

	public class VsProject
	{
		public string FullName { get; set; }
	}

	public class VsWindow
	{
		private static int windows = 0;

		/// <summary>
		/// Handles are counted up from one and are not windows the operating system knows.
		/// </summary>
		public IntPtr HWnd { get; } = new IntPtr(++windows);
	}
}
