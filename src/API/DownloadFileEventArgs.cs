using System;

namespace BbSync.API
{
	/// <summary>
	/// Event Args Class for file downloads
	/// </summary>
	public class DownloadFileEventArgs : EventArgs
	{
		public readonly string strFileText;

		public DownloadFileEventArgs(string strFileText)
		{
			this.strFileText = strFileText;
		}
	}

}
