// Stand-in for a Blackboard server, for trying and testing BbSync; not the real server.
// It serves the courses and the users' WebDAV folders kept in a folder, read at each request,
// in the shapes of page that BbSync's BlackBoard class reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Stubs
{
	/// <summary>
	/// Stand-in for a Blackboard server on 127.0.0.1
	/// </summary>
	public class BlackboardServer
	{
		private HttpListener oListener = new HttpListener();
		private HashSet<string> hsLoggedIn = new HashSet<string>();
		private string strFolder;
		private string strUser;
		private string strPassword;

		public BlackboardServer(int Port, string Folder, string User, string Password)
		{
			oListener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
			strFolder = Folder;
			strUser = User;
			strPassword = Password;
		}

		/// <summary>
		/// Usage: BlackboardServer.exe PORT FOLDER USER PASSWORD
		/// </summary>
		static void Main(string[] args)
		{
			new BlackboardServer(int.Parse(args[0]), args[1], args[2], args[3]).Start();
			Console.WriteLine("Serving " + args[1] + " at http://127.0.0.1:" + args[0] + "/webapps/");
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>
		/// Start listening; requests are answered one at a time on a background thread
		/// </summary>
		public void Start()
		{
			oListener.Start();
			Thread oThread = new Thread(delegate ()
			{
				while (true)
				{
					HttpListenerContext oContext;
					try
					{
						oContext = oListener.GetContext();
					}
					catch (HttpListenerException)
					{
						// Stopped
						return;
					}
					try
					{
						Answer(oContext);
					}
					catch (Exception oEx)
					{
						Send(oContext, 500, "text/plain", oEx.Message);
					}
				}
			});
			oThread.IsBackground = true;
			oThread.Start();
		}

		/// <summary>
		/// Stop listening, as a server that goes down
		/// </summary>
		public void Stop()
		{
			oListener.Stop();
		}

		/// <summary>
		/// Answer one request
		/// </summary>
		private void Answer(HttpListenerContext oContext)
		{
			HttpListenerRequest oRequest = oContext.Request;
			string strPath = oRequest.Url.AbsolutePath;
			Cookie oSession = oRequest.Cookies["session_id"];
			string strLoginPage = "<form method=\"post\" action=\"/webapps/login/\"><input name=\"user_id\"><input type=\"password\" name=\"password\"></form>";

			if (strPath == "/webapps/login/")
			{
				if (oRequest.HttpMethod != "POST")
				{
					oContext.Response.SetCookie(new Cookie("session_id", Guid.NewGuid().ToString("N"), "/"));
				}
				else if (oSession != null && oRequest.HasEntityBody)
				{
					string strForm = new StreamReader(oRequest.InputStream).ReadToEnd();
					if (FormField(strForm, "user_id") == strUser && FormField(strForm, "encoded_pw") == Convert.ToBase64String(Encoding.ASCII.GetBytes(strPassword)))
					{
						hsLoggedIn.Add(oSession.Value);
						Redirect(oContext, "/webapps/portal/tab/_2_1/index.jsp");
						return;
					}
				}
				Send(oContext, 200, "text/html", strLoginPage);
				return;
			}
			if (oSession == null || !hsLoggedIn.Contains(oSession.Value))
			{
				Redirect(oContext, "/webapps/login/");
				return;
			}

			StringBuilder sbHtml = new StringBuilder();
			string strCourseId = oRequest.QueryString["course_id"];
			if (strPath == "/webapps/portal/tab/_2_1/index.jsp")
			{
				foreach (string strCourse in Sorted(Directory.GetDirectories(Path.Combine(strFolder, "courses"))))
				{
					sbHtml.AppendFormat("<a href=\"/bin/common/course.pl?course_id={0}\" target=\"_top\">{1}</a>\n", Uri.EscapeDataString(Path.GetFileName(strCourse)), Path.GetFileName(strCourse));
				}
			}
			else if (strPath == "/webapps/blackboard/content/courseMenu.jsp")
			{
				// The content id of a folder is its path below courses/, so the course's is its name
				sbHtml.AppendFormat("<a href=\"/webapps/blackboard/content/listContent.jsp?course_id={0}&content_id={0}&mode=reset\" target=\"content\">Course Documents</a>\n", Uri.EscapeDataString(strCourseId));
			}
			else if (strPath == "/webapps/blackboard/content/listContent.jsp")
			{
				string strContentId = oRequest.QueryString["content_id"];
				string strDir = Path.Combine(strFolder, "courses", strContentId);
				foreach (string strSubDir in Sorted(Directory.GetDirectories(strDir)))
				{
					string strName = Path.GetFileName(strSubDir);
					sbHtml.AppendFormat("<a href='/webapps/blackboard/content/listContent.jsp?course_id={0}&content_id={1}' ><span>{2}</span></a>\n", Uri.EscapeDataString(strCourseId), Uri.EscapeDataString(strContentId + "/" + strName), strName);
				}
				foreach (string strFile in Sorted(Directory.GetFiles(strDir)))
				{
					string strName = Path.GetFileName(strFile);
					if (strName.EndsWith(".url"))
					{
						sbHtml.AppendFormat("<a href=\"{0}\">{1}</a>\n", File.ReadAllText(strFile).Trim(), Path.GetFileNameWithoutExtension(strName));
					}
					else
					{
						sbHtml.AppendFormat("<a href=\"/courses/{0}\">{1}</a>\n", string.Join("/", Array.ConvertAll((strContentId + "/" + strName).Split('/'), Uri.EscapeDataString)), strName);
					}
				}
			}
			else
			{
				string strLocal = Path.Combine(strFolder, Uri.UnescapeDataString(strPath).TrimStart('/'));
				if (File.Exists(strLocal))
				{
					bool bHtml = strLocal.EndsWith(".htm") || strLocal.EndsWith(".html");
					oContext.Response.Headers.Add("Last-Modified", File.GetLastWriteTimeUtc(strLocal).ToString("R"));
					Send(oContext, 200, bHtml ? "text/html" : "application/octet-stream", File.ReadAllBytes(strLocal));
					return;
				}
				if (!strPath.StartsWith("/users/") || !Directory.Exists(strLocal))
				{
					Send(oContext, 404, "text/plain", "Not found");
					return;
				}
				// Listing of a WebDAV folder, with hrefs that start with the path as it was sent
				string strBase = oRequest.RawUrl.EndsWith("/") ? oRequest.RawUrl : oRequest.RawUrl + "/";
				foreach (string strSubDir in Sorted(Directory.GetDirectories(strLocal)))
				{
					sbHtml.AppendFormat("<a href=\"{0}{1}/\">{2}</a>\n", strBase, Uri.EscapeDataString(Path.GetFileName(strSubDir)), Path.GetFileName(strSubDir));
				}
				foreach (string strFile in Sorted(Directory.GetFiles(strLocal)))
				{
					sbHtml.AppendFormat("<a href=\"{0}{1}\">{2}</a>\n", strBase, Uri.EscapeDataString(Path.GetFileName(strFile)), Path.GetFileName(strFile));
				}
			}
			Send(oContext, 200, "text/html", sbHtml.ToString());
		}

		/// <summary>
		/// Value of a field of a posted form
		/// </summary>
		private static string FormField(string strForm, string strName)
		{
			foreach (string strPair in strForm.Split('&'))
			{
				if (strPair.StartsWith(strName + "="))
				{
					return WebUtility.UrlDecode(strPair.Substring(strName.Length + 1));
				}
			}
			return null;
		}

		private static string[] Sorted(string[] strPaths)
		{
			Array.Sort(strPaths, StringComparer.Ordinal);
			return strPaths;
		}

		private static void Redirect(HttpListenerContext oContext, string strLocation)
		{
			oContext.Response.Headers.Add("Location", strLocation);
			Send(oContext, 302, "text/html", "");
		}

		private static void Send(HttpListenerContext oContext, int intStatus, string strContentType, string strBody)
		{
			Send(oContext, intStatus, strContentType, Encoding.UTF8.GetBytes(strBody));
		}

		private static void Send(HttpListenerContext oContext, int intStatus, string strContentType, byte[] bData)
		{
			oContext.Response.StatusCode = intStatus;
			oContext.Response.ContentType = strContentType;
			oContext.Response.ContentLength64 = bData.Length;
			if (oContext.Request.HttpMethod != "HEAD")
			{
				oContext.Response.OutputStream.Write(bData, 0, bData.Length);
			}
			oContext.Response.Close();
		}
	}
}
