/*
 * End-to-end tests of the helper process: the constructor reserves three loopback ports and starts
 * a background HTTP server over the files dictionary, each test launches the built helper with
 * startHelper, and the tests drive it with length-prefixed commands such as getfile, initmd5,
 * delfile and delpath. getFile reads the reply frame, askPolicy reads a NUL-terminated
 * cross-domain policy, and Dispose kills every started helper and closes the web server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace dcjhelper.Tests
{
	// Each test starts the built helper as a user does, in a fresh folder on free ports, serves the md5 list
	// and the resources from an HttpListener, and speaks the framed protocol over TCP.
	public class HelperTests : IDisposable
	{
		/// <summary>
		/// Only their difference matters: a list holding MD5_NEW disagrees with one holding
		/// MD5_OLD.
		/// </summary>
		private const string MD5_OLD = "00000000000000000000000000000000";
		private const string MD5_NEW = "11111111111111111111111111111111";

		/// <summary>
		/// Resources the web server answers with, keyed by URL path without the leading slash;
		/// locked because serve reads it on its own thread.
		/// </summary>
		private Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
		private HttpListener web = new HttpListener();
		private string webUrl;
		/// <summary>
		/// Working folder of the helper in most tests; relative paths in commands resolve against
		/// it.
		/// </summary>
		private string folder = Directory.CreateTempSubdirectory("dcjhelper").FullName;
		/// <summary>
		/// ports[0] is the helper's main port, ports[1] its security port, ports[2] the web
		/// server's.
		/// </summary>
		private int[] ports;
		/// <summary>
		/// Every helper started, so Dispose can kill each process tree even when a test fails.
		/// </summary>
		private List<Process> helpers = new List<Process>();

		public HelperTests()
		{
			// Port 0 lets the OS pick a free port; all three are started before any is stopped, so
			// the three are distinct, then stopped so the helper and HttpListener can bind them.
			TcpListener[] listeners = { new TcpListener(IPAddress.Loopback, 0), new TcpListener(IPAddress.Loopback, 0), new TcpListener(IPAddress.Loopback, 0) };
			foreach (TcpListener listener in listeners)
			{
				listener.Start();
			}
			ports = Array.ConvertAll(listeners, listener => ((IPEndPoint)listener.LocalEndpoint).Port);
			Array.ForEach(listeners, listener => listener.Stop());
			webUrl = "http://127.0.0.1:" + ports[2] + "/";
			web.Prefixes.Add(webUrl);
			web.Start();
			// A background thread never keeps the test process alive.
			new Thread(serve) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			helpers.ForEach(helper => helper.Kill(true));
			web.Close();
		}

		private void serve()
		{
			while (web.IsListening)
			{
				HttpListenerContext context;
				byte[] data;
				try
				{
					// Throws HttpListenerException once Dispose closes the listener, which ends
					// the thread.
					context = web.GetContext();
				}
				catch (HttpListenerException)
				{
					return;
				}
				lock (files)
				{
					// A request for /a.swf looks up "a.swf"; the query string is not part of
					// AbsolutePath, so getFile's extra query still finds the file.
					files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out data);
				}
				if (data == null)
				{
					// Unknown names get 404, which makes the helper's download fail.
					context.Response.StatusCode = 404;
				}
				else
				{
					context.Response.OutputStream.Write(data);
				}
				context.Response.Close();
			}
		}

		/// <summary>
		/// Replacing content changes what later downloads return, which tells a cached copy from a
		/// fresh download.
		/// </summary>
		private void serveFile(string name, string content)
		{
			lock (files)
			{
				files[name] = Encoding.UTF8.GetBytes(content);
			}
		}

		// the md5 list as the game's server packs it: zlib of (length byte, path, length byte, md5) entries
		private static byte[] md5List(string path, string md5)
		{
			MemoryStream packed = new MemoryStream();
			// Disposing the ZLibStream finishes the zlib data before packed is read;
			// MemoryStream.ToArray still works after the stream is closed.
			using (ZLibStream zStream = new ZLibStream(packed, CompressionLevel.Optimal))
			{
				foreach (string s in new[] { path, md5 })
				{
					// One length byte, so each string must stay under 256 bytes; it counts chars,
					// equal to bytes for these ASCII strings.
					zStream.WriteByte((byte)s.Length);
					zStream.Write(Encoding.UTF8.GetBytes(s));
				}
			}
			return packed.ToArray();
		}

		// dotnet dcjhelper.dll <main> <security> in workFolder; returns once it listens on the main port, or has exited
		private Process startHelper(string workFolder)
		{
			bool listening = false;
			Process helper = new Process();
			// Arguments are the main port, then the security port.
			helper.StartInfo = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "dcjhelper.dll") + " " + ports[0] + " " + ports[1]);
			helper.StartInfo.WorkingDirectory = workFolder;
			helper.StartInfo.RedirectStandardOutput = true;
			// Runs on another thread; e.Data is null when the output ends.
			helper.OutputDataReceived += (sender, e) => listening |= e.Data != null && e.Data.Contains("启动监听成功");
			helper.Start();
			helper.BeginOutputReadLine();
			helpers.Add(helper);
			// Waits up to 20 seconds; a helper that exits early also ends the wait, so callers
			// check HasExited where it matters.
			SpinWait.SpinUntil(() => listening || helper.HasExited, 20000);
			return helper;
		}

		// a helper in folder, connected on its main port, with the served "list" loaded by initmd5
		private NetworkStream startAndLoadList()
		{
			startHelper(folder);
			NetworkStream stream = connect(ports[0]);
			sendCommand(stream, "initmd5," + webUrl + "list");
			return stream;
		}

		private NetworkStream connect(int port)
		{
			// Reads time out after 20 seconds, so a missing reply fails the test instead of
			// hanging it.
			return new TcpClient("127.0.0.1", port) { ReceiveTimeout = 20000 }.GetStream();
		}

		// a pause above 0 sends the frame in three pieces: half the length, the rest of it with the text but its last 20 bytes, and those
		private static void sendCommand(NetworkStream stream, string command, int pause = 0)
		{
			byte[] payload = Encoding.UTF8.GetBytes(command);
			// Four-byte payload length in the machine's byte order, then the UTF-8 payload;
			// "delfile,y.swf" gives 4 + 13 = 17 bytes.
			byte[] frame = new byte[4 + payload.Length];
			BitConverter.GetBytes(payload.Length).CopyTo(frame, 0);
			payload.CopyTo(frame, 4);
			if (pause == 0)
			{
				stream.Write(frame);
				return;
			}
			// ..2 splits the length field itself; ^20.. needs a frame of at least 22 bytes, which
			// the long query gives.
			foreach (Range piece in new[] { ..2, 2..^20, ^20.. })
			{
				stream.Write(frame[piece]);
				Thread.Sleep(pause);
			}
		}

		private string getFile(NetworkStream stream, string path, string query = "", int pause = 0)
		{
			// The URL holds only the file name, so "res/a.swf" downloads /a.swf while the helper
			// caches it under res/a.swf.
			sendCommand(stream, "getfile," + path + "," + webUrl + Path.GetFileName(path) + query, pause);
			byte[] length = new byte[4];
			stream.ReadExactly(length);
			// A failed download answers length 0, giving an empty string.
			byte[] data = new byte[BitConverter.ToInt32(length)];
			stream.ReadExactly(data);
			return Encoding.UTF8.GetString(data);
		}

		private static string askPolicy(NetworkStream stream)
		{
			// The request ends in a NUL byte, as does the answer, whose NUL the loop keeps as the
			// last char.
			stream.Write(Encoding.UTF8.GetBytes("<policy-file-request/>\0"));
			StringBuilder policy = new StringBuilder();
			int c;
			do
			{
				c = stream.ReadByte();
				policy.Append((char)c);
			} while (c > 0);
			return policy.ToString();
		}

		[Fact]
		public void PolicyOnTheSecurityPortAndOnTheMainPortBeforeCommands()
		{
			startHelper(folder);
			// The policy allows only the main port.
			Assert.EndsWith("<allow-access-from domain=\"*\" to-ports=\"" + ports[0] + "\"/></cross-domain-policy>\0", askPolicy(connect(ports[1])));
			// clients that reset their connection stop neither port
			for (int i = 0; i < 100; i++)
			{
				Socket reset = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				reset.Connect(IPAddress.Loopback, ports[i % 2]);
				// Linger on with a zero timeout makes Close send a reset instead of a normal
				// close.
				reset.LingerState = new LingerOption(true, 0);
				reset.Close();
			}
			Assert.EndsWith("</cross-domain-policy>\0", askPolicy(connect(ports[1])));
			serveFile("a.swf", "A");
			NetworkStream stream = connect(ports[0]);
			// The main port answers a policy request too, and the same connection then accepts
			// commands.
			Assert.EndsWith("</cross-domain-policy>\0", askPolicy(stream));
			Assert.Equal("A", getFile(stream, "a.swf"));
		}

		[Fact]
		public void GetFileKeepsTheLocalCopyWhileTheListsAgreeAndDownloadsOtherwise()
		{
			// Only res/a.swf is in the server list; res/c.swf has no md5, so every request for it
			// downloads again.
			files["list"] = md5List("res/a.swf", MD5_NEW);
			serveFile("a.swf", "a1");
			serveFile("c.swf", "c1");
			NetworkStream stream = startAndLoadList();
			Assert.Equal("a1", getFile(stream, "res/a.swf"));
			Assert.Equal("a1", File.ReadAllText(Path.Combine(folder, "res/a.swf")));
			Assert.Equal("c1", getFile(stream, "res/c.swf"));
			serveFile("a.swf", "a2");
			serveFile("c.swf", "c2");
			// The lists agree and the copy exists, so a1 is kept though the web now serves a2.
			Assert.Equal("a1", getFile(stream, "res/a.swf"));
			Assert.Equal("c2", getFile(stream, "res/c.swf"));
			File.Delete(Path.Combine(folder, "res/a.swf"));
			// Without the local copy the helper downloads despite agreeing lists.
			Assert.Equal("a2", getFile(stream, "res/a.swf"));
		}

		[Fact]
		public void GetFileWhoseUrlFailsAnswersNothingAndTheConnectionGoesOn()
		{
			serveFile("a.swf", "A");
			startHelper(folder);
			NetworkStream stream = connect(ports[0]);
			// missing.swf gets a 404, so the answer is empty, and the next command on the same
			// connection still works.
			Assert.Equal("", getFile(stream, "missing.swf"));
			Assert.Equal("A", getFile(stream, "a.swf"));
			// a command over 1024 bytes that arrives in pieces
			Assert.Equal("A", getFile(stream, "a.swf", "?" + new string('q', 1100), 200));
		}

		[Fact]
		public void InitMd5WithAListThatIsNotZlibStillDownloads()
		{
			// Loading this list fails, yet getfile still downloads and caches.
			serveFile("list", "not zlib data");
			serveFile("a.swf", "A");
			NetworkStream stream = startAndLoadList();
			Assert.Equal("A", getFile(stream, "a.swf"));
			Assert.Equal("A", File.ReadAllText(Path.Combine(folder, "a.swf")));
		}

		[Fact]
		public void DelFileAndDelPathRemoveFromTheCache()
		{
			Directory.CreateDirectory(Path.Combine(folder, "d/e"));
			File.WriteAllText(Path.Combine(folder, "d/e/x.swf"), "x");
			File.WriteAllText(Path.Combine(folder, "y.swf"), "y");
			// paths outside the cache folder are neither deleted nor written
			string outside = Directory.CreateTempSubdirectory("dcjhelper").FullName;
			Directory.CreateDirectory(Path.Combine(outside, "d"));
			File.WriteAllText(Path.Combine(outside, "y.swf"), "y");
			serveFile("a.swf", "A");
			startHelper(folder);
			NetworkStream stream = connect(ports[0]);
			sendCommand(stream, "delfile,y.swf");
			sendCommand(stream, "delpath,d");
			// An absolute path and a ../ path both point outside folder.
			sendCommand(stream, "delfile," + Path.Combine(outside, "y.swf"));
			sendCommand(stream, "delpath,../" + Path.GetFileName(outside) + "/d");
			// Still answered, but no copy may be written outside folder.
			Assert.Equal("A", getFile(stream, Path.Combine(outside, "a.swf")));
			Assert.False(File.Exists(Path.Combine(folder, "y.swf")));
			Assert.False(Directory.Exists(Path.Combine(folder, "d")));
			Assert.True(File.Exists(Path.Combine(outside, "y.swf")));
			Assert.True(Directory.Exists(Path.Combine(outside, "d")));
			Assert.False(File.Exists(Path.Combine(outside, "a.swf")));
		}

		[Fact]
		public void TheChangedLocalListIsSavedWithinAMinuteAndUsedByTheNextStart()
		{
			string saved = "";
			// The local list says MD5_OLD with stale content a0 while the server says MD5_NEW, so
			// the lists disagree and a1 is downloaded.
			File.WriteAllBytes(Path.Combine(folder, "updatelist.dat"), md5List("res/a.swf", MD5_OLD));
			Directory.CreateDirectory(Path.Combine(folder, "res"));
			File.WriteAllText(Path.Combine(folder, "res/a.swf"), "a0");
			files["list"] = md5List("res/a.swf", MD5_NEW);
			serveFile("a.swf", "a1");
			NetworkStream stream = startAndLoadList();
			Assert.Equal("a1", getFile(stream, "res/a.swf"));
			// Polls once a second for up to 75 seconds until the saved local list holds MD5_NEW;
			// an IOException while reading just retries.
			for (int i = 0; i < 75 && !saved.Contains(MD5_NEW); i++)
			{
				Thread.Sleep(1000);
				try
				{
					saved = new StreamReader(new ZLibStream(File.OpenRead(Path.Combine(folder, "updatelist.dat")), CompressionMode.Decompress)).ReadToEnd();
				}
				catch (IOException)
				{
				}
			}
			Assert.Contains(MD5_NEW, saved);
			// The next helper loads the saved list, which now agrees with the server, so it keeps
			// a1 though the web serves a2.
			helpers[0].Kill(true);
			helpers[0].WaitForExit();
			serveFile("a.swf", "a2");
			stream = startAndLoadList();
			Assert.Equal("a1", getFile(stream, "res/a.swf"));
		}

		[Fact]
		public void ASecondCopyGivesWayAndTheHelperExitsAfterItsLastClient()
		{
			Process helper = startHelper(folder);
			// A second helper on the same ports, in another folder, must exit within 10 seconds
			// while the first keeps running.
			Assert.True(startHelper(Directory.CreateTempSubdirectory("dcjhelper").FullName).WaitForExit(10000));
			Assert.False(helper.HasExited);
			// Connecting and closing its only client lets the first helper exit within 30 seconds.
			connect(ports[0]).Close();
			Assert.True(helper.WaitForExit(30000));
		}
	}
}
