/*
 * Logs in to a course web portal over HTTP and mirrors each course's documents into a local folder
 * tree. All requests share one cookie container, so the constructor's first GET and Login's POST
 * must come before ListCourses or Sync for the session cookies to be sent. Sync finds a course's
 * documents folder and hands it to SyncContentDir, which scrapes file and folder links from the
 * listing page with regexes, downloads files through BbDownloadFile and recurses into subfolders.
 * BbDownloadFile may divert a link that serves HTML to SyncUserDir, which walks a plain directory
 * listing the same way.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace BbSync.API
{
	/// <summary>
	/// Summary description for BlackBoard.
	/// </summary>
	class BlackBoard
	{
        /// <summary>
        /// Raised through OnDownloadFile with the server-side file name just before a file body is
        /// fetched; files skipped as already present or up to date raise nothing.
        /// </summary>
        public event DownloadFileHandler DownloadFile;

        /// <summary>
        /// Shared by every request this class makes, so cookies set by the constructor's GET and by
        /// the login response are sent with later page, header and file requests.
        /// </summary>
        private CookieContainer oCookies = new CookieContainer();
		/// <summary>
		/// Relative paths such as "login/" are appended with no separator, so this value must end
		/// with a slash for the joined URLs to be well formed.
		/// </summary>
		private string BlackboardUrl;
		/// <summary>
		/// Always ends with a backslash; BbDownloadFile removes this many leading characters from a
		/// target directory to recover its relative prefix.
		/// </summary>
		private string SyncDir;
		/// <summary>
		/// When true, a file whose name from the URL already exists locally is skipped before any
		/// request, with no date comparison.
		/// </summary>
		private bool FastSync;

        public BlackBoard(string BlackboardUrl, string SyncDir, bool FastSync)
        {
            try
            {
                // Get session id cookie
                BbGetRequest(BlackboardUrl + "login/");
                // Fields are assigned only after the GET returns, so a failed request throws out
                // of the constructor and no object is produced.
                this.BlackboardUrl = BlackboardUrl;
                // For example "C:\Sync" becomes "C:\Sync\", while a value already ending in a
                // backslash is kept unchanged.
                this.SyncDir = SyncDir.EndsWith(@"\") ? SyncDir : SyncDir + @"\";
                this.FastSync = FastSync;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Login to blackboard and get some cookies
        /// </summary>
        public bool Login(string UserName, string PassWord)
        {
            // The password is sent twice as Base64, once from its ASCII bytes and once from its
            // UTF-16 bytes, each escaped for form encoding, and the plain password field is left
            // empty.
            try
            {
                // POST data to BlackBoard
                string strPostDataBase = "action=login" +
                    "&remote-user=" +
                    "&new_loc=" +
                    "&auth_type=" +
                    "&one_time_token=" +
                    "&encoded_pw=" + Uri.EscapeDataString(Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(PassWord))) +
                    "&encoded_pw_unicode=" + Uri.EscapeDataString(Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(PassWord))) +
                    "&user_id=" + Uri.EscapeDataString(UserName) +
                    "&password=";

                // Redirects are not followed, so the status of this response can be examined
                // directly and its cookies are stored in oCookies.
                HttpWebRequest objRequest = (HttpWebRequest)HttpWebRequest.Create(BlackboardUrl + "login/");
                objRequest.AllowAutoRedirect = false;
                objRequest.Referer = BlackboardUrl + "login/";
                objRequest.Method = "POST";
                objRequest.ContentType = "application/x-www-form-urlencoded";
                // Base64 and escaped data are ASCII-only, so the character count equals the byte
                // count written by the ASCII writer.
                objRequest.ContentLength = strPostDataBase.Length;
                objRequest.CookieContainer = oCookies;

                // Closing the writer closes the request stream, which must happen before
                // GetResponse sends the request.
                StreamWriter objPostStreamWriter = new StreamWriter(objRequest.GetRequestStream(), System.Text.Encoding.ASCII);
                objPostStreamWriter.Write(strPostDataBase);
                objPostStreamWriter.Close();

                // GetResponse throws WebException for error statuses, so those propagate to the
                // caller instead of returning false.
                HttpWebResponse objResponse = (HttpWebResponse)objRequest.GetResponse();
                StreamReader objStreamReader = new StreamReader(objResponse.GetResponseStream());
                objStreamReader.ReadToEnd();
                objStreamReader.Close();
                objResponse.Close();

                // If we get a redirect response the login worked
                if (objResponse.StatusCode == HttpStatusCode.Found)
                {
                    // Only a 302 Found counts as a successful login.
                    return true;
                }

                // Any other non-error status, for example a 200 that shows the login page again,
                // or a 301 or 303, gives false.
                return false;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Return a hash table of courses listed on the portal
        /// </summary>
        public Hashtable ListCourses()
        {
            try
            {
                // Keys are course ids and values are the link texts.
                Hashtable htCourses = new Hashtable();
                string strResponse = BbGetRequest(BlackboardUrl + "portal/tab/_2_1/index.jsp");

                // Matches anchors pointing at ".../course.pl?course_id=...", capturing the id up
                // to the closing quote and the link text up to the next tag; one optional
                // whitespace character before the name is dropped.
                MatchCollection oCourseMatches = Regex.Matches(strResponse, "<a href=\"([^\"]+)/course.pl\\?course_id=(?<course_id>([^\"]+))\"([^>]+)>(\\s?)(?<course_name>([^<]+))</a>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
                foreach (Match oCourseMatch in oCourseMatches)
                {
                    string strCourseId = oCourseMatch.Groups["course_id"].Value;
                    string strCourseName = oCourseMatch.Groups["course_name"].Value;

                    // A course linked more than once keeps its first name; without this check
                    // Hashtable.Add would throw on the duplicate key.
                    if (!htCourses.ContainsKey(strCourseId))
                    {
                        htCourses.Add(strCourseId, strCourseName);
                    }
                }

                return htCourses;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Syncronize a course
        /// </summary>
        public bool Sync(string CourseId, string DirPrefix)
        {
            try
            {
                string strResponse = BbGetRequest(BlackboardUrl + "blackboard/content/courseMenu.jsp?course_id=" + CourseId);

                // Find course Documents
                Match oCourseContentMatch = Regex.Match(strResponse, "<a href=\"([^\"]+)/listContent.jsp\\?course_id=(?<course_id>([^\"]+))&content_id=(?<content_id>([^\"&]+))([^\"]+)\"([^>]+)>(\\s?)Course Documents</a>", RegexOptions.Compiled | RegexOptions.IgnoreCase);

                // Only the first "Course Documents" link is used; if none matches, the
                // unsuccessful match yields an empty content id, which is passed on unchanged.
                string strContentId = oCourseContentMatch.Groups["content_id"].Value;
                // Invalid file name characters become spaces, for example "Math: 101" becomes
                // "Math  101", and the trailing backslash makes it a folder under SyncDir.
                SyncContentDir(CourseId, strContentId, CorrectPathName(DirPrefix, Path.GetInvalidFileNameChars())  + @"\");

                // Returns true whenever no exception was thrown; failures surface only as
                // exceptions.
                return true;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Syncronize a content directory
        /// </summary>
        private bool SyncContentDir(string CourseId, string ContentId, string DirPrefix)
        {
            try
            {
                string strResponse = BbGetRequest(BlackboardUrl + "blackboard/content/listContent.jsp?course_id=" + CourseId + "&content_id=" + ContentId);
                // DirPrefix always ends with a backslash, so file names can be appended directly.
                string strTargetDir = SyncDir + DirPrefix;

                // Find all downloadable files
                MatchCollection oFileMatches = Regex.Matches(strResponse, "<a href=\"(?<file_url>/([^\"]+))\">(?<file_name>([^<]+))</a>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
                // File links are anchors with a double-quoted, root-relative href.
                foreach (Match oFileMatch in oFileMatches)
                {
                    string strFileUrl = oFileMatch.Groups["file_url"].Value;
                    // The folder is created only when the page has at least one file link.
                    Directory.CreateDirectory(strTargetDir);
                    // Host root plus root-relative path gives an absolute URL; passing true lets
                    // BbDownloadFile switch to a directory crawl when the link serves HTML.
                    BbDownloadFile(ExtractDocumentRoot(BlackboardUrl) + strFileUrl, strTargetDir, true);
                }

                // Find and sync all sub-folders
                oFileMatches = Regex.Matches(strResponse, "<a href='([^']+)/listContent.jsp\\?course_id=(?<course_id>([^']+))&content_id=(?<content_id>([^']+))'(\\s?)>(<[^>]+>)*(?<folder_name>([^<]+))(<[^>]+>)*</a>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
                // Folder links use single-quoted hrefs to listContent.jsp; tags wrapped around the
                // anchor text are skipped, so folder_name is the plain text.
                foreach (Match oFileMatch in oFileMatches)
                {
                    // The parameters are reused as loop variables and are overwritten on each
                    // match.
                    CourseId = oFileMatch.Groups["course_id"].Value;
                    ContentId = oFileMatch.Groups["content_id"].Value;
                    string strFolderName = oFileMatch.Groups["folder_name"].Value;                    
                    // The prefix grows with nesting, for example "Course\" plus "Week 1" gives
                    // "Course\Week 1\", and recursion depth follows the folder depth.
                    SyncContentDir(CourseId, ContentId, DirPrefix + CorrectPathName(strFolderName, Path.GetInvalidFileNameChars()) + @"\");
                }
                return true;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Find and sync files in a standard user directory
        /// </summary>
        private bool SyncUserDir(string BaseUrl, string DirPrefix)
        {
            try
            {
                // A trailing slash is needed because both patterns below match hrefs of the form
                // BaseUrl followed by a name.
                if (!BaseUrl.EndsWith("/"))
                {
                    BaseUrl += "/";
                }

                // BaseUrl is root-relative, so it is joined to the host root to get the listing
                // URL.
                string strResponse = BbGetRequest(ExtractDocumentRoot(BlackboardUrl) + BaseUrl);
                string strTargetDir = SyncDir + DirPrefix;

                // Find all downloadable files
                MatchCollection oFileMatches = Regex.Matches(strResponse, "<a href=\"" + BaseUrl + "(?<file_url>([^\"/]+))\"(\\s?)>(?<file_name>([^<]+))</a>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
                // File links are names that contain no slash and sit directly under BaseUrl.
                foreach (Match oFileMatch in oFileMatches)
                {
                    string strFileUrl = oFileMatch.Groups["file_url"].Value;
                    Directory.CreateDirectory(strTargetDir);
                    // Passing false means files found here never route back into this method
                    // through the HTML check.
                    BbDownloadFile(ExtractDocumentRoot(BlackboardUrl) + BaseUrl + strFileUrl, strTargetDir, false);
                }

                // Find and sync all sub-folders
                oFileMatches = Regex.Matches(strResponse, "<a href=\"" + BaseUrl + "(?<subfolder>([^\"]+))/\"(\\s?)>(?<folder_name>([^<]+))</a>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
                // Subfolder links are hrefs under BaseUrl that end with a slash.
                foreach (Match oFileMatch in oFileMatches)
                {
                    string strSubFolder = oFileMatch.Groups["subfolder"].Value;
                    // Folder names are percent-decoded for local use, for example "My%20Notes"
                    // becomes "My Notes", while the encoded form stays in the URL.
                    string strFolderName = Uri.UnescapeDataString(strSubFolder);
                    SyncUserDir(BaseUrl + strSubFolder, DirPrefix + CorrectPathName(strFolderName, Path.GetInvalidFileNameChars()) + @"\");
                }
                return true;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Get a resource from an url
        /// </summary>
        public string BbGetRequest(string Url)
        {
            try
            {
                HttpWebRequest objRequest = (HttpWebRequest)HttpWebRequest.Create(Url);
                // Redirects are not followed, so for a redirect response the text returned is the
                // redirect body, not the target page.
                objRequest.AllowAutoRedirect = false;
                objRequest.CookieContainer = oCookies;

                HttpWebResponse oResponse = (HttpWebResponse)objRequest.GetResponse();
                StreamReader objStreamReader = new StreamReader(oResponse.GetResponseStream());
                // The whole body is read into memory and decoded with the reader's default UTF-8
                // encoding.
                string strHtml = objStreamReader.ReadToEnd();
                objStreamReader.Close();
                oResponse.Close();

                return strHtml;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Download a file
        /// </summary>
        public void BbDownloadFile(string Url, string TargetDir, bool CheckForWebDav)
        {
            try
            {
                // The quick check takes the last URL segment, percent-decoded, so
                // ".../Week%201.pdf" is looked for as "Week 1.pdf" in TargetDir.
                if (FastSync)
                {
                    // Perform quick check if file exists
                    string strFileName = Uri.UnescapeDataString(Path.GetFileName(Url));
                    string strFilePath = TargetDir + strFileName;
                    if (File.Exists(strFilePath))
                    {
                        // Do nothing because file already exists
                        return;
                    }
                }

                // Get headers
                HttpWebResponse oResponse = BbGetHeaders(Url);

                // Check if file url during testing revealed a webdav resource.
                if (CheckForWebDav)
                {
                    if (oResponse.ContentType.StartsWith("text/html") && !(Url.EndsWith(".html") || Url.EndsWith(".htm")))
                    {
                        SyncUserDir(Url.Remove(0, ExtractDocumentRoot(BlackboardUrl).Length), TargetDir.Remove(0, SyncDir.Length));
                        return;
                    }
                }

                // Get file path
                string strTargetPath = TargetDir + Path.GetFileName(oResponse.ResponseUri.LocalPath);

                // Check if file already exists and is up to date
                if (File.Exists(strTargetPath))
                {
                    // Get file date
                    DateTime oFileTime = File.GetLastWriteTime(strTargetPath);

                    // Skips when the local write time is equal to or newer than Last-Modified;
                    // because a download sets the write time to the server's date, an unchanged
                    // file compares equal.
                    if (oFileTime >= oResponse.LastModified)
                    {
                        // Do nothing because file already is more recent
                        return;
                    }
                }

                // File needs to be downloaded. Raise an event to update the view.
                OnDownloadFile(new DownloadFileEventArgs(Path.GetFileName(oResponse.ResponseUri.LocalPath)));

                // Unlike BbGetRequest, redirects are followed here by default, matching the HEAD
                // request whose ResponseUri named the target file.
                HttpWebRequest objRequest = (HttpWebRequest)HttpWebRequest.Create(Url);
                objRequest.CookieContainer = oCookies;
                HttpWebResponse oDataResponse = (HttpWebResponse)objRequest.GetResponse();
                BinaryReader oStreamReader = new BinaryReader(oDataResponse.GetResponseStream());

                // Create temp file
                string strTempFile = Path.GetTempFileName();
                // The body goes to a temp file first, so an existing target is replaced only after
                // the whole download has been read.
                FileStream fsOutputStream = new FileStream(strTempFile, FileMode.Create, FileAccess.Write, FileShare.None);

                // Read file data into temp file
                int intLength; byte[] buffer = new byte[2048];
                // Read returns 0 only at the end of the stream, which ends the loop.
                while ((intLength = oStreamReader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    fsOutputStream.Write(buffer, 0, intLength);
                }

                // Close handles and move file
                oStreamReader.Close();
                oDataResponse.Close();
                // The temp file is opened with FileShare.None, so it must be closed before it can
                // be moved.
                fsOutputStream.Close();
                if (File.Exists(strTargetPath))
                {
                    // File.Move throws if the destination exists, so an older copy is deleted
                    // first.
                    File.Delete(strTargetPath);
                }
                File.Move(strTempFile, strTargetPath);
                // Sets the local write time to the server's date so the next sync's comparison
                // sees the file as current.
                File.SetLastWriteTime(strTargetPath, oDataResponse.LastModified);
            }
            catch (WebException oWe)
            {
                // ProtocolError means an HTTP error status such as 404 or 403 from the HEAD or the
                // GET; the file is skipped silently.
                if (oWe.Status == WebExceptionStatus.ProtocolError)
                {
                    // File not found, do nothing
                    return;
                }
                // Other failures, such as timeouts or name resolution errors, propagate.
                throw;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Returns a webresponse object with headers set properly for a specified request
        /// </summary>
        /// <returns>WebResponse</returns>
        private HttpWebResponse BbGetHeaders(string Url)
        {
            try
            {
                HttpWebRequest objRequest = (HttpWebRequest)HttpWebRequest.Create(Url);
                // HEAD fetches only headers, which is enough for the content type, modification
                // date and final URL.
                objRequest.Method = "HEAD";
                objRequest.CookieContainer = oCookies;

                HttpWebResponse oResponse = (HttpWebResponse)objRequest.GetResponse();
                // Callers read only header values and ResponseUri; redirects are followed, so
                // ResponseUri is the final address that supplies the local file name.
                oResponse.Close();

                return oResponse;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Extract the document root of an URL
        /// </summary>
        private string ExtractDocumentRoot(string strUrl)
        {
            try
            {
                strUrl = Regex.Replace(strUrl, @"(http(s?)://([^/]+))(/.*)?", "$1");
                return strUrl;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Convert strings to valid path names
        /// </summary>
        private string CorrectPathName(string strPath, char[] InvalidChars)
        {
            try
            {
                // Each invalid character is replaced by a space, so the length is preserved; for
                // example "A/B" becomes "A B".
                foreach (char c in InvalidChars)
                {
                    strPath = strPath.Replace(c, ' ');
                }

                return strPath;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Raise DownloadFile event
        /// </summary>
        protected virtual void OnDownloadFile(DownloadFileEventArgs e)
        {
            // The null check skips raising when there are no subscribers.
            if (DownloadFile != null) DownloadFile(this, e);
        }
	}
}
