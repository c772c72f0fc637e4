/*
 * Holds the values Settings reads and writes. The field initializers are the defaults kept when a
 * registry value is missing, except SyncDirectory, which GetSettings always sets.
 */
namespace BbSync
{
	/// <summary>
	/// Container for settings
	/// </summary>
	public class SettingsContainer
	{
		public bool SyncOnLoad = true;
		public bool LoadOnStartUp = false;
		public bool FastSync = true;
		public string SyncDirectory = string.Empty;
		public System.Collections.Hashtable SyncCourses = new System.Collections.Hashtable();
		public string BlackboardBaseDir = string.Empty;
		public string BlackboardUsername = string.Empty;
		public string BlackboardPassword = string.Empty;

		public SettingsContainer()
		{
		}
	}
}
