/*
 * Runs a localhost helper with three TCP listeners: one on port 843 and one on the policy port,
 * which both answer each connection with a cross-domain policy document, and one on the main port,
 * where each client gets its own ReceiveMessage thread. Clients send length-prefixed,
 * comma-separated commands to fetch files through FileLoader, load the MD5 list once, or delete
 * files and directories under the working directory. The first initmd5 command builds serverMD5Map
 * and localMD5Map from a downloaded list and a saved copy on disk. A background thread rewrites
 * the saved copy every minute while the change flag is set. The process exits 15 seconds after its
 * last client disconnects, unless a new client has connected by then.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Collections;

namespace dcjhelper
{
	class Program
	{

		/// <summary>
		/// Main listening socket; closing it in exitProcess makes the blocking Accept in
		/// ListenClientConnect throw so that thread can reach its exit check.
		/// </summary>
		private static Socket serverSocket = null;

		private static Socket securitySocket = null;
		private static Socket security843Socket = null;

		private static string CMD_GETFILE = "getfile";
		private static string CMD_INITMD5 = "initmd5";
        private static string CMD_DELETEFILE = "delfile";
        private static string CMD_DELETEPATH = "delpath";
		public static string MD5FILE_NAME = "updatelist.dat";
		public static Hashtable localMD5Map = null;
		public static Hashtable serverMD5Map = null;

		/// <summary>
		/// Each pair is (main port, policy port); the defaults below take the MLJ pair, and two
		/// command-line arguments replace both.
		/// </summary>
		private static int[] DCJ_Port = { 8484, 8585 };
		private static int[] MLJ_Port = { 8485, 8586 };
		private static int[] ZSJ_Port = { 8486, 8587 };

		private static int myPort = MLJ_Port[0];
		private static int securityPort = MLJ_Port[1];

		/// <summary>
		/// Change flag for the local MD5 map, read under its own lock by tickSaveMD5list; a "1"
		/// there triggers a save, after which it is reset to "0".
		/// </summary>
		public static object localmd5Change = false;

		/// <summary>
		/// Count of live ReceiveMessage threads, guarded by runCountLock; the exit timer is started
		/// when it drops to zero.
		/// </summary>
		private static int runCount = 0;
		private static object runCountLock = new object();

		/// <summary>
		/// Set to true only at the end of downloadMD5list, so the save thread never writes the map
		/// before it has been loaded.
		/// </summary>
		public static object isMD5Loaded = false;

		public static string updatelisturl;

		public static Thread listenClientThread = null;

		public static Thread securityThread = null;

		public static Thread security843Thread = null;

		public static Thread saveMD5Thread = null;
		/// <summary>
		/// Startup order matters: the single-instance check runs before any socket is bound, the
		/// 843 listener is optional, and failure to bind the policy port or the main port ends the
		/// process through exitProcess.
		/// </summary>
		static void Main(string[] args)
		{
			try 
			{ 
				File.Delete("debugLog.txt"); 
			}
			catch (Exception ex)
			{
				OutputDebugLog("delete debugLog" + ex.Message);
			}

			// With no default proxy, the WebClient in downloadMD5list connects directly.
			WebRequest.DefaultWebProxy = null;
			if (args != null && args.Length >= 2)
			{
				// int.Parse throws on a non-numeric argument, which ends startup before anything
				// is bound.
				myPort = int.Parse(args[0]);
				securityPort = int.Parse(args[1]);
			}
			Console.WriteLine("游戏帮手v0.3");
			if (!RunOne())
			{
				OutputDebugLog("启动失败，重复进程");
				return;
			}

			OutputDebugLog("启动成功");

			// All listeners bind to loopback only, so only processes on this machine can connect.
			IPAddress ipAdr = IPAddress.Parse("127.0.0.1");
			try
			{
				// A failure here is only logged; startup continues without the 843 listener.
				security843Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				security843Socket.Bind(new IPEndPoint(ipAdr, 843));
				security843Socket.Listen(10);

				security843Thread = new Thread(ListenSecurity843Connect);
				security843Thread.Priority = ThreadPriority.Highest;
                security843Thread.Start();
				OutputDebugLog("启动843安全策略监听成功");
                Console.WriteLine("启动843安全策略监听{0}成功", security843Socket.LocalEndPoint.ToString());
			}
			catch (Exception ex)
			{
				OutputDebugLog("启动843安全策略监听失败" + ex.Message);
				Console.WriteLine("启动843安全策略监听失败 {0}",ex.Message );
			}

			try
			{
				securitySocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				securitySocket.Bind(new IPEndPoint(ipAdr, securityPort));
				securitySocket.Listen(10);

				securityThread = new Thread(ListenSecurityConnect);
				securityThread.Priority = ThreadPriority.Highest;
				securityThread.Start();
				OutputDebugLog("启动安全策略监听成功");
				Console.WriteLine("启动安全策略监听成功 {0}", securitySocket.LocalEndPoint.ToString());
			}
			catch (Exception ex)
			{
				OutputDebugLog("启动安全策略监听失败" + ex.Message);
				Console.WriteLine("启动安全策略监听失败 {0}", ex.Message);
				exitProcess();
				return;
			}

			
			try
			{
				serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				serverSocket.Bind(new IPEndPoint(ipAdr, myPort));
				serverSocket.Listen(255);
				OutputDebugLog("启动监听成功");
				Console.WriteLine("启动监听成功 {0}", serverSocket.LocalEndPoint.ToString());
			}
			catch (Exception ex)
			{
				OutputDebugLog("启动监听失败" + ex.Message);
				Console.WriteLine("启动监听失败 {0}", ex.Message);
				exitProcess(); return;
			}

			listenClientThread = new Thread(ListenClientConnect);
			listenClientThread.Start();
			OutputDebugLog("启动等待监听");

			saveMD5Thread = new Thread(tickSaveMD5list);
			saveMD5Thread.Start();
			OutputDebugLog("启动MD5保存");

			// The handler is attached here, but the timer is started only by ReceiveMessage when
			// the client count falls to zero.
			checkExitTime.Elapsed += new System.Timers.ElapsedEventHandler(checkExitTime_Elapsed);
		}

		/// <summary>
		/// Interval of 15000 ms: the grace period between the last disconnect and the exit check.
		/// </summary>
		static System.Timers.Timer checkExitTime = new System.Timers.Timer(15000);

		/// <summary>
		/// Exits if still no clients are connected when the timer fires; if one has reconnected,
		/// the timer is stopped and waits to be restarted at the next drop to zero.
		/// </summary>
		public static void checkExitTime_Elapsed(object source, System.Timers.ElapsedEventArgs e)
		{
			lock (runCountLock)
			{
				if (runCount <= 0)
				{
					exitProcess();
				}
				else
				{
					checkExitTime.Stop();
				}
			}
		}

		/// <summary>
		/// Shutdown flag shared by the listener and save threads; each checks it after Accept or
		/// Sleep returns.
		/// </summary>
		static object endflag = false;
		/// <summary>
		/// Sets the shutdown flag, then closes each listening socket so its blocked Accept throws
		/// and its thread sees the flag and leaves its loop, waiting up to 2 s per thread;
		/// Environment.Exit runs whether or not the threads have stopped.
		/// </summary>
		private static void exitProcess()
		{
			lock (endflag)
			{
				endflag = true;
			}

			try
			{

				if (security843Socket != null)
				{
					security843Socket.Close();
					try
					{
						if (security843Thread != null)
						{
							security843Thread.Join(2000);
						}
					}
					catch (Exception ex)
					{
					}
				}

				if (securitySocket != null)
				{
					securitySocket.Close();

					try
					{
						if (securityThread != null)
						{
							securityThread.Join(2000);
						}
					}
					catch (Exception ex)
					{
					}
				}

				if (serverSocket != null)
				{
					serverSocket.Close();
					try
					{
						if (listenClientThread != null)
						{
							listenClientThread.Join(2000);
						}
					}
					catch (Exception ex)
					{
					}
				}
				try
				{
					if (saveMD5Thread != null)
					{
						// The save thread may be inside its 60 s sleep, in which case this join
						// returns after 2 s without it.
						saveMD5Thread.Join(2000);
					}
				}
				catch (Exception ex)
				{
				}
			}
			catch (Exception ex)
			{
			}
			Environment.Exit(0);		
		}

		/// <summary>
		/// Returns false when another process with the same process name is found and the path
		/// comparison below matches, which makes Main return before binding anything.
		/// </summary>
		private static bool RunOne()
		{
			Process current = Process.GetCurrentProcess();
			Process[] processesByName = Process.GetProcessesByName(current.ProcessName);
			foreach (Process process in processesByName)
			{
				if (process.Id != current.Id)
				{
					if (Assembly.GetExecutingAssembly().Location.Replace("/", @"\") == current.MainModule.FileName)
					{
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Set by downloadMD5list on entry, so only the first initmd5 command from any client
		/// triggers a download.
		/// </summary>
		public static bool isLoadedMd5ListFlag = false;


		static object logLock = new object();
		/// <summary>
		/// Serialized by logLock because every thread writes here; each call opens debugLog.txt in
		/// append mode and prefixes the local time.
		/// </summary>
		public static void OutputDebugLog(string info)
		{
			lock (logLock)
			{
				using (StreamWriter sw = new StreamWriter("debugLog.txt", true))
				{
					info = DateTime.Now.ToLongTimeString() + "  " + info;
					sw.WriteLine(info);
				}
			}
		}


		/// <summary>
		/// The flag is checked both before and after the 60 s sleep, so a shutdown that begins
		/// during the sleep stops the loop before another save starts.
		/// </summary>
		private static void tickSaveMD5list()
		{
			while (true)
			{
				lock (endflag)
				{
					if ((bool)endflag)
					{
						break;
					}
				}

				Thread.Sleep(60000);
				lock (endflag)
				{
					if ((bool)endflag)
					{
						break;
					}
				}

				lock (localmd5Change)
				{
					lock (isMD5Loaded)
					{
						if ((bool)isMD5Loaded == false)
						{
							// Until the map is loaded, each pass skips the save and goes back to
							// sleep.
							continue;
						}
					}
					if (localmd5Change == (object)"1")
					{
						saveMD5File();
						localmd5Change = "0";
					}
				}
			}
		}


		/// <summary>
		/// Accept errors leave the client socket null, so the loop only checks the shutdown flag
		/// and accepts again; the request is read into a 1024-byte buffer and discarded, then the
		/// policy is sent and the socket closed.
		/// </summary>
		private static void ListenSecurity843Connect()
		{
			byte[] buffer = new byte[1024];
			while (true)
			{
				Socket mClientSocket = null;
				try
				{
					mClientSocket = security843Socket.Accept();
				}
				catch (Exception ex)
				{
					Console.WriteLine("异常843ListenSecurityConnect{0}！", ex.Message);
					OutputDebugLog("异常843ListenSecurityConnect");
				}
				lock (endflag)
				{
					if ((bool)endflag)
					{
						try
						{
							if (mClientSocket != null)
							{
								mClientSocket.Close();
								mClientSocket = null;
							}
						}
						catch (Exception e)
						{
						}
						break;
					}
				}

				if (mClientSocket != null)
				{
					try
					{
						mClientSocket.Receive(buffer);
						SendCrossdomain(mClientSocket);
						Console.WriteLine("843发送安全文件{0}！", mClientSocket.RemoteEndPoint.ToString());
						OutputDebugLog("843发送安全文件");
					}
					catch (Exception ex)
					{
						Console.WriteLine("异常843发送安全文件{0}！", ex.Message);
						OutputDebugLog("异常843发送安全文件" + ex.Message);
					}
					mClientSocket.Close();
				}
			}
		}
		/// <summary>
		/// Same accept, respond and close loop as the 843 listener, but on the configurable policy
		/// port.
		/// </summary>
		private static void ListenSecurityConnect()
		{
			byte[] buffer = new byte[1024];
			while (true)
			{
				Socket mClientSocket = null;
				try
				{
					mClientSocket = securitySocket.Accept();
				}
				catch (Exception ex)
				{
					Console.WriteLine("异常ListenSecurityConnect{0}！", ex.Message);
					OutputDebugLog("异常ListenSecurityConnect");
				}
				lock (endflag)
				{
					if ((bool)endflag)
					{
						try
						{
							if (mClientSocket != null)
							{
								mClientSocket.Close();
								mClientSocket = null;
							}
						}
						catch (Exception e)
						{
						}
						break;
					}
				}

				if (mClientSocket != null)
				{
					try
					{
						mClientSocket.Receive(buffer);
						//发送信息．
						SendCrossdomain(mClientSocket);
						Console.WriteLine("发送安全文件{0}！", mClientSocket.RemoteEndPoint.ToString());
						OutputDebugLog("发送安全文件");
					}
					catch (Exception ex)
					{
						Console.WriteLine("异常发送安全文件{0}！", ex.Message);
						OutputDebugLog("异常发送安全文件" + ex.Message);
					}
					mClientSocket.Close();
				}
			}
		}

		/// <summary>
		/// Every accepted socket is handed to a new ReceiveMessage thread, which owns it from then
		/// on; this loop never reads from it.
		/// </summary>
		private static void ListenClientConnect()
		{
			while (true)
			{
				Socket clientSocket = null;
				try
				{
					clientSocket = serverSocket.Accept();
				}
				catch (Exception e)
				{
					Console.WriteLine("异常ListenClientConnect{0}！", e.Message);
					OutputDebugLog("异常ListenClientConnect");
				}

				lock (endflag)
				{
					if ((bool)endflag)
					{
						try
						{
							if (clientSocket != null)
							{
								clientSocket.Close();
								clientSocket = null;
							}
						}
						catch (Exception ex)
						{
						}
						break;
					}
				}

				if (clientSocket != null)
				{	
					Console.WriteLine("客户端{0}连接成功", clientSocket.RemoteEndPoint.ToString());
					Thread receiveThread = new Thread(ReceiveMessage);
					receiveThread.Start(clientSocket);	
					OutputDebugLog("启动一个客户端");
				}
			}
		}

		/// <summary>
		/// The policy lets any domain connect, but only to myPort; the trailing NUL byte ends the
		/// document, as the Flash socket policy exchange requires.
		/// </summary>
		private static void SendCrossdomain(Socket myClientSocket)
		{
			string outMessage = "<?xml version=\"1.0\"?><cross-domain-policy><site-control permitted-cross-domain-policies=\"all\"/><allow-access-from domain=\"*\" to-ports=\"" + myPort + "\"/></cross-domain-policy>" + '\0';
			if (myClientSocket != null)
			{
				myClientSocket.Send(Encoding.UTF8.GetBytes(outMessage));
			}
		}
		/// <summary>
		/// Reads frames of a 4-byte length header followed by that many bytes of UTF-8 text, then
		/// splits the text on commas into a command and its arguments; unknown commands or wrong
		/// field counts are dropped without a reply. Any exception closes the socket and ends the
		/// thread.
		/// </summary>
		private static void ReceiveMessage(object clientSocket)
		{
			lock (runCountLock)
			{
				runCount = runCount + 1;
			}
			byte[] buffer = new byte[1024];
			Socket mClientSocket = (Socket)clientSocket;
			FileLoader fileLoader = new FileLoader(mClientSocket);
			// moreToRead is the size of the unit being assembled (4 for a header, else the body
			// length) and totalRead is how much of it has arrived.
			int moreToRead = 4;
			int totalRead = 0;
			bool isFirstCommandDone = false;

			while (true)
			{
				try
				{
					// The buffer doubles when full so that bodies over 1024 bytes fit; for a
					// 3000-byte body it fills 1024, grows to 2048, fills that, grows to 4096, then
					// reads the last 952 bytes.
					if (totalRead == buffer.Length)
					{
						Array.Resize(ref buffer, buffer.Length * 2);
					}
					int readCount = mClientSocket.Receive(buffer, totalRead, Math.Min(moreToRead, buffer.Length) - totalRead, SocketFlags.None);
					// Only the first four bytes on a fresh connection are checked; if they spell
					// "<pol", the client sent a policy request on the main port.
					if (buffer[0] == '<' && buffer[1] == 'p' && buffer[2] == 'o' && buffer[3] == 'l' && !isFirstCommandDone)
					{
						OutputDebugLog("主socket发送安全策略文件");
						Console.WriteLine("主socket发送安全策略文件", mClientSocket.RemoteEndPoint.ToString());
						// Reads up to 20 more bytes to drain the rest of the request before
						// replying, then starts reading a fresh header.
						mClientSocket.Receive(buffer, 20, SocketFlags.None);
						SendCrossdomain(mClientSocket);
						moreToRead = 4;
						totalRead = 0;
						isFirstCommandDone = true;
						continue;
					}
					isFirstCommandDone = true;
					totalRead += readCount;

					// Receive returns 0 when the peer has closed its side, which ends the loop and
					// the thread.
					if (readCount == 0)
					{
						Console.WriteLine("客户端{0}断开连接", mClientSocket.RemoteEndPoint.ToString());
						OutputDebugLog("客户端断开连接");
						break;
					}

					if (moreToRead == 4 && totalRead == 4)
					{
						// Example: a header holding 13 followed by "delfile,a.txt" sets moreToRead
						// to 13, and the next Receive asks for 13 bytes; if fewer arrive, the loop
						// keeps reading until totalRead reaches 13.
						moreToRead = BitConverter.ToInt32(buffer, 0);//包头
						totalRead = 0;
						continue;
					}

					if (moreToRead > totalRead)
					{
						continue;
					}

					// Commas inside an argument would add fields, so the exact-length checks below
					// reject such a command.
					string s = Encoding.UTF8.GetString(buffer, 0, totalRead);
					moreToRead = 4;
					totalRead = 0;
					string[] cmds = s.Split(',');
					if (cmds[0] == CMD_GETFILE && cmds.Length == 3)
					{
						Console.WriteLine("{0}请求加载资源{1}", mClientSocket.RemoteEndPoint.ToString(), cmds[1]);
						OutputDebugLog("请求加载资源" + cmds[1]);
						fileLoader.GetFileData(cmds[1],cmds[2]);
					}
					else if (cmds[0] == CMD_INITMD5 && cmds.Length == 2)
					{
						string url = cmds[1];
						// Later initmd5 commands, from this or any other client, are ignored once
						// a download has started.
						if (isLoadedMd5ListFlag == false)
						{
							updatelisturl = url;
							// Runs on this client's thread, so this client's further commands wait
							// until the download and parse finish.
							downloadMD5list();
						}
					}
					else if (cmds[0] == CMD_DELETEFILE && cmds.Length == 2)
                    {
						string path = cmds[1];
                        try
                        {
							Console.WriteLine("{0}请求删除资源{1}", mClientSocket.RemoteEndPoint.ToString(), cmds[1]);
							OutputDebugLog(mClientSocket.RemoteEndPoint.ToString() + "请求删除资源" + cmds[1]);
                            // cachePath throws for any path outside the working directory, and
                            // that is reported through the catch below like any other delete
                            // error.
                            File.Delete(cachePath(path));
                        }
                        catch (System.Exception ex)
                        {
							Console.WriteLine("{0}请求 删除资源{1} error : {2}", mClientSocket.RemoteEndPoint.ToString(), cmds[1], ex.Message);
							OutputDebugLog("请求删除资源" + cmds[1] + " error ：" + ex.Message);          
                        }

                    }
					else if (cmds[0] == CMD_DELETEPATH && cmds.Length == 2)
                    {
						string path = cmds[1];
                        try
                        {
							Console.WriteLine("{0}请求删除目录{1}", mClientSocket.RemoteEndPoint.ToString(), cmds[1]);
							OutputDebugLog(mClientSocket.RemoteEndPoint.ToString() + "请求删除目录" + cmds[1]);
                            // Recursive delete of the whole subtree, limited by cachePath to
                            // directories below the working directory.
                            Directory.Delete(cachePath(path),true);
                        }
                        catch (System.Exception ex)
                        {
							Console.WriteLine("{0}请求 删除目录{1} error : {2}", mClientSocket.RemoteEndPoint.ToString(), cmds[1], ex.Message);
							OutputDebugLog("请求删除资源" + cmds[1] + " error ：" + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
					OutputDebugLog(ex.Message);

					try
					{
						mClientSocket.Shutdown(SocketShutdown.Both);
						mClientSocket.Close();
					}
					catch (System.Exception ee)
					{
						System.Console.WriteLine("socket error close error" + ee.Message);
						OutputDebugLog("socket error close error" + ee.Message);
					}
					break;
				}
			}
			
			// Reached on every exit from the loop, whether by disconnect or by error, so the count
			// stays balanced with the increment above.
			lock (runCountLock)
			{
				runCount = runCount - 1;
				if (runCount == 0)
				{
					checkExitTime.Start();
				}
			}
			
		}

		/// <summary>
		/// Deletes depth-first: subdirectories, then files, then the directory itself; an already
		/// empty directory is left in place by the early return.
		/// </summary>
		private void DeleteFiles(string dir)
		{
			DirectoryInfo dirInfo = new DirectoryInfo(dir);
			if (dirInfo.GetDirectories().Length == 0 && dirInfo.GetFiles().Length == 0)
			{
				return;
			}
			foreach (DirectoryInfo subdir in dirInfo.GetDirectories())
			{
				DeleteFiles(subdir.FullName);
			}
			foreach (FileInfo file in dirInfo.GetFiles())
			{
				file.Delete();
			}
			dirInfo.Delete();
		}

		//客户端给的路径只能在缓存目录(工作目录)之内
		public static string cachePath(string path)
		{
			// Relative paths resolve against the working directory, and ".." segments are
			// collapsed before the check. Example: with working directory C:\cache, "a\b.png"
			// gives C:\cache\a\b.png and passes, while "..\x" gives C:\x and throws.
			string fullPath = Path.GetFullPath(path);
			// Appending the separator stops a sibling such as C:\cache2 from matching, and it also
			// rejects the working directory itself, so "." cannot delete the whole cache.
			if (!fullPath.StartsWith(Path.TrimEndingDirectorySeparator(Environment.CurrentDirectory) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
			{
				throw new UnauthorizedAccessException("路径不在缓存目录内");
			}
			return fullPath;
		}

		private static int timeGetTime()
		{
			// Clearing the sign bit keeps the tick count non-negative after it wraps past
			// Int32.MaxValue.
			return Environment.TickCount & Int32.MaxValue;
		}
		/// <summary>
		/// Builds both maps: serverMD5Map from the downloaded bytes, and localMD5Map from the saved
		/// file when it can be read, otherwise from those same downloaded bytes, which are then
		/// written to disk as the new saved copy.
		/// </summary>
		private static void downloadMD5list()
		{
			isLoadedMd5ListFlag = true;

			string url = updatelisturl;

			Console.WriteLine("{开始加载md5list列表...");
			OutputDebugLog("{开始加载md5list列表...");

			WebClient myWebClient = new WebClient();
			long t = timeGetTime();
			byte[] md5listdata;
			try
			{
				md5listdata = myWebClient.DownloadData(url);
			}
			catch (Exception ex)
			{
				// One retry; a second failure propagates to ReceiveMessage, which closes that
				// client's socket, while isLoadedMd5ListFlag stays true.
				md5listdata = myWebClient.DownloadData(url);
			}
			
			Console.WriteLine("下载MD5耗时:" + Convert.ToString(timeGetTime() - t));
			OutputDebugLog("下载MD5耗时:" + Convert.ToString(timeGetTime() - t));

			serverMD5Map = Hashtable.Synchronized(new Hashtable());
			localMD5Map = Hashtable.Synchronized(new Hashtable());
			t = timeGetTime();
			try
			{
				loadmd5List(md5listdata, serverMD5Map);
			}

			catch (Exception ex)
			{
				// Nulling the data keeps an unparsable download from being used to seed the local
				// map below.
				md5listdata = null;
				serverMD5Map.Clear();
				System.Console.WriteLine("服务器MD5 解析 错误:" + ex.Message);
				OutputDebugLog("服务器MD5 解析 错误:" + ex.Message);
			}
			Console.WriteLine("加载serverMD5耗时:" + Convert.ToString(timeGetTime() - t));
			OutputDebugLog("加载serverMD5耗时:" + Convert.ToString(timeGetTime() - t));
			bool needToLocalList = true;
			if (File.Exists(MD5FILE_NAME))
			{
				try
				{
					t = timeGetTime();
					loadmd5List(MD5FILE_NAME, localMD5Map);
					Console.WriteLine("加载localMD5耗时:" + Convert.ToString(timeGetTime() - t));
					OutputDebugLog("加载localMD5耗时:" + Convert.ToString(timeGetTime() - t));
					needToLocalList = false;
				}
				catch (Exception ex)
				{
					System.Console.WriteLine("加载localMD5 异常:" + ex.Message);
					OutputDebugLog("加载localMD5 异常:" + ex.Message);
					try
					{
						// An unreadable saved file is deleted, so the next step rebuilds the local
						// list from the download.
						File.Delete(MD5FILE_NAME);
						System.Console.WriteLine("加载localMD5 异常 删除成功");
						OutputDebugLog("加载localMD5 异常 删除再成功");
					}
					catch (Exception ex1)
					{
						System.Console.WriteLine("加载localMD5 异常 删除再异常:" + ex1.Message);
						OutputDebugLog("加载localMD5 异常 删除再异常:" + ex1.Message);
					}
				}
			}
			//处理
			if (needToLocalList && md5listdata != null)
			{
				t = timeGetTime();
				loadmd5List(md5listdata, localMD5Map);
				Console.WriteLine("加载localMD5耗时:" + Convert.ToString(timeGetTime() - t));
				OutputDebugLog("加载localMD5耗时:" + Convert.ToString(timeGetTime() - t));

				// Stores the downloaded bytes unchanged, in the same encoded form that loadmd5List
				// reads back from the file.
				FileStream fs = new FileStream(MD5FILE_NAME, FileMode.Create);
				using (BinaryWriter bw = new BinaryWriter(fs))
				{
					bw.Write(md5listdata, 0, md5listdata.Length); 
				}
				fs.Close();
			}
			// Only after this does tickSaveMD5list start saving the local map.
			lock (isMD5Loaded)
			{
				isMD5Loaded = true;				
			}
			Console.WriteLine("加载md5list列表完成.");
			OutputDebugLog("加载md5list列表完成.");
		}

		/// <summary>
		/// Copies the bytes into a MemoryStream so the same stream-based parser serves both
		/// downloaded data and file data.
		/// </summary>
		private static void loadmd5List(byte[] data, Hashtable table)
		{
			MemoryStream mms = new MemoryStream();
			mms.Write(data, 0, data.Length);
			mms.Position = 0;
			ZInputStream inmms = new ZInputStream(mms);
			loadmd5List(inmms, table);
			inmms.Close();
		}
		private static void loadmd5List(string inFile, Hashtable table)
		{
			ZInputStream inmms = null;
			try
			{
				inmms = new ZInputStream(File.Open(inFile, FileMode.Open, FileAccess.Read));
				loadmd5List(inmms, table);
			}
			finally
			{
				if (inmms != null)
				{
					inmms.Close();
				}
			}
		}
		/// <summary>
		/// Clears the table first, so a parse error leaves it holding only the entries read before
		/// the failure.
		/// </summary>
		private static void loadmd5List(ZInputStream inZStream, Hashtable table)
		{
			table.Clear();
			int c = 0;
			MemoryStream mms = new MemoryStream();
			int t = timeGetTime();
			// Reads one byte at a time until Read returns -1, then copies TotalOut bytes from the
			// collected stream into an array.
			while ((c = inZStream.Read()) != -1)
			{
				mms.WriteByte((byte)c);
			}
			byte[] mmsbyte = new byte[inZStream.TotalOut];
			mms.Position = 0;
			mms.Read(mmsbyte, 0, mmsbyte.Length);
			MemoryStream outmms = new MemoryStream(mmsbyte);
			int t1 = timeGetTime();
			Console.WriteLine("解压耗时:" + Convert.ToString(t1 - t));
			outmms.Position = 0;
			byte[] readbyte = new byte[1024];
			while (outmms.Position < outmms.Length)
			{
				// Each record is a one-byte path length, the UTF-8 path, a one-byte MD5 length and
				// the MD5 text; for example 05 "a.png" 03 "abc" adds "a.png" mapped to "abc". A
				// one-byte length caps each field at 255 bytes, which fits the 1024-byte buffer.
				int pathLen = outmms.ReadByte();
				outmms.Read(readbyte, 0, pathLen);
				string path = Encoding.UTF8.GetString(readbyte, 0, pathLen);
				int md5Len = outmms.ReadByte();
				outmms.Read(readbyte, 0, md5Len);
				string md5 = Encoding.UTF8.GetString(readbyte, 0, md5Len);
				// Hashtable.Add throws on a duplicate path, which aborts the whole parse.
				table.Add(path, md5);
			}
			Console.WriteLine("解压耗时:" + Convert.ToString(t1 - t));
		}
		/// <summary>
		/// Writes the map to a .tmp file, compresses that into a .zlib file, then replaces
		/// updatelist.dat with it; a readable text copy is written last.
		/// </summary>
		private static void saveMD5File()
		{
			FileStream fs = null;
			try
			{
				if (File.Exists(MD5FILE_NAME + ".tmp"))
				{
					File.Delete(MD5FILE_NAME + ".tmp");
				}
				fs = new FileStream(MD5FILE_NAME + ".tmp", FileMode.Create);
				using (BinaryWriter bw = new BinaryWriter(fs))
				{
					lock (localMD5Map.SyncRoot)
					{
						foreach (DictionaryEntry keyValuePair in localMD5Map)
						{
							// BinaryWriter prefixes each string with its byte length as a 7-bit
							// encoded integer, which is one byte for strings under 128 bytes; that
							// single byte is what loadmd5List reads back.
							bw.Write(keyValuePair.Key as string);
							bw.Write(keyValuePair.Value as string);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("saveMD5File ERROR" + ex.Message);
				OutputDebugLog("saveMD5File ERROR" + ex.Message);
			}
			finally
			{
				if (fs != null)
				{
					fs.Close();
				}
			}

			try
			{
				if (File.Exists(MD5FILE_NAME + ".zlib"))
				{
					File.Delete(MD5FILE_NAME + ".zlib");
				}
				// The old list is deleted only after the compressed copy exists; a crash between
				// the delete and the move leaves the data in the .zlib file only.
				compressFile(MD5FILE_NAME + ".tmp", MD5FILE_NAME + ".zlib");
				if (File.Exists(MD5FILE_NAME))
				{
					File.Delete(MD5FILE_NAME);
				}
				File.Move(MD5FILE_NAME + ".zlib", MD5FILE_NAME);
			}
			catch (Exception ex)
			{
				Console.WriteLine("saveMD5File move ERROR" + ex.Message);
				OutputDebugLog("saveMD5File move ERROR" + ex.Message);
			}

			try
			{
				// Each key is written directly followed by its value, with no separators or
				// newlines.
				using (StreamWriter sw = new StreamWriter(MD5FILE_NAME + ".txt", false))
				{
					lock (localMD5Map.SyncRoot)
					{
						foreach (DictionaryEntry keyValuePair in localMD5Map)
						{
							sw.Write(keyValuePair.Key as string);
							sw.Write(keyValuePair.Value as string);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("saveMD5File txt ERROR" + ex.Message);
				OutputDebugLog("saveMD5File txt ERROR" + ex.Message);
			}
		}

		/// <summary>
		/// Copies in 2000-byte chunks until Read returns 0, then flushes the output.
		/// </summary>
		public static void CopyStream(Stream input, Stream output)
		{
			byte[] b = new byte[2000];
			int i;
			while ((i = input.Read(b, 0, b.Length)) > 0)
			{
				output.Write(b, 0, i);
			}
			output.Flush();
		}

		/// <summary>
		/// The finally block closes the compressing stream before the file stream beneath it, and
		/// the input file last.
		/// </summary>
		private static void compressFile(string inFile, string outFile)
		{
			FileStream outFileStream = new FileStream(outFile, FileMode.Create);
			ZOutputStream outZStream = new ZOutputStream(outFileStream, -1);
			FileStream inFileStream = new FileStream(inFile, FileMode.Open);
			try
			{
				CopyStream(inFileStream, outZStream);
			}
			finally
			{
				outZStream.Close();
				outFileStream.Close();
				inFileStream.Close();
			}

		}
	}
}
