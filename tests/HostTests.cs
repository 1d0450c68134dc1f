namespace cnvs8addin.Tests {
	using System;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.Threading;
	using VisualStudioStandIn;
	using Xunit;

	// The add-in as the Visual Studio stand-in drives it, with the test as the peer program on its fixed ports.
	public class HostTests : IDisposable
	{
		[DllImport("user32")]
		private static extern int GetForegroundWindow();

		private readonly Host host = new Host();
		/// <summary>
		/// The port the add-in sends its command lines to.
		/// </summary>
		private readonly TcpListener peer = new TcpListener(IPAddress.Loopback, 13680);
		private Socket connection;
		/// <summary>
		/// A non-ASCII letter in the name carries the path's encoding into the messages that are
		/// compared, and the GUID keeps runs apart.
		/// </summary>
		private readonly string file = Path.Combine(Path.GetTempPath(), "na\u00efve-" + Guid.NewGuid().ToString("N") + ".txt");

		public HostTests()
		{
			File.WriteAllText(file, "hello\nreturn counter;\n\tab\tcd\nx = a[i];\n");
			// Each test binds a new listener to the same port, so rebinding must work right after
			// the previous test's Stop.
			peer.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			peer.Start();
			host.Load(Host.AddInBeside("cnvs8addin.AddIn"));
			host.Start();
		}

		public void Dispose()
		{
			host.Shutdown();
			connection?.Close();
			peer.Stop();
			File.Delete(file);
		}

		// The next line the add-in sends to the peer.
		private string Received()
		{
			if (connection == null) {
				// The add-in connects on its first send, and the socket is kept for later lines
				// and for replies.
				connection = peer.AcceptSocket();
				connection.ReceiveTimeout = 10000;
			}
			MemoryStream line = new MemoryStream();
			byte[] one = new byte[1];
			// Reading one byte at a time stops exactly at the newline, so nothing of the next line
			// is taken. A closed connection also ends the line, and silence throws after the
			// 10-second timeout.
			while (connection.Receive(one) == 1 && one[0] != '\n')
				line.WriteByte(one[0]);
			return Encoding.UTF8.GetString(line.ToArray());
		}

		// Sends the messages on one connection to the add-in, closes it, and waits for the add-in to close its end.
		private static void Send(params string[] messages)
		{
			using (TcpClient client = new TcpClient("127.0.0.1", 13695)) {
				byte[] bytes = Encoding.UTF8.GetBytes(string.Concat(messages));
				client.GetStream().Write(bytes, 0, bytes.Length);
				// Ending the send side marks the end of the messages. A read of 0 then proves the
				// add-in has closed its end too.
				client.Client.Shutdown(SocketShutdown.Send);
				client.ReceiveTimeout = 10000;
				Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
			}
		}

		private static void WaitFor(Func<bool> done)
		{
			// Polls every 20 ms for up to ten seconds and then fails the test.
			DateTime end = DateTime.Now.AddSeconds(10);
			while (!done()) {
				Assert.True(DateTime.Now < end, "timed out");
				Thread.Sleep(20);
			}
		}

		private bool CursorAt(int line, int column)
		{
			VsDocument active = host.dte.documents.Active;
			return active != null && active.FullName == file && active.selection.CurrentLine == line && active.selection.CurrentColumn == column;
		}

		[Fact]
		public void SetUpMakesTheToolbarWithFourButtonsAndPictures()
		{
			VsCommandBar toolbar = host.dte.commandBars.bars["cnvs8addin"];

			Assert.Equal(new[] { "codenav", "retrieve", "powergrep", "grep" }, toolbar.buttons.Select(button => button.Caption));
			Assert.All(toolbar.buttons, button => Assert.NotNull(button.Picture));
		}

		[Fact]
		public void OpenMessageOpensTheFileAtLineAndColumnPlusOneInFront()
		{
			for (int i = 0; i < 10; i++)
				Send(); // the peer connects for each message: more than ten connections are served
			// Another window has the focus (the stand-in's start, or an earlier test's document).
			Send("open\nFULLPATH\n" + file + "\nPOSITION\n2.5\n\n");

			WaitFor(() => CursorAt(2, 6));
			// The document's window must have been brought to the front.
			Assert.Equal(host.dte.documents.Active.window.HWnd.ToInt32(), GetForegroundWindow());
		}

		[Fact]
		public void OpenMessagePositionForms()
		{
			// A lone "12" gives column 1, even though the file has only four lines. With no
			// POSITION the cursor goes to 1.1, and CRLF line ends work the same way.
			Send("open\nFULLPATH\n" + file + "\nPOSITION\n12\n\n");
			WaitFor(() => CursorAt(12, 1));
			Send("open\nFULLPATH\n" + file + "\n\n");
			WaitFor(() => CursorAt(1, 1));
			Send("open\r\nFULLPATH\r\n" + file + "\r\nPOSITION\r\n3.4\r\n\r\n");
			WaitFor(() => CursorAt(3, 5));
		}

		[Fact]
		public void OpenMessageAddsAProjectToTheSolutionOnce()
		{
			string project = Path.Combine(Path.GetTempPath(), "peer.csproj");

			// All three messages go on one connection, and waiting on the last one means the two
			// project messages are already handled.
			Send("open\nFULLPATH\n" + project + "\n\n", "open\nFULLPATH\n" + project + "\n\n", "open\nFULLPATH\n" + file + "\n\n");

			WaitFor(() => CursorAt(1, 1));
			Assert.Equal(new[] { project }, host.dte.solution.projects.Select(p => p.FullName));
		}

		[Fact]
		public void CodenavSendsTheCursorsLocation()
		{
			host.Open(file, 2, 3, "");
			host.Click("codenav");

			// The column goes out as one less than the cursor's (3 becomes 2), and the path is
			// sent in braces.
			Assert.Equal("edit-file {" + file + "} 2.2", Received());
		}

		[Fact]
		public void SearchCommandsSendTheSelectionOrTheWordUnderTheCursor()
		{
			host.Click("powergrep"); // no active document: nothing is sent
			host.Open(file, 1, 1, "  some text ");
			host.Click("retrieve");
			host.Open(file, 3, 9, "");
			host.Click("grep");
			host.Open(file, 4, 7, ""); // a word of one character, between brackets
			host.Click("grep");

			Assert.Equal("retrieve {some text}", Received());
			Assert.Equal("grep {cd}", Received());
			Assert.Equal("grep {i}", Received());
		}

		[Fact]
		public void RepliesFromThePeerAreReadAndLaterCommandsArrive()
		{
			host.Open(file, 2, 8, "");
			host.Click("grep");
			Assert.Equal("grep {counter}", Received());

			// A reply line from the peer must not stop the next command from going out on the same
			// connection.
			connection.Send(Encoding.ASCII.GetBytes("ok\n"));
			host.Click("retrieve");
			Assert.Equal("retrieve {counter}", Received());
		}

		[Fact]
		public void ShutdownClosesTheListeningPort()
		{
			host.Shutdown();

			// After Shutdown, nothing accepts connections on the add-in's port, so connecting
			// throws.
			Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 13695));
		}
	}
}
