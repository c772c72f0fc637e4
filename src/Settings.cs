/*
 * Stores program settings under a per-user registry key and converts them to and from a
 * SettingsContainer. The constructor makes sure the key and its Courses subkey exist. GetSettings
 * reopens the key read-only and fills a container, keeping the container's defaults for missing
 * values. SetSettings reopens it writable, writes every value, rebuilds Courses from the
 * container's table and then reopens the key read-only. RegKey is shared between calls, and each
 * call closes and replaces it.
 */
using System;
using System.Collections;
using System.Text;
using Microsoft.Win32;

namespace BbSync
{
	/// <summary>
	/// Summary description for Settings.
	/// </summary>
	class Settings
	{
		/// <summary>
		/// Kept open between calls and swapped by each method; outside SetSettings it is held
		/// read-only.
		/// </summary>
		RegistryKey RegKey;
		/// <summary>
		/// Path relative to HKEY_CURRENT_USER.
		/// </summary>
		string KeyName = @"Software\Sample Vendor\BbSync\Settings";
        /// <summary> 
        /// Summary description for Settings.
        /// </summary>
		public Settings()
		{
            try
            {
                // Opened read-only.
                RegKey = Registry.CurrentUser.OpenSubKey(KeyName);

                if (RegKey == null)
                {
                    // CreateSubKey creates every missing key along the path and returns a writable
                    // handle.
                    RegKey = Registry.CurrentUser.CreateSubKey(KeyName);
                }

                if (RegKey.OpenSubKey("Courses") == null)
                {
                    // Created by its full path from the hive because RegKey may be read-only here.
                    Registry.CurrentUser.CreateSubKey(KeyName + @"\Courses");
                }
            }
            catch
            {
                throw;
            }
        }
		
		/// <summary>
		/// Returns a settings container
		/// </summary>
		/// <returns>SettingsContainer</returns>
		public SettingsContainer GetSettings()
		{
            try
            {
                SettingsContainer setCon = new SettingsContainer();
                // Closing and reopening gives a fresh read-only handle after any earlier
                // SetSettings.
                RegKey.Close();
                RegKey = Registry.CurrentUser.OpenSubKey(KeyName);

				if (RegKey.GetValue("SyncDirectory") == null)
                {
					// Defaults to "My Courses" inside the user's Personal (Documents) folder.
					setCon.SyncDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\My Courses";
				}
				else
				{
					setCon.SyncDirectory = RegKey.GetValue("SyncDirectory").ToString();
				}

                if (RegKey.GetValue("BlackboardBaseDir") != null)
                {
                    setCon.BlackboardBaseDir = RegKey.GetValue("BlackboardBaseDir").ToString();
                }

                if (RegKey.GetValue("BlackboardPassword") != null)
                {
                    // Stored as Base64 of UTF-8 bytes, the reverse of the encoding in SetSettings.
                    setCon.BlackboardPassword = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(RegKey.GetValue("BlackboardPassword").ToString()));
                }

                if (RegKey.GetValue("BlackboardUsername") != null)
                {
                    setCon.BlackboardUsername = RegKey.GetValue("BlackboardUsername").ToString();
                }

                if (RegKey.GetValue("SyncOnLoad") != null)
                {
                    // SetSettings stores booleans as the strings "True" and "False"; any value
                    // other than exactly "False" reads as true.
                    if (RegKey.GetValue("SyncOnLoad").ToString() == "False")
                    {
                        setCon.SyncOnLoad = false;
                    }
                    else
                    {
                        setCon.SyncOnLoad = true;
                    }
                }

                if (RegKey.GetValue("FastSync") != null)
                {
                    if (RegKey.GetValue("FastSync").ToString() == "False")
                    {
                        setCon.FastSync = false;
                    }
                    else
                    {
                        setCon.FastSync = true;
                    }
                }

                if (RegKey.GetValue("LoadOnStartUp") != null)
                {
                    if (RegKey.GetValue("LoadOnStartUp").ToString() == "False")
                    {
                        setCon.LoadOnStartUp = false;
                    }
                    else
                    {
                        setCon.LoadOnStartUp = true;
                    }
                }
								
                // Hash table for courses to be synchronized
                Hashtable htCourses = new Hashtable();

                // Iterate all saved courses
                RegistryKey oCoursesKey = RegKey.OpenSubKey("Courses");
                // Each value name becomes a table key and its data the table value; registry value
                // names are unique, so Add cannot hit a duplicate.
                string[] strKeys = oCoursesKey.GetValueNames();
                foreach (string key in strKeys)
                {
                    htCourses.Add(key, oCoursesKey.GetValue(key));
                }
                oCoursesKey.Close();

                setCon.SyncCourses = htCourses;

                return setCon;
            }
            catch
            {
                throw;
            }
		}
		
		/// <summary>
		/// Save settings container
		/// </summary>
		public bool SetSettings(SettingsContainer NewSettings)
		{
            try
            {
                RegKey.Close();
                // Opened writable because SetValue and the subkey changes below need write access.
                RegKey = Registry.CurrentUser.OpenSubKey(KeyName, true);
                // SetValue stores a bool as its string form, "True" or "False", which GetSettings
                // compares against.
                RegKey.SetValue("SyncOnLoad", NewSettings.SyncOnLoad);
                RegKey.SetValue("FastSync", NewSettings.FastSync);
                RegKey.SetValue("LoadOnStartUp", NewSettings.LoadOnStartUp);
                RegKey.SetValue("SyncDirectory", NewSettings.SyncDirectory);
                RegKey.SetValue("BlackboardBaseDir", NewSettings.BlackboardBaseDir);
                RegKey.SetValue("BlackboardUsername", NewSettings.BlackboardUsername);
                // Encoded as Base64 of UTF-8 bytes to match GetSettings.
                RegKey.SetValue("BlackboardPassword", Convert.ToBase64String(Encoding.UTF8.GetBytes(NewSettings.BlackboardPassword)));

                // The Courses subkey is deleted and recreated so courses removed from the
                // container do not remain stored.
                RegKey.DeleteSubKey("Courses");
                RegistryKey oCoursesKey = RegKey.CreateSubKey("Courses");
                IDictionaryEnumerator coursesEnumerator = NewSettings.SyncCourses.GetEnumerator();
                while (coursesEnumerator.MoveNext())
                {
                    // Keys and values are stored as strings through ToString.
                    oCoursesKey.SetValue(coursesEnumerator.Key.ToString(), coursesEnumerator.Value.ToString());
                }
                oCoursesKey.Close();
                RegKey.Close();
                // Reopened read-only so RegKey is again in the state that GetSettings and the
                // constructor expect.
                RegKey = Registry.CurrentUser.OpenSubKey(KeyName);

                return true;
            }
            catch
            {
                throw;
            }
        }
	}
}
