/*
 * Holds app-wide static settings: app identity strings, the default remote path and two path
 * lists, the remote index, proxy credentials and a product version string. It also has helpers
 * that resolve the app data, database and temporary folders. The folder helpers create their
 * folder when it is missing.
 */
using Android.Graphics;
using System;
using System.IO;

namespace zalnotor
{
    static class Program
    {
        internal static string cncp_server;

        internal static bool APP_DEBUG = false;
        internal static int APP_VERSION = 4;
        internal static string APP_COMPANY = "SYNOLOR";
        internal static string APP_NAME = "Zalnotor";
        internal static string APP_CONTENT = "app_content";

        internal static string REMOTE_DEFAULTPATH = "https://caenet-courses.example/courses/";
        internal static string[] REMOTE_RUNTIMEPATH = new string[] { "https://caenet-courses.example/courses/", "https://caenet-mirror.example/courses/" };
        internal static string[] REMOTE_COURSESPATH = new string[] { "https://caenet-courses.example/courses/", "https://caenet-mirror.example/courses/" };

        internal static int REMOTE_ACTIVE = 0;

        internal static bool SLOWHARDWARE = false;
        internal static string urlData = String.Empty;

        /// <summary>
        /// Depends on MainView._this being set. It tries the external files folder, then the first
        /// entry of GetExternalFilesDirs. If both fail the result is an empty string; folder
        /// creation errors are swallowed.
        /// </summary>
        static internal string GetDirectoryAppData(bool allUsers = true)
        {
            string path = String.Empty;
            Java.IO.File externalDir = MainView._this.GetExternalFilesDir(null);
            if (externalDir != null)
            {
                path = externalDir.AbsolutePath;
            }
            if (String.IsNullOrEmpty(path))
            {
                try
                {
                    path = MainView._this.GetExternalFilesDirs(null)[0].AbsolutePath;
                }
                catch { }
            }

            try
            {
                if (Directory.Exists(path) == false)
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch { }
            return path;
        }
        static internal string GetDirectoryDatabase()
        {
            // Returns the platform documents folder and does not create it.
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }
        static internal string GetDirectoryTemporal()
        {
            string path = String.Empty;
            try
            {
                // Uses a subfolder named after APP_NAME inside the system temp path; if it cannot
                // be built or created, the bare temp path is returned.
                path = Path.Combine(Path.GetTempPath(), Path.Combine("SynolorTemp", APP_NAME));
                if (Directory.Exists(path) == false)
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch
            {
                path = Path.GetTempPath();
            }
            return path;
        }

        internal static string proxy_server = String.Empty;
        internal static string proxy_user = String.Empty;
        internal static string proxy_password = String.Empty;

        /// <summary>
        /// Static fields initialize in textual order, so APP_VERSION is already 4 here and the
        /// string ends in "/4".
        /// </summary>
        internal static string APP_PRODUCT_VER = "ZALNOTOR_APP/" + APP_VERSION;
        internal static bool lms_zalnotor = true;
    }
}
