/*
 * xUnit tests that drive the updater window end to end, serving each update from a small HTTP
 * server that runs on a background thread over a loopback port the OS picks. Each test instance
 * makes its own folder, URL and listener, and Dispose stops the listener and deletes the folder.
 * ServeZip puts the archive into m_Files, and Serve answers from there and logs each request line
 * in m_Requests. Install and Show pump the window's messages until an outcome shows, while a
 * second thread closes any other form that opens. Parallel runs are disabled because the tests
 * share process-wide state such as TEMP, the cross-thread check and the static box counter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarvoNia.Tests
{
	/// <summary>
	/// What the updater does, through frmUpdater as Updater.Main joins it, against an HTTP server of the test's own on 127.0.0.1.
	/// Branding comes from tests/App.config.
	/// </summary>
	public class UpdaterTests : IDisposable
	{
		#region Private Variables
		private TcpListener m_Listener = new TcpListener(IPAddress.Loopback, 0);
		private Dictionary<string, byte[]> m_Files = new Dictionary<string, byte[]>();
		private List<string> m_Requests = new List<string>();
		/// <summary>
		/// Static, so it counts the boxes closed across all instances; Install compares it with a
		/// snapshot taken before it starts.
		/// </summary>
		private static volatile int m_Boxes = 0;
		/// <summary>
		/// A fresh name per instance keeps each test's folder, archive path and URL apart.
		/// </summary>
		private string m_Name = Guid.NewGuid().ToString("N") + ".zip";
		private string m_Folder;
		private string m_App;
		private string m_Url;
		#endregion

		public UpdaterTests()
		{
			m_Folder = Path.Combine(Path.GetTempPath(), "updater-" + m_Name);
			m_App = Path.Combine(m_Folder, "app");
			Directory.CreateDirectory(m_App);
			// Whatever reads TEMP while a test runs then lands inside m_Folder, which Dispose
			// deletes.
			Environment.SetEnvironmentVariable("TEMP", m_Folder);
			// As under a debugger: a control that is touched off the window's thread throws.
			Control.CheckForIllegalCrossThreadCalls = true;
			m_Listener.Start();
			// Port 0 lets the OS choose a free port, which can only be read back from
			// LocalEndpoint after Start.
			m_Url = "http://127.0.0.1:" + ((IPEndPoint)m_Listener.LocalEndpoint).Port + "/" + m_Name;
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			// Stopping the listener makes the blocked AcceptTcpClient in Serve throw
			// SocketException, which ends that thread.
			m_Listener.Stop();
			Directory.Delete(m_Folder, true);
		}

		#region Helpers
		/// <summary>
		/// Answers each request with the file at its path (also in a proxy's absolute form), 407 for /proxy.zip, else 404.
		/// </summary>
		private void Serve()
		{
			try
			{
				while (true)
				{
					using (TcpClient client = m_Listener.AcceptTcpClient())
					{
						NetworkStream stream = client.GetStream();
						StreamReader reader = new StreamReader(stream);
						string sRequest = reader.ReadLine();
						m_Requests.Add(sRequest);
						// Skips the headers up to the blank line; at the end of the stream
						// ReadLine returns null, which also ends the loop.
						while (!string.IsNullOrEmpty(reader.ReadLine())) { }
						string sPath = new Uri(new Uri("http://host"), sRequest.Split(' ')[1]).AbsolutePath;
						byte[] body = m_Files.ContainsKey(sPath) ? m_Files[sPath] : new byte[0];
						// A path with no file gives an empty body and 404, or 407 if the path is
						// /proxy.zip, so a request sent through this server as a proxy can fail
						// with the proxy error.
						string sStatus = m_Files.ContainsKey(sPath) ? "200 OK" : (sPath == "/proxy.zip" ? "407 Proxy Authentication Required" : "404 Not Found");
						// Content-Length and Connection: close mark where the body ends; leaving
						// the using block then closes the connection.
						byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + sStatus + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
						stream.Write(head, 0, head.Length);
						stream.Write(body, 0, body.Length);
					}
				}
			}
			catch (SocketException)
			{
			}
		}

		/// <summary>
		/// Serves a zip archive of name/text pairs at m_Url, with a password where one is given.
		/// </summary>
		private void ServeZip(string password, params string[] nameAndText)
		{
			MemoryStream memory = new MemoryStream();
			using (ZipOutputStream zip = new ZipOutputStream(memory))
			{
				zip.Password = password;
				// Entries come in pairs: a name at each even index and its text after it.
				for (int i = 0; i < nameAndText.Length; i += 2)
				{
					zip.PutNextEntry(new ZipEntry(nameAndText[i]));
					byte[] text = Encoding.UTF8.GetBytes(nameAndText[i + 1]);
					zip.Write(text, 0, text.Length);
				}
			}
			m_Files["/" + m_Name] = memory.ToArray();
		}

		/// <summary>
		/// Shows the window for these arguments and pumps its messages until done says so, while another thread closes each message box it shows.
		/// </summary>
		private frmUpdater Show(Func<frmUpdater, bool> done, params string[] args)
		{
			frmUpdater form = new frmUpdater(new CommandLine.Arguments(args));
			new Thread(() => CloseBoxes(form)) { IsBackground = true }.Start();
			form.Show();
			DateTime end = DateTime.Now.AddSeconds(30);
			// The loop also waits until every other form has closed, so no box stays open after
			// Show returns.
			while (!done(form) || Application.OpenForms.Cast<Form>().Any(box => !(box is frmUpdater)))
			{
				Assert.True(DateTime.Now < end, "Timed out: " + Find(form, "lblInfo").Text);
				// DoEvents runs the window's pending events on this thread; without it the form
				// would never update while the test waits.
				Application.DoEvents();
				Thread.Sleep(50);
			}
			return form;
		}

		private void CloseBoxes(frmUpdater form)
		{
			while (!form.IsDisposed)
			{
				try
				{
					foreach (Form box in Application.OpenForms.Cast<Form>().Where(box => !(box is frmUpdater)).ToList())
					{
						// Invoke runs Close on the box's own thread, since
						// CheckForIllegalCrossThreadCalls makes a direct call from here throw.
						box.Invoke(new MethodInvoker(box.Close));
						m_Boxes++;
					}
				}
				catch (InvalidOperationException)
				{
				}
				// A box that closes, or a form list that changes, between the snapshot and Invoke
				// can throw InvalidOperationException; the loop just tries again on its next pass.
				Thread.Sleep(50);
			}
		}

		/// <summary>
		/// Shows the window for an install into m_App until it shows its outcome: the restart button, or an error and its message box.
		/// </summary>
		private frmUpdater Install(params string[] args)
		{
			int iBoxes = m_Boxes;
			// Since && binds tighter than ||, this is done when Restart shows, or when a box has
			// been closed since the call began while Cancel shows and picStart does not.
			return Show(form => Find(form, "btnRestart").Visible || m_Boxes > iBoxes && Find(form, "btnCancel").Visible && !Find(form, "picStart").Visible,
				new string[] { "/Path:" + m_App }.Concat(args).ToArray());
		}

		private static Control Find(Form form, string name)
		{
			// Searches nested controls too; a name with no match makes the [0] throw.
			return form.Controls.Find(name, true)[0];
		}
		#endregion

		[Fact]
		public void Arguments_AreReadByNameInEitherForm()
		{
			// IndexOfAny splits at whichever of ':' or '=' comes first, so "-Path=C:\App" splits
			// at '=' (index 5) and keeps the drive colon in the value.
			CommandLine.Arguments args = new CommandLine.Arguments(new string[] { "/Download:http://host:8080/u.zip", "-Path=C:\\App", "/AutoDetect", "/proxyhost:proxy" });
			Assert.Equal("http://host:8080/u.zip", args["Download"]);
			Assert.Equal("C:\\App", args["path"]);
			Assert.Equal("", args["AutoDetect"]);
			Assert.Equal("proxy", args["ProxyHost"]);
			Assert.False(args.ContainsKey("Executable"));
		}

		[Fact]
		public void Install_ReplacesAndCreatesFilesWhereTempIsMissing()
		{
			Environment.SetEnvironmentVariable("TEMP", null);
			File.WriteAllText(Path.Combine(m_App, "readme.txt"), "old");
			ServeZip(null, "readme.txt", "new", "sub/app.sh", "echo hi");
			frmUpdater form = Install("/Download:" + m_Url);
			// With TEMP unset the test expects the archive to be saved in the Personal folder, and
			// deletes it there because Dispose only removes m_Folder.
			string sSaved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), m_Name);
			Assert.True(File.Exists(sSaved));
			File.Delete(sSaved);
			Assert.Equal("new", File.ReadAllText(Path.Combine(m_App, "readme.txt")));
			Assert.Equal("echo hi", File.ReadAllText(Path.Combine(m_App, "sub", "app.sh")));
			Assert.Equal("Completed downloading update.", Find(form, "lblInfo").Text);
			Assert.Equal("Close", Find(form, "btnRestart").Text);
			form.Dispose();
		}

		[Fact]
		public void Password_OpensOnlyWithTheRightOne()
		{
			ServeZip("secret", "readme.txt", "locked");
			frmUpdater form = Install("/Download:" + m_Url, "/Password:wrong");
			Assert.StartsWith("Unable to complete update", Find(form, "lblInfo").Text);
			Assert.True(Find(form, "btnCancel").Enabled);
			form.Dispose();
			form = Install("/Download:" + m_Url, "/Password:secret");
			Assert.Equal("locked", File.ReadAllText(Path.Combine(m_App, "readme.txt")));
			form.Dispose();
		}

		[Fact]
		public void Errors_NameTheirCauseAndShowCancel()
		{
			frmUpdater form = Install("/Download:" + m_Url);
			Assert.Contains("'" + m_Url + "'", Find(form, "lblInfo").Text);
			form.Dispose();
			// Starting and then stopping a listener gives a port that nothing listens on, so the
			// connection is refused.
			TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
			closed.Start();
			closed.Stop();
			form = Install("/Download:http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port + "/u.zip");
			Assert.Contains("Please check that you are connected", Find(form, "lblInfo").Text);
			form.Dispose();
			// The .invalid domain never resolves, so only a proxy, here the test's own server, can
			// answer; the server gives 407 for /proxy.zip.
			form = Install("/Download:http://updates.invalid/proxy.zip", "/ProxyHost:127.0.0.1", "/ProxyPort:" + ((IPEndPoint)m_Listener.LocalEndpoint).Port);
			Assert.Contains("You connect to the internet via a proxy", Find(form, "lblInfo").Text);
			form.Dispose();
			// The entry points one level above m_App, into m_Folder, where the test then checks
			// that no file was written.
			ServeZip(null, "../outside.txt", "escaped");
			form = Install("/Download:" + m_Url);
			Assert.StartsWith("Unable to complete update", Find(form, "lblInfo").Text);
			Assert.False(File.Exists(Path.Combine(m_Folder, "outside.txt")));
			form.Dispose();
			// /proc/version stands for a file in use: no one may delete or rename it.
			ServeZip(null, "version", "new");
			form = Install("/Download:" + m_Url, "/Path:/proc");
			Assert.StartsWith("Unable to complete update", Find(form, "lblInfo").Text);
			form.Dispose();
		}

		[Fact]
		public void Proxy_TakesTheRequestWhereItsPortIsANumber()
		{
			ServeZip(null, "readme.txt", "proxied");
			string sPort = ((IPEndPoint)m_Listener.LocalEndpoint).Port.ToString();
			frmUpdater form = Install("/Download:http://updates.invalid/" + m_Name, "/ProxyHost:127.0.0.1", "/ProxyPort:" + sPort);
			Assert.StartsWith("GET http://updates.invalid/" + m_Name, m_Requests.Last());
			Assert.Equal("proxied", File.ReadAllText(Path.Combine(m_App, "readme.txt")));
			form.Dispose();
			// The port "NNNNx" is not a number, so the request is expected to go straight to
			// m_Url; if updates.invalid were used as the proxy, the download could not succeed.
			form = Install("/Download:" + m_Url, "/ProxyHost:updates.invalid", "/ProxyPort:" + sPort + "x");
			Assert.StartsWith("GET /" + m_Name, m_Requests.Last());
			Assert.True(Find(form, "btnRestart").Visible);
			form.Dispose();
		}

		[Fact]
		public void Restart_StartsTheExecutableWithItsArgumentsAndCloses()
		{
			string sProgram = Path.Combine(m_App, "start.sh");
			// The script writes its arguments to a file beside itself, which lets the test see
			// what the window passed.
			File.WriteAllText(sProgram, "#!/bin/sh\necho \"$@\" > \"$0.out\"\n");
			Process.Start("chmod", "+x " + sProgram).WaitForExit();
			ServeZip(null, "readme.txt", "new");
			frmUpdater form = Install("/Download:" + m_Url, "/Executable:" + sProgram, "/Arguments:--updated now");
			Assert.Equal("Acme is up to date.", Find(form, "lblInfo").Text);
			Assert.Equal("Start Acme", Find(form, "btnRestart").Text);
			((Button)Find(form, "btnRestart")).PerformClick();
			Assert.True(form.IsDisposed || !form.Visible);
			DateTime end = DateTime.Now.AddSeconds(10);
			while (!File.Exists(sProgram + ".out") && DateTime.Now < end) Thread.Sleep(50);
			// echo "$@" joins its arguments with spaces, so this passes whether "--updated now"
			// arrived as one argument or as two.
			Assert.Equal("--updated now\n", File.ReadAllText(sProgram + ".out"));
		}

		[Fact]
		public void Restart_NamesAMissingExecutableAndReadsClose()
		{
			ServeZip(null, "readme.txt", "new");
			frmUpdater form = Install("/Download:" + m_Url, "/Executable:" + Path.Combine(m_App, "gone.exe"));
			Assert.Contains("'" + Path.Combine(m_App, "gone.exe") + "'", Find(form, "lblInfo").Text);
			Assert.Equal("Close", Find(form, "btnRestart").Text);
			form.Dispose();
		}

		[Fact]
		public void Branding_TitleTextAndColoursComeFromTheConfig()
		{
			// A done check that is always true returns as soon as no other form is open, so the
			// window is still in its first state.
			frmUpdater form = Show(f => true);
			Assert.Equal("Acme Updater", form.Text);
			Assert.Equal("Fetching Acme...", Find(form, "lblInfo").Text);
			BlendPanel panel = (BlendPanel)Find(form, "pnlBackground");
			Assert.Equal(Color.FromArgb(0xFF, 0xE0, 0xC0), panel.BackColor);
			Assert.Equal(Color.FromArgb(0, 64, 128), panel.SecondColor);
			form.Dispose();
		}

		[Fact]
		public void Cancel_ClosesTheWaitingWindow()
		{
			frmUpdater form = Show(f => true);
			Assert.True(Find(form, "btnCancel").Visible);
			Assert.False(Find(form, "btnRestart").Visible);
			((Button)Find(form, "btnCancel")).PerformClick();
			Assert.True(form.IsDisposed || !form.Visible);
		}
	}
}
