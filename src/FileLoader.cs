/*
 * Answers a getfile request with a resource's bytes, read from the local file when the server and
 * local md5 lists agree on it, else downloaded and cached, then sent back as a length-prefixed
 * frame on the client socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;

namespace dcjhelper
{
	class FileLoader
	{
		private Socket mClientSocket = null;

		public FileLoader(Socket clientSocket)
		{
			mClientSocket = clientSocket;
		}

		//path: 资源在md5列表中的名字和本地缓存文件, url: 下载地址
		public void GetFileData(string path, string url)
		{
			// Stays empty when the download fails, so the client then receives a zero length and
			// no bytes.
			byte[] data = new byte[0];
			string md5 = null;
			if ((bool)Program.isMD5Loaded)
			{
				md5 = Program.serverMD5Map[path] as string;
			}

			// A null md5, from an unloaded list or a path the server list lacks, forces a
			// download.
			if (md5 != null && md5 == Program.localMD5Map[path] as string && File.Exists(path))
			{
				data = File.ReadAllBytes(path);
				Console.WriteLine("读取本地资源{0}", path);
				Program.OutputDebugLog("读取本地资源" + path);
			}
			else
			{
				try
				{
					WebClient myWebClient = new WebClient();
					data = myWebClient.DownloadData(url);
					Console.WriteLine("下载资源{0}", url);
					Program.OutputDebugLog("下载资源" + url);
					string file = Program.cachePath(path);
					Directory.CreateDirectory(Path.GetDirectoryName(file));
					File.WriteAllBytes(file, data);
					// Only paths with a server md5 are recorded, and the flag marks the local list
					// as changed.
					if (md5 != null)
					{
						lock (Program.localmd5Change)
						{
							Program.localMD5Map[path] = md5;
							Program.localmd5Change = "1";
						}
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine("加载资源{0} error : {1}", path, ex.Message);
					Program.OutputDebugLog("加载资源" + path + " error ：" + ex.Message);
				}
			}

			// Four-byte length in the machine's byte order, then the data; sent on every path,
			// including failure.
			mClientSocket.Send(BitConverter.GetBytes(data.Length));
			mClientSocket.Send(data);
		}
	}
}
