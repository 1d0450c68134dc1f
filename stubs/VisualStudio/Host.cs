// Stand-in for Visual Studio, the host that loads the add-in: it does the host's part and no more.
// It reads the .AddIn registration file, creates the class it names and calls it as Visual Studio
// does: OnConnection (ext_cm_UISetup) and OnStartupComplete; then each line of standard input is a
// toolbar click, "<command> <file> <line> <column> [selected text]"; at end of input, OnBeginShutdown
// and OnDisconnection.
// It prints what it does. Visual Studio itself can't run here.
namespace VisualStudioStandIn {
	using System;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Xml.Linq;
	using EnvDTE;
	using EnvDTE80;
	using Extensibility;

	public class Host
	{
		public readonly VsDte dte = new VsDte();
		private readonly VsAddIn addIn = new VsAddIn();
		private object connect;
		private Array custom = new object[0];

		public static string AddInBeside(string name)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
		}

		// Reads the registration file and creates the add-in's class from the assembly it names.
		public void Load(string addInFile)
		{
			XNamespace ns = "http://schemas.microsoft.com/AutomationExtensibility";
			XElement registration = XDocument.Load(addInFile).Root.Element(ns + "Addin");
			string assembly = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(addInFile)), (string)registration.Element(ns + "Assembly"));
			addIn.ProgID = (string)registration.Element(ns + "FullClassName");
			connect = Assembly.LoadFrom(assembly).CreateInstance(addIn.ProgID);
		}

		public void Start()
		{
			IDTExtensibility2 extension = (IDTExtensibility2)connect;
			extension.OnConnection(Proxy.Of<DTE2>(dte), ext_ConnectMode.ext_cm_UISetup, Proxy.Of<AddIn>(addIn), ref custom);
			extension.OnStartupComplete(ref custom);
			foreach (var bar in dte.commandBars.bars.Where(bar => bar.Value.buttons.Count > 0))
				Console.WriteLine("toolbar " + bar.Key + ": " + string.Join(", ", bar.Value.buttons.Select(button => button.Caption + (button.Picture != null ? " (picture set)" : " (no picture)"))));
		}

		// Opens the file as the active document, with the cursor and the selection there.
		public void Open(string file, int line, int column, string selected)
		{
			dte.documents.Open(file, "Auto", false);
			dte.documents.Active.selection.MoveTo(line, column, false);
			dte.documents.Active.selection.Text = selected;
		}

		public vsCommandStatus QueryStatus(string command)
		{
			vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
			object text = null;
			((IDTCommandTarget)connect).QueryStatus(addIn.ProgID + "." + command, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
			return status;
		}

		// A toolbar click: asks the command's state and runs it when it is enabled.
		public bool Click(string command)
		{
			bool enabled = (QueryStatus(command) & vsCommandStatus.vsCommandStatusEnabled) != 0;
			object varIn = null, varOut = null;
			bool handled = false;
			Console.WriteLine(command + (enabled ? ": enabled" : ": not enabled"));
			if (enabled)
				((IDTCommandTarget)connect).Exec(addIn.ProgID + "." + command, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
			return enabled;
		}

		public void Shutdown()
		{
			((IDTExtensibility2)connect).OnBeginShutdown(ref custom);
			((IDTExtensibility2)connect).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
		}

		public static int Main(string[] args)
		{
			Host host = new Host();
			host.Load(args.Length > 0 ? args[0] : AddInBeside("cnvs8addin.AddIn"));
			host.Start();
			string line;
			while ((line = Console.ReadLine()) != null) {
				string[] words = line.Split(new[] { ' ' }, 5);
				try {
					host.Open(words[1], int.Parse(words[2]), int.Parse(words[3]), words.Length > 4 ? words[4] : "");
					host.Click(words[0]);
				} catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is IOException) {
					Console.WriteLine("usage: <command> <file> <line> <column> [selected text]: " + e.Message);
				}
			}
			host.Shutdown();
			return 0;
		}
	}
}
