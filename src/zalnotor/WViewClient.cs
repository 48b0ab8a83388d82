using System;
using System.IO;
using System.Threading.Tasks;
using Android.Runtime;
using Android.Webkit;

namespace zalnotor
{
    class WViewClient : WebViewClient
    {
        #region Constructores
        public WViewClient()
        {
            
        }
        #endregion

        #region Eventos
        /// <summary>
        /// Carries the "(code) - description" text built in OnReceivedError.
        /// </summary>
        public class ErrorEventArgs : EventArgs
        {
            public string error;
            public ErrorEventArgs(string error)
            {
                this.error = error;
            }
        }
        public class CommandEventArgs : EventArgs
        {
            public string url;
            public CommandEventArgs(string url)
            {
                this.url = url;
            }
        }

        /// <summary>
        /// Raised on a worker task, so handlers don't run on the thread that made the WebView
        /// callback.
        /// </summary>
        public event EventHandler LoadError;

        /// <summary>
        /// Raised with null event args.
        /// </summary>
        public event EventHandler LoadFinished;

        public event EventHandler UrlCommand;

        #endregion

        #region Métodos
        public override void OnReceivedError(Android.Webkit.WebView view, [GeneratedEnum] ClientError errorCode, string description, string failingUrl)
        {
            if (LoadError != null)
            {
                // The error code appears by its enum name in brackets, followed by " - " and the
                // description.
                Task.Factory.StartNew(() => { LoadError(this, new ErrorEventArgs("(" + errorCode + ") - " + description)); });
            }
        }
        public override void OnPageFinished(Android.Webkit.WebView view, string url)
        {
            if (LoadFinished != null)
            {
                Task.Factory.StartNew(() => { LoadFinished(this, null); });
            }
        }

        public override WebResourceResponse ShouldInterceptRequest(Android.Webkit.WebView view, string url)
        {
            if (url.StartsWith("file://") || url.StartsWith("ms-appdata://") || url.StartsWith("http://" + Program.APP_CONTENT))
            {
                string s = url.Replace("ms-appdata:///local", "http://" + Program.APP_CONTENT) + "?";
                int i = 7;
                if(!url.StartsWith("file://")) {
                    i = 8 + Program.APP_CONTENT.Length;
                }

                string localPath = s.Substring(i, s.IndexOf('?') - i).Replace('/', Path.DirectorySeparatorChar);
                // A fragment is cut off only when "#" isn't the first character; anything after
                // the "?" was already dropped.
                i = localPath.IndexOf('#');
                if (i > 0)
                {
                    localPath = localPath.Substring(0, i);
                }
                // Unescaping comes after the cuts, so an escaped "?" or "#" stays part of the file
                // name.
                localPath = Uri.UnescapeDataString(localPath);
                string lowerPath = localPath.ToLower();

                //Android has local files names case sensitive.
                //All file names in the package must be lower case
                //For that reason change the www folder to lower case
                bool inAppData = true;
                if(!url.StartsWith("file://")) {
                    string appDataDir = Program.GetDirectoryAppData(true);
                    lowerPath = Path.Combine(appDataDir, localPath.ToLower());
                    inAppData = IsInsideFolder(appDataDir, lowerPath);
                }

                // Chosen before the existence check, so even an empty response carries the type of
                // the requested file.
                string mimeType = GetMimeType(Path.GetExtension(lowerPath).ToLower());

                if (inAppData && File.Exists(lowerPath))
                {
                    //ACTUALIZAR ANDROID 4.4 fallo video. El android webview con la version 4.4 el video es con http://
                    //esto no funciona. File puede ser importado el video desde su ubicacion file://. image jpg por ejemplo
                    if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Kitkat)
                    {
                        if(url.StartsWith("file://")) {
                            if (lowerPath.EndsWith(".mp4"))
                            {
                                // Returning null hands the request back to the WebView, which
                                // opens the video from its file location itself.
                                return null;
                            }
                        }
                    }

                    byte[] key = null;
                    // The four entry pages and .mp4 files are returned as stored; every other file
                    // is XORed with the key obtained for its lowercase path.
                    if (!lowerPath.EndsWith("start.htm") && !lowerPath.EndsWith("launcher.htm") && !lowerPath.EndsWith("downloader.htm") && !lowerPath.EndsWith("connection.htm") && !lowerPath.EndsWith(".mp4"))
                    {
                        key = zalnotor.Utils.Security.GetEncryptKey(lowerPath);
                    }

                    try
                    {
                        Stream input = File.OpenRead(lowerPath);
                        MemoryStream output = new MemoryStream();
                        // Each request reads through its own buffer, so requests can be served at the same time.
                        byte[] buffer = new byte[4096];

                        // offset is the running file offset, passed so the key position carries on
                        // across 4096-byte chunks.
                        int count, offset = 0;

                        // Reads of 4096, 4096 and 1808 bytes for a 10000-byte file pass offsets 0,
                        // 4096 and 8192.
                        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            if (key != null)
                            {
                                zalnotor.Utils.Security.XORBuffer(buffer, key, offset, count);
                            }

                            offset += count;
                            output.Write(buffer, 0, count);
                        }
                        // The whole file is held in memory; rewinding lets the WebView read the
                        // response from the start.
                        output.Flush();
                        input.Close();
                        output.Position = 0;
                        return new WebResourceResponse(mimeType, "utf-8", output);
                    }
                    catch { }
                }
                // A missing file, a path outside the app data folder or a read error gets an empty
                // body rather than null, so the WebView doesn't try to load these URLs itself.
                return new WebResourceResponse(mimeType, "utf-8", new MemoryStream());
            }
            
            //Command detection
            else if (url.StartsWith("cmd://"))
            {
                // Runs on a worker task so the request returns at once. The view is matched
                // against the four pages in order, and a command from any other WebView is
                // dropped.
                Task.Factory.StartNew(() => {
                    if (view == MainView._this.FormErrorConnection.WebView)
                    {
                        MainView._this.FormErrorConnection.UrlCommand(url);
                    }
                    else if (view == MainView._this.LmsPage.WebView)
                    {
                        MainView._this.LmsPage.UrlCommand(url);
                    }
                    else if (view == MainView._this.LessonPage.WebView)
                    {
                        MainView._this.LessonPage.UrlCommand(url);
                    }
                    else if (view == MainView._this.DownloadLessonPage.WebView)
                    {
                        MainView._this.DownloadLessonPage.UrlCommand(url);
                    }
                });

                return new WebResourceResponse("text/plain", "utf-8", new MemoryStream());
            }
            return null;
        }

        /// <summary>
        /// Compares fully resolved paths. The root gets exactly one trailing separator, so a
        /// sibling such as /data/appx doesn't pass for /data/app. An empty baseDir means the
        /// current directory, and the ordinal comparison is case-sensitive.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.Ordinal);
        }

        /// <summary>
        /// Expects a lowercase extension with its dot, as Path.GetExtension gives it; an unknown or
        /// empty extension gives text/plain.
        /// </summary>
        private string GetMimeType(string fext)
        {
            string mimeType = "text/plain";
            switch (fext)
            {
                case ".swf":
                    mimeType = "application/x-shockwave-flash";
                    break;
                case ".png":
                    mimeType = "image/png";
                    break;
                case ".jpg":
                case ".jpeg":
                    mimeType = "image/jpeg";
                    break;
                case ".gif":
                    mimeType = "image/gif";
                    break;
                case ".mp3":
                    mimeType = "audio/mpeg";
                    break;
                case ".wav":
                    mimeType = "audio/x-wav";
                    break;
                case ".mp4":
                    mimeType = "video/mp4";
                    break;
                case ".ogv":
                    mimeType = "video/ogg";
                    break;
                case ".htm":
                case ".html":
                    mimeType = "text/html";
                    break;
                case ".css":
                    mimeType = "text/css";
                    break;
                case ".js":
                    mimeType = "application/x-javascript";
                    break;
            }
            return mimeType;
        } 
        #endregion
    }
}
