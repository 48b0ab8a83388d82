/*
 * Keeps app settings in an in-memory dictionary mirrored to the private "Settings"
 * SharedPreferences. The static constructor fills the dictionary once. Load reads only from
 * memory, while Save updates both memory and the preferences so the two stay in step.
 * IsFirstLaunchAfterUpdate uses Load and Save to track the last package version seen.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Android.Content;
using Android.App;


namespace zalnotor.Utils
{
    internal static class Settings
    {
        private static Dictionary<string, Object> dict = null;

        static Settings()
        {
            dict = new Dictionary<string, object>();
            GetSettings();
        }

        internal static void GetSettings()
        {
            try
            {
                // Loads only while the cache is empty, so calls after a successful load do not
                // read the preferences again.
                if (dict.Count > 0)
                {
                    return;
                }

                ISharedPreferences prefs = Application.Context.GetSharedPreferences("Settings", FileCreationMode.Private);
                if (prefs != null)
                {
                    dict = new Dictionary<string, object>(prefs.All);
                    prefs.Dispose();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds key=value lines with percent-escaped values, so a value containing '=' or a
        /// newline stays on one line.
        /// </summary>
        internal static string GetData()
        {
            StringBuilder data = new StringBuilder();

            try
            {
                foreach (KeyValuePair<string, Object> entry in dict)
                {
                    data.Append(string.Empty + entry.Key + "=" + Uri.EscapeDataString(entry.Value.ToString()) + "\n");
                }
            }
            catch
            {
            }
            return data.ToString();
        }

        /// <summary>
        /// A missing key or any failure gives an empty string. Non-string values come back through
        /// ToString.
        /// </summary>
        internal static string Load(string key)
        {
            string result = string.Empty;
            try
            {
                if (dict.ContainsKey(key))
                {
                    string obj = dict[key].ToString();
                    if (obj != null)
                    {
                        result = obj;
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        internal static void Save(string key, string value)
        {
            try
            {
                ISharedPreferences prefs = Application.Context.GetSharedPreferences("Settings", FileCreationMode.Private);
                var prefEditor = prefs.Edit();
                // A null or empty value removes the key, so an empty string cannot be stored.
                if (string.IsNullOrEmpty(value))
                {
                    if (dict.ContainsKey(key))
                    {
                        dict.Remove(key);
                        prefEditor.Remove(key);
                    }
                }
                else
                {
                    dict[key] = value;
                    prefEditor.PutString(key, value);
                }
                // Apply commits the edit in memory and writes it to disk in the background.
                prefEditor.Apply();
                prefEditor.Dispose();
                prefs.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// A missing stored version counts as -1, so the very first run returns true, and the
        /// version code is 0 if it cannot be read. Example: stored 41 and current 42 returns true
        /// and stores 42, and the next call returns false.
        /// </summary>
        internal static bool IsFirstLaunchAfterUpdate()
        {
            bool res = false;
            int versionCode = 0;

            try
            {
                Context context = Application.Context;
                versionCode = context.PackageManager.GetPackageInfo(context.PackageName, Android.Content.PM.PackageInfoFlags.Configurations).VersionCode;
            }
            catch
            {
            }

            int lastVersion = -1;
            string lastVer = Settings.Load("lastVersion");
            if (!string.IsNullOrEmpty(lastVer))
                lastVersion = int.Parse(lastVer);

            if (versionCode > lastVersion)
            {
                Settings.Save("lastVersion", "" + versionCode);
                res = true;
            }


            return res;
        }



    }
} //namespace
