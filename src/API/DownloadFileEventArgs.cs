using System;

namespace BbSync.API
{
	/// <summary>
	/// Event Args Class for file downloads
	/// </summary>
	public class DownloadFileEventArgs : EventArgs
	{
		/// <summary>
		/// Holds the file name taken from the response URI, not the full path.
		/// </summary>
		public readonly string strFileText;

		public DownloadFileEventArgs(string strFileText)
		{
			this.strFileText = strFileText;
		}
	}

	/// <summary>
	/// Delegate for the DownloadFile event
	/// </summary>
	public delegate void DownloadFileHandler(object sender, DownloadFileEventArgs e);
}
