using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Stubs;
using Xunit;

// The window and the settings share one registry
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BbSync.Tests
{
	/// <summary>
	/// The stand-in server on a free port, serving a fresh copy of its sample folder (user jdoe, password secret unless given)
	/// </summary>
	class Stub
	{
		public readonly string Folder = NewDir();
		public readonly string Url;
		public readonly BlackboardServer Server;

		public Stub(string strPassword = "secret")
		{
			string strSample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/BlackboardServer/sample");
			foreach (string strFile in Directory.GetFiles(strSample, "*", SearchOption.AllDirectories))
			{
				string strCopy = Folder + strFile.Substring(strSample.Length);
				Directory.CreateDirectory(Path.GetDirectoryName(strCopy));
				File.Copy(strFile, strCopy);
			}
			TcpListener oPort = new TcpListener(IPAddress.Loopback, 0);
			oPort.Start();
			int intPort = ((IPEndPoint)oPort.LocalEndpoint).Port;
			oPort.Stop();
			Server = new BlackboardServer(intPort, Folder, "jdoe", strPassword);
			Server.Start();
			Url = "http://127.0.0.1:" + intPort + "/webapps/";
		}

		public static string NewDir()
		{
			string strDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(strDir);
			return strDir;
		}
	}
}
