/*
 * Hosts the learning platform's start page in an Android WebView and answers the commands that
 * page script sends back through a registered gateway object. At startup the code either checks
 * the local runtime files and cached responses (offline) or downloads the runtime (online), then
 * loads the local start page and blocks until the WebView reports that loading finished. Each
 * command reaches UrlCommand, which forwards it to the server and caches the reply under a
 * normalized command key, or replays the cached reply when offline, and answers by evaluating
 * script such as LMS.Return(...) in the page. Lesson progress is kept in the local lesson table
 * and posted to the server later by UpdateLessons, while lesson file downloads are queued and
 * cancelled through download records. The current host, session, user id, login JSON and a
 * server-aligned clock value are shared state that ties these paths together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Webkit;
using zalnotor.DatabaseModels;
using zalnotor.Logging;
using zalnotor.Utils;
using Java.Interop;
using WinDatabase;

namespace zalnotor
{
	/// <summary>
	/// Owns one WebView for its lifetime and keeps the state behind the page's commands. The nested
	/// gateway is exposed to page script as LMS_AndroidGateway, and its two methods carry script
	/// results and commands from the page back into C#.
	/// </summary>
	internal class LmsPage
	{
		// Classes
		public class LMS_JavascriptGateway : Java.Lang.Object
		{
			/// <summary>
			/// Back-reference used to deliver script results and commands to the page instance that
			/// registered this gateway.
			/// </summary>
			LmsPage lmsPage;

			public LMS_JavascriptGateway (LmsPage lmsPage)
			{
				this.lmsPage = lmsPage;
			}

			/// <summary>
			/// Called from page script, not on the UI thread. Storing a string here releases the
			/// polling loop in ExecuteScriptRetCode, which set jsResult to null before posting its
			/// script.
			/// </summary>
			[Export, JavascriptInterface]
			public void LMS_jsReturnString (string str)
			{
				lmsPage.jsResult = str;
			}

			/// <summary>
			/// Handed to a task so the page's script call returns at once. Commands containing
			/// "CAEWAY_API?" or "LAUNCH_LESSON?" are handled by this page, and every other command
			/// goes to the lesson page's own UrlCommand.
			/// </summary>
			[Export, JavascriptInterface]
			public void LMS_jsCommandString (string str)
			{
				Task.Factory.StartNew (() => {
					if (str.Contains ("CAEWAY_API?") || str.Contains ("LAUNCH_LESSON?")) {
						lmsPage.UrlCommand (str);
					} else {
						MainView._this.LessonPage.UrlCommand (str);
					}
				});
			}

		}

		// Fields
		private string server = "www.zalnotor.net";
		/// <summary>
		/// Host used for lesson progress posts and stored on new lessons; set from the LOGIN reply,
		/// by StartLMS, or recovered from the raw LOGIN text.
		/// </summary>
		private string currentHost;
		/// <summary>
		/// Session token sent with progress posts: taken from the LOAD_DATA query when online, or
		/// from the saved account when LOAD_DATA is answered from the cache.
		/// </summary>
		private string currentSession;
		/// <summary>
		/// Runtime row for the version Execute asks for; its RuntimeFiles list records the version
		/// (Crc) of each runtime file downloaded.
		/// </summary>
		private Runtime currentRuntime;
		/// <summary>
		/// Stays false until the first page load completes. The load handlers act only while it is
		/// false, and the keyboard layout script runs only once it is true.
		/// </summary>
		public bool pageLoaded = false;
		/// <summary>
		/// Set by Execute after verification or download, and cleared when an offline cached reply
		/// fails its hash check; offline lesson launches need it to be true.
		/// </summary>
		private bool isResponseHashesOk = false;
		/// <summary>
		/// Last network state announced to the page; UrlCommand compares it with the current state
		/// and pushes window.CAEWAY_APP when they differ.
		/// </summary>
		private NetworkStatus netStatus;
		/// <summary>
		/// Query of the last LOGIN command, kept so UpdateLoginData can find the cached LOGIN reply
		/// under the same key.
		/// </summary>
		private Dictionary<string, string> loginQuery = null;
		/// <summary>
		/// Decoded body of the last LOGIN reply, with its signature replaced by the placeholder;
		/// UpdateLoginData re-encodes it with a fresh server_date.
		/// </summary>
		private Hashtable jsonLogin = null;
		/// <summary>
		/// Current time in whole seconds on DateTime's scale (Ticks / TicksPerSecond), set from the
		/// server's date at login and advanced from the device clock afterwards.
		/// </summary>
		internal long sysDateTime;
		/// <summary>
		/// Device time, in the same seconds, when sysDateTime was last updated; it measures elapsed
		/// time while the device clock is behind sysDateTime.
		/// </summary>
		private long sysLastAccess;
		/// <summary>
		/// Enrolment end in the same seconds scale: one day past the enrolment end when access is
		/// checked, or one day past sysDateTime for lessons launched from an external platform.
		/// </summary>
		internal long cursEndTime;
		/// <summary>
		/// Months of review access counted from the enrolment start, read from the LOGIN reply; 0
		/// turns the extension off.
		/// </summary>
		private int review_months;
		/// <summary>
		/// User id from the last login. It is appended to every cache key except LOGIN's, so
		/// different users' cached replies stay apart.
		/// </summary>
		private string userid = string.Empty;
		private WebView webView;
		/// <summary>
		/// Auto-reset signal set by the WebView client when the first load finishes or fails; the
		/// start methods poll it.
		/// </summary>
		private EventWaitHandle ewh_Loaded = new EventWaitHandle (false, EventResetMode.AutoReset);
		/// <summary>
		/// Last keyboard height pushed to the page, so the layout script runs only when the height
		/// changes.
		/// </summary>
		private int keyboardSize;
		/// <summary>
		/// Reply slot filled by the gateway; null means no reply has arrived yet.
		/// </summary>
		private string jsResult;
		/// <summary>
		/// Serializes ExecuteScriptRetCode so two waiting callers never share jsResult.
		/// </summary>
		private object lockObj = new object ();

		// Constructors
		internal LmsPage ()
		{
			pageLoaded = false;
			// Both clock fields start at the device time in seconds; a LOGIN reply later replaces
			// sysDateTime with the server's date.
			sysLastAccess = sysDateTime = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;
			webView = new WebView (MainView._this);
			webView.SetBackgroundColor (Color.White);
			string userAgent = webView.Settings.UserAgentString;
			// The product version is appended to the stock user agent, so every page request
			// carries it.
			webView.Settings.UserAgentString = userAgent + " " + Program.APP_PRODUCT_VER;
			webView.Settings.JavaScriptEnabled = true;
			webView.Settings.DomStorageEnabled = true;
			webView.Settings.DatabaseEnabled = true;
			webView.Settings.AllowContentAccess = true;
			webView.Settings.AllowFileAccess = true;
			// These two settings exist only from these API levels, so they are set behind version
			// checks.
			if (Build.VERSION.SdkInt >= BuildVersionCodes.Jellybean) {
				webView.Settings.AllowUniversalAccessFromFileURLs = false;
				if (Build.VERSION.SdkInt >= BuildVersionCodes.JellybeanMr1) {
					webView.Settings.MediaPlaybackRequiresUserGesture = false;
				}
			}
			// Caching is off, so each page load fetches its resources again.
			webView.Settings.CacheMode = CacheModes.NoCache;
			webView.Settings.LoadWithOverviewMode = true;
			webView.Settings.UseWideViewPort = true;
			// Keyboard tracking is set up only from KitKat on; below that the page gets no
			// keyboard height.
			if (Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat) {
				webView.LayoutChange += (object sender, View.LayoutChangeEventArgs e) => {
					var imm = (InputMethodManager)MainView._this.GetSystemService(Context.InputMethodService);
					using (var r = new Rect())
					{
						webView.GetWindowVisibleDisplayFrame(r);
						// The height taken by the keyboard is the view height minus the visible
						// frame, e.g. 1200 − 700 = 500; it stays 0 while the input method is not
						// accepting text.
						int diffHeight = 0;
						int screenHeight = webView.Height;
						if (imm.IsAcceptingText) {
							diffHeight = screenHeight - r.Height();
						}
						// After 100 ms, and only while the login view is showing with a keyboard
						// up, the script makes that view absolute and grows the container by
						// dh·kbs/screenHeight. For example, dh 800, kbs 500 and screenHeight 1200
						// give 800 + floor(333.3) = 1133px. Otherwise the view is restored to
						// fixed positioning.
						if (pageLoaded && this.keyboardSize != diffHeight) {
							this.keyboardSize = diffHeight;
							string script = "setTimeout(function() {var vlogin=document.getElementById('VistaLogin'); if (window.Contenedor && vlogin) {var kbs=" + diffHeight + "; var h=''; var dh=window.innerHeight; var position='fixed'; var height=''; CaeUtils.ElementRemoveClass(vlogin.parentElement, 'Maximizado'); if (Contenedor.vista == VistaLogin && kbs>0) {position='absolute'; height=dh+'px'; h=(dh+Math.floor(dh*kbs/" + screenHeight + "))+'px'; CaeUtils.ElementAddClass(vlogin.parentElement, 'Maximizado'); }vlogin.style.position=position; vlogin.style.height=height; Contenedor.divContenedor.style.height=h; Contenedor.PerformLayout(); }}, 100);";
							ExecuteScript (script);
						}
					}
				};
			}
			webView.FocusableInTouchMode = true;
			webView.Focusable = true;
			webView.HapticFeedbackEnabled = false;
			webView.Clickable = false;
			webView.SetWebChromeClient (new WChromeClient ());
			WViewClient wvc = new WViewClient ();
			// Only a load that finishes while pageLoaded is false signals, so later navigations do
			// not. StartLMS clears the flag again to re-arm it.
			wvc.LoadFinished += (object sender, EventArgs e) => {
				if (!pageLoaded) {
					ewh_Loaded.Set ();
				}
			};
			// A failed first load is fatal: the error is logged and shown, the waiting start
			// method is released, and the application exits.
			wvc.LoadError += (object sender, EventArgs e) => {
				if (!pageLoaded) {
					MainView._this.Progress.Hide ();
					string msg = "Web main page failed to load: " + ((WViewClient.ErrorEventArgs)e).error;
					LogEvent.Log.Error (msg);
					MsgBox.Show (msg, "Browser Error", MsgBox.MsgBoxButton.Ok);
					ewh_Loaded.Set ();
					MainView._this.ExitApplication ();
				}
			};
			webView.SetWebViewClient (wvc);
			// The name page script uses to call the gateway's exported methods.
			webView.AddJavascriptInterface (new LMS_JavascriptGateway (this), "LMS_AndroidGateway");
		}

		internal WebView WebView {
			get {
				return webView;
			}
		}

		// Get the user response value to a javascript command
		// :Parameters:
		// : script - javascript code to evaluate
		// :Returns:
		// Return the user response from a javascript code
		internal string ExecuteScriptRetCode (string script)
		{
			// On exception the empty string is returned, the same value the page sends when the
			// expression throws.
			string result = string.Empty;
			lock (lockObj) {
				try {
					jsResult = null;
					// The expression is wrapped so its value is turned into a string and sent back
					// through the gateway. If it throws, '' is sent. An undefined value arrives as
					// the text "undefined", which callers test for.
					string jscript = "(function() { var ret=''; try { ret=''+" + script + "} catch (e) { } LMS_AndroidGateway.LMS_jsReturnString(ret); })()";
					// The WebView is driven from the main thread, so the call is posted there.
					// Older WebViews lack EvaluateJavascript and take a javascript: URL instead.
					MainView._this.InvokeOnMainThread (() => {
						if (Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat) {
							webView.EvaluateJavascript (jscript, null);
						} else {
							webView.LoadUrl ("javascript: " + jscript);
						}
					});
					// Polls every 10 ms until the gateway stores the reply, with no timeout. The
					// script needs the main thread to run, so this method must be called from a
					// background thread.
					while (jsResult == null) {
						Thread.Sleep (10);
					}
					result = jsResult;
				} catch (Exception exc) {
					LogEvent.Log.Error ("ExecuteScript error: " + exc.Message);
				}
			}
			return result;
		}

		// Execute a Page javascript code
		// :Parameters:
		// : script - javascript code to execute
		internal void ExecuteScript (string script)
		{
			// Fire-and-forget: returns before the script runs, and no result comes back to C#.
			// Errors are only logged.
			MainView._this.InvokeOnMainThread (() => {
				try {
					if (Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat) {
						webView.EvaluateJavascript (script, null);
					} else {
						webView.LoadUrl ("javascript: " + script);
					}
				} catch (Exception exc) {
					LogEvent.Log.Error ("ExecuteScript error: " + exc.Message);
				}
			});
		}

		/// <summary>
		/// Looks up the runtime row for a version. Single throws when no row or several rows match;
		/// the catch swallows that, and a new row is added to the table here without being saved.
		/// </summary>
		private Runtime GetOrCreateRuntime (int runtimeVersion)
		{
			Runtime oneRuntime = null;
			Table<Runtime> tableRuntimes = MainView._this.Mdb.TableRuntime;
			try {
				if (tableRuntimes.Count > 0) {
					oneRuntime = tableRuntimes.Where (s => s.Version == runtimeVersion).Single ();
				}
			} catch {
			}
			if (oneRuntime == null) {
				oneRuntime = new Runtime ();
				oneRuntime.Version = (short)runtimeVersion;
				tableRuntimes.AddItem (oneRuntime);
			}
			return oneRuntime;
		}

		// Main method to execute the LMS interface
		// :Returns: true or false, depending on runtime files and stored responses.
		internal bool Execute ()
		{
			// Runtime version 18 is the one checked, downloaded and recorded by the steps below.
			currentRuntime = GetOrCreateRuntime (18);
			netStatus = NetworkInfo.GetNetWorkStatus ();
			// Offline start needs every file in the runtime index and, for every cached response,
			// an MD5 equal to its stored hash. Any mismatch or read exception returns false.
			if (netStatus == NetworkStatus.Offline) {
				if (!IsRuntimeAvailable ()) {
					return false;
				}
				try {
					foreach (DatabaseModels.Response response in MainView._this.Mdb.TableResponse) {
						string hashOnDB = Security.GetHashMD5 (response.GetResponse ());
						if (hashOnDB != response.Hash) {
							return false;
						}
					}
				} catch {
					return false;
				}
			} else {
				// Online start downloads the runtime first; if that fails, the progress view is
				// hidden and false is returned.
				if (!DownloadRuntimeFiles ()) {
					MainView._this.Progress.Hide ();
					return false;
				}
			}
			// Both paths that reach here have checked their data, so offline lesson launches are
			// allowed until a hash check in UrlCommand clears the flag.
			isResponseHashesOk = true;
			StartLMSZalnotor ();
			return true;
		}

		// This method launches the Lms start page from the local application data
		private void StartLMSZalnotor ()
		{
			// Reset so a signal left from an earlier load cannot release the wait below.
			ewh_Loaded.Reset ();
			string page = "file://" + Path.Combine (Program.GetDirectoryAppData (true), "data" + Path.DirectorySeparatorChar + "start.htm");
			MainView._this.InvokeOnMainThread (() => {
				webView.LoadUrl (page);
			});
			// Blocks the calling thread with 10 ms sleeps until the first load finishes or fails.
			while (!ewh_Loaded.WaitOne (0)) {
				Thread.Sleep (10);
			}
			// From here on the load handlers stop signalling, and keyboard adjustments start.
			pageLoaded = true;
			MainView._this.RunningLesson = false;
			// Send settings for WebView older than Android 4.4
			bool vcrAppInstalled = true;
			// Older WebViews get localStorage.setItem redirected to the page's SetItemDataStorage,
			// and the saved settings are handed to the page; the page writes them back through
			// SAVEDATASTORAGE.
			if (Build.VERSION.SdkInt < BuildVersionCodes.Kitkat) {
				ExecuteScript ("localStorage.setItem=SetItemDataStorage; window.SetDataStorage('" + Text.jsStringEncode (Settings.GetData ()) + "');");
			}
			try {
				// GetPackageInfo throws when the package is not installed, and the catch turns
				// that into false for window.CAEWAY_APP_VCR.
				Android.App.Application.Context.PackageManager.GetPackageInfo("net.cae.zalnotorClass", 0);
			} catch {
				vcrAppInstalled = false;
			}
			ExecuteScript("window.CAEWAY_APP_VCR=" + (vcrAppInstalled ? "true;" : "false;"));
			ExecuteScript ("window.CAEWAY_APP='" + (NetworkInfo.GetNetWorkStatus () == NetworkStatus.Offline ? "offline" : "online") + "';");
		}

		// This method launches a Lms page on HTTPS mode from the server
		private void StartLMS ()
		{
			ewh_Loaded.Reset ();
			pageLoaded = false;
			MainView._this.Account.Server = currentHost = server;
			string page = "https://" + server;
			MainView._this.InvokeOnMainThread (() => {
				webView.Settings.SetSupportZoom (true);
				webView.Settings.BuiltInZoomControls = true;
				webView.Settings.DisplayZoomControls = false;

				webView.LoadUrl (page);
			});
			while (!ewh_Loaded.WaitOne (0)) {
				Thread.Sleep (10);
			}
			pageLoaded = true;
		}

		// Check if all runtime files listed in the runtime index exist
		// :Returns:
		// Return true if all files are available in the runtime folder
		private bool IsRuntimeAvailable ()
		{
			// Checks the index first, then each file it lists; the first missing file stops the
			// scan.
			bool isRunTimeOk = true;
			// The relative folder for the runtime version, e.g. version 18 gives
			// data/runtimes/runtime18/.
			string pathRuntime = "data" + Path.DirectorySeparatorChar + "runtimes" + Path.DirectorySeparatorChar + "runtime" + currentRuntime.Version + Path.DirectorySeparatorChar;
			string fileRuntime = pathRuntime + "runtime.idx";
			bool fileExists = FIO.FileExists (fileRuntime);
			if (fileExists) {
				IList<string> files = FIO.GetLinesFromFile (fileRuntime);
				foreach (string fileName in files) {
					// Each index line is "name[,type]" and type defaults to "0". Empty names and
					// type "-1" are not checked. For example, "js/lms.js,2" is checked as
					// data/runtimes/runtime18/js/lms.js, with each '/' replaced by the platform
					// separator.
					string[] attFile = fileName.Split (',');
					string fileTmp = attFile [0].Trim ();
					string fileType = "0";
					if (attFile.Length > 1) {
						fileType = attFile [1].Trim ();
					}
					if (!string.IsNullOrEmpty (fileTmp) && fileType != "-1") {
						fileRuntime = pathRuntime + fileTmp.Replace ("/", string.Empty + Path.DirectorySeparatorChar);
						fileExists = FIO.FileExists (fileRuntime);
						if (!fileExists) {
							isRunTimeOk = false;
							break;
						}
					}
				}
			} else {
				// No index means no usable runtime.
				isRunTimeOk = false;
			}
			return isRunTimeOk;
		}


		private bool DownloadRuntimeFiles ()
		{
			// Runs on a task, but task.Result blocks the caller. The result is true once the index
			// is downloaded and every listed file is reported, and false on cancel, a download
			// error or an exception.
			Task<bool> task = Task.Factory.StartNew (() => {
				bool isDownloaded = false;
				try {
					MainView._this.Progress.SetTextAction ("CheckingRuntimeKey");
					MainView._this.Progress.Show (false);
					string baseRemoteDir = "runtimes/runtime" + currentRuntime.Version + "/";
					// The index is fetched first, and GetRuntimeFilesToDownload compares it with
					// currentRuntime, returning "name,version" entries for the files that need
					// fetching.
					if (ContentDownloader.Download (baseRemoteDir + "runtime.idx")) {
						List<string> runtimeFilesToDownload = ContentDownloader.GetRuntimeFilesToDownload ("runtime.idx", currentRuntime);
						isDownloaded = true;
						int countFiles = runtimeFilesToDownload.Count;
						if (countFiles > 0) {
							MainView._this.Progress.SetTextAction ("UpdatingRuntimeKey");
							MainView._this.Progress.SetProgress (0, countFiles);
							MainView._this.Progress.Show (true);
							int cont = 0;
							DownloadFiles filesToDownload = new DownloadFiles ();
							foreach (string fileAttr in runtimeFilesToDownload) {
								// Yields for 1 ms on every tenth entry; a cancel stops queuing,
								// and the wait loop below then ends with false.
								if ((++cont % 10) == 0) {
									Thread.Sleep (1);
								}
								if (MainView._this.IsCanceled) {
									break;
								}
								string[] attFile = fileAttr.Split (',');
								string fileName = attFile [0];
								string versionDownload = attFile [1];
								filesToDownload.Add (baseRemoteDir + fileName, versionDownload);
							}
							bool isUpdateTable = false;
							// Start download files.
							filesToDownload.Start ();
							// Collects completions one at a time until countFiles have arrived.
							// Each one advances the progress bar and records its version as the
							// Crc of the matching RuntimeFile, adding the row when missing.
							int cnt = 0;
							while (cnt < countFiles) {
								if (MainView._this.IsCanceled || filesToDownload.IsAnyError) {
									isDownloaded = false;
									break;
								}
								// Processes information about downloaded files. Returns info about the first file downloaded
								DownloadFile dfile = filesToDownload.GetFirstDownloadedFile (false);
								if (dfile != null) {
									// Strips the remote prefix, so "runtimes/runtime18/js/a.js" is
									// recorded as "js/a.js".
									string fileName = dfile.File.Substring (baseRemoteDir.Length);
									string version = dfile.Version;
									MainView._this.Progress.SetProgress (++cnt, countFiles);
									RuntimeFile runtimeFile = ContentDownloader.FindRuntimeFileByFileName (fileName, currentRuntime.RuntimeFiles);
									if (runtimeFile == null) {
										runtimeFile = new RuntimeFile ();
										runtimeFile.Path = fileName;
										runtimeFile.Crc = version;
										currentRuntime.RuntimeFiles.Add (runtimeFile);
									} else {
										runtimeFile.Crc = version;
									}
									isUpdateTable = true;
								}
								Thread.Sleep (10);
							}
							MainView._this.Progress.SetProgress (countFiles, countFiles);
							// The runtime table is saved only when at least one file was recorded.
							if (isUpdateTable) {
								MainView._this.Mdb.TableRuntime.Save ();
							}
						} else {
							// Nothing to download: waits half a second before the progress view is
							// hidden.
							Thread.Sleep (500);
						}
					}
				} catch (Exception exc) {
					LogEvent.Log.Error ("DownloadRuntimeFiles error: " + exc.Message);
					isDownloaded = false;
				}
				// The progress view is hidden on every path, including errors.
				MainView._this.Progress.Hide ();
				return isDownloaded;
			});
			return task.Result;
		}

		/// <summary>
		/// Walks a decoded enrolment-content reply and rewrites the SCORM fields of the entry for
		/// the lesson's activity, so a replayed cached reply shows local progress.
		/// </summary>
		private void UpdateLessonResponse(string tname, Hashtable table, Lesson lesson)
		{
			try {
				// Only "content" entries of type "sco" whose id equals CourseActivityId are
				// changed; every other table goes to the else branch and is searched recursively.
				if ((tname == "content") && ((string)table["type"] == "sco")) {
					if ((long)table["id"] == lesson.CourseActivityId) {
						// Update scorm fields
						int score_raw = (int)Math.Floor(lesson.ScoreRaw / 100f);
						string completionStatus = lesson.LessonStatus;
						// "completed" becomes passed or failed against mastery_score, which
						// defaults to 50 when missing or not a long. For example, ScoreRaw 4900
						// gives 49 < 50, so the status is "failed".
						if (completionStatus == "completed") {
							long msc = 50;				// 50% mastery score 
							try {
								msc = (long)table["mastery_score"];
							} catch {
							}
							if (score_raw < msc) {
								completionStatus = "failed";
							} else {
								completionStatus = "passed";
							}
						}
						table["completion_status"] = completionStatus;
						table["lesson_location"] = lesson.LessonLocation;
						// Stored in milliseconds after subtracting Time.epoch from LastAccess.
						table["lastaccess"] = (lesson.LastAccess - Time.epoch) * 1000L;
						table["score"] = score_raw;
						table["synchronized"] = lesson.IsSynchronized;
					}
				} else {
					// Each ArrayList value is a list of child tables, and its key is passed on as
					// the child table name, e.g. the list under "content".
					IDictionaryEnumerator ie = table.GetEnumerator();
					while (ie.MoveNext()) {
						if (ie.Value is ArrayList) {
							ArrayList childs = (ArrayList)ie.Value;
							foreach (Hashtable childele in childs) {
								UpdateLessonResponse((string)ie.Key, childele, lesson);
							}
						}
					}
				}
			} catch {
			}
		}

		internal void ExitLesson (Lesson lesson)
		{
			// Status is "true" only for "completed". The score is ScoreRaw/100 in invariant
			// culture, e.g. 7550 becomes 75.5 with a dot. The page function called depends on
			// whether the platform's own login is active.
			if (lesson != null) {
				string isCompleted = "false";
				if (lesson.LessonStatus == "completed") {
					isCompleted = "true";
				}
				string score = ((float)lesson.ScoreRaw / 100).ToString (System.Globalization.CultureInfo.InvariantCulture);
				if (Program.lms_zalnotor) {
					ExecuteScript ("Flujo.RegistrarSalidaLeccionZalnotorApp(" + isCompleted + "," + score + ", \"" + Text.jsStringEncode (lesson.LessonLocation) + "\");");
				} else {
					ExecuteScript ("Flujo.SalirLeccionZalnotorApp(" + isCompleted + "," + score + ", \"" + Text.jsStringEncode (lesson.LessonLocation) + "\");");
				}
			}
		}

		internal void UpdateLessonProgress (Lesson lesson)
		{
			// Arguments are encoded as in ExitLesson, but sent to
			// Flujo.ActualizarLeccionZalnotorApp.
			if (lesson != null) {
				string isCompleted = "false";
				if (lesson.LessonStatus == "completed") {
					isCompleted = "true";
				}
				string score = ((float)lesson.ScoreRaw / 100).ToString (System.Globalization.CultureInfo.InvariantCulture);
				ExecuteScript ("Flujo.ActualizarLeccionZalnotorApp(" + isCompleted + "," + score + ", \"" + Text.jsStringEncode (lesson.LessonLocation) + "\");");
			}
		}

		internal void UpdateLessons (Lesson lessonForUpdate = null)
		{
			// A query failure leaves the count at 0, which skips the sync block but still
			// refreshes login data and flushes post files.
			int cnt = 0;
			try {
				cnt = MainView._this.Mdb.TableLesson.Where (s => s.IsSynchronized == false).Count ();
			} catch {
			}
			if (cnt > 0) {
				string text = Lang.Text ("SynchronizingActivitiesKey");
				// Puts up the page's loading screen with the localized text.
				ExecuteScript ("Contenedor.PantallaCarga(\"" + text + "\");");
				bool tableResponsesUpdated = false;
				bool tableLessonsUpdated = false;
				try {
					// The network state is sampled once for the whole loop; offline, lessons stay
					// unsynchronized for a later run.
					NetworkStatus ns = NetworkInfo.GetNetWorkStatus();
					foreach (Lesson one in MainView._this.Mdb.TableLesson.Where(s => s.IsSynchronized == false).AsEnumerable()) {
						if (ns != NetworkStatus.Offline) {
							if (SendPostLesson (one)) {
								one.IsSynchronized = true;
								tableLessonsUpdated = true;
							}
						}
						// Reference comparison: only the exact object passed in has its cached
						// enrolment content patched, even when offline.
						if (one == lessonForUpdate) {
							try {
								string enrolmentId = one.EnrolmentId.ToString ();
								Dictionary<string, string> queryLesson = new Dictionary<string, string> ();
								queryLesson.Add ("enrolment_id", enrolmentId);
								queryLesson.Add ("enrolmentid", enrolmentId);
								// The lowercase command name matches because cache keys are
								// lowercased.
								Response responseDB = GetResponseFromCurrentCommand ("get_enrolment_content", queryLesson);
								if (responseDB != null) {
									string responseText = responseDB.GetResponse ();
									// Removes the 11-character "LMS.Return(" prefix and the
									// 2-character ");" suffix, e.g. "LMS.Return({a:1});" becomes
									// "{a:1}"; the text is wrapped again before it is stored.
									string result = responseText.Substring (11, responseText.Length - 13);
									Hashtable table = (Hashtable)JSON.JsonDecode (result);
									UpdateLessonResponse (string.Empty, table, one);
									responseText = "LMS.Return(" + JSON.JsonEncode (table, false) + ");";
									responseDB.SetResponse (responseText);
									tableResponsesUpdated = true;
								}
							} catch (Exception exc) {
								LogEvent.Log.Error ("Updating response lesson. Error: " + exc.Message);
							}
						}
					}
				} catch (Exception exc) {
					LogEvent.Log.Error ("Updating lessons. Error: " + exc.Message);
				}
				try {
					// Each table is saved only if something in it changed, in its own try so one
					// failure does not block the other save.
					if (tableLessonsUpdated) {
						MainView._this.Mdb.TableLesson.Save ();
					}
				} catch (Exception exc) {
					LogEvent.Log.Error ("Updating table lessons. Error: " + exc.Message);
				}
				try {
					if (tableResponsesUpdated) {
						MainView._this.Mdb.TableResponse.Save ();
					}
				} catch {
				}
			}
			// Update login time
			UpdateLoginData ();
			// Post responses Downloaded from CAEWAY
			string pathPost = Path.Combine (FIO.GetStorageFolder (string.Empty, false), "data");
			// Each post_*.dat file in the data folder holds a "url:" line and a "parameters:"
			// line, and both must be non-empty. It is sent as a form POST with a 60 s timeout and
			// deleted only after a response has been read; otherwise it stays for the next run.
			string[] postFiles = Directory.GetFiles (pathPost, "post_*.dat", SearchOption.TopDirectoryOnly);
			foreach (string postFile in postFiles) {
				try {
					if (NetworkInfo.GetNetWorkStatus () != NetworkStatus.Offline) {
						string[] fileLines = File.ReadAllLines (postFile, Encoding.UTF8);
						string url = string.Empty;
						string parameters = string.Empty;
						foreach (string fileLine in fileLines) {
							if (fileLine.StartsWith ("url:")) {
								url = fileLine.Substring (4);
							} else if (fileLine.StartsWith ("parameters:")) {
								parameters = fileLine.Substring (11);
							}
						}
						if (!string.IsNullOrEmpty (url) && !string.IsNullOrEmpty (parameters)) {
							HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create (url);
							webRequest.Proxy = MainView.Proxy;
							webRequest.Timeout = 60000;
							webRequest.AllowWriteStreamBuffering = false;
							webRequest.Method = "POST";
							webRequest.ContentType = "application/x-www-form-urlencoded";
							byte[] bytesToSend = Encoding.UTF8.GetBytes (parameters);
							webRequest.ContentLength = bytesToSend.Length;
							using (var stream = webRequest.GetRequestStream ()) {
								stream.Write (bytesToSend, 0, bytesToSend.Length);
								stream.Flush ();
							}
							string zalnotorResponse = "OK";
							try {
								WebResponse wcResponse = webRequest.GetResponse ();
								using (var streamReader = new StreamReader(wcResponse.GetResponseStream (), Encoding.UTF8)) {
									zalnotorResponse = streamReader.ReadToEnd ();
								}
								wcResponse.Close ();
								File.Delete (postFile);
							} catch {
							}
						}
					}
				} catch {
				}
			}
			// The page is told the lesson finished only when a specific lesson was passed in.
			if (lessonForUpdate != null) {
				ExecuteScript ("Flujo.LessonFinished();");
			}
		}

		/// <summary>
		/// Posts one lesson's progress to tabletcourse.rails on the lesson's host, falling back to
		/// currentHost.
		/// </summary>
		private bool SendPostLesson (Lesson lesson)
		{
			bool bRet = false;
			// Send parameters
			if (lesson != null) {
				try {
					string host = lesson.Host;
					if (string.IsNullOrEmpty (host)) {
						host = currentHost;
					}
					string zalnotorLesson = "http://" + host + "/aula/mycourses/tabletcourse.rails";
					// The lesson location and session time are URL-escaped, and accesstime is
					// LastAccess minus Time.epoch.
					string parameters = "session=" + currentSession + "&enrolmentid=" + lesson.EnrolmentId + "&activityid=" + lesson.CourseActivityId + "&submitdone=1" +
						"&cmi_core_lesson_location=" + Text.UriEscapeLongDataString(lesson.LessonLocation) + "&cmi_core_lesson_status=" + lesson.LessonStatus + "&cmi_core_score_raw=" + lesson.ScoreRaw +
						"&cmi_core_session_time=" + Uri.EscapeDataString(lesson.SessionTime) + "&old_lesson_status=" + lesson.OldLessonStatus + "&accesstime=" + (lesson.LastAccess - Time.epoch);
					HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create (zalnotorLesson);
					webRequest.Proxy = MainView.Proxy;
					webRequest.Timeout = 30000;
					webRequest.AllowWriteStreamBuffering = false;
					webRequest.Method = "POST";
					webRequest.ContentType = "application/x-www-form-urlencoded";
					byte[] bytesToSend = Encoding.UTF8.GetBytes (parameters);
					webRequest.ContentLength = bytesToSend.Length;
					using (var stream = webRequest.GetRequestStream ()) {
						stream.Write (bytesToSend, 0, bytesToSend.Length);
						stream.Flush ();
					}
					WebResponse wcResponse = webRequest.GetResponse ();
					string zalnotorResponse = string.Empty;
					using (var srd = new StreamReader(wcResponse.GetResponseStream (), Encoding.UTF8)) {
						zalnotorResponse = srd.ReadToEnd ();
					}
					wcResponse.Close ();
					// Any reply other than exactly "ERROR" counts as accepted; failures are logged
					// and return false, so the caller leaves the lesson unsynchronized.
					if (!zalnotorResponse.Equals ("ERROR")) {
						bRet = true;
					} else {
						throw new Exception ("unknown send error");
					}
				} catch (Exception exc) {
					LogEvent.Log.Error ("Updating lesson (EnrolmentId: " + lesson.EnrolmentId + " - CourseActivityId: " + lesson.CourseActivityId + ") Error: " + exc.Message);
				}
			}
			return bRet;
		}

		// Update each login timer on all lms session Responses in DB
		internal void UpdateLoginData ()
		{
			// While the device clock is behind sysDateTime, sysDateTime advances by the device
			// time elapsed since the last call; otherwise it jumps to the device time. For
			// example, sysDateTime 5000, last access 4900 and now 4960 give 5060; if now were
			// 5100, the result is 5100.
			long currDateTime = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;
			if (currDateTime < sysDateTime) {
				sysDateTime += (currDateTime - sysLastAccess);
			} else {
				sysDateTime = currDateTime;
			}
			sysLastAccess = currDateTime;
			try {
				if (jsonLogin != null) {
					Hashtable site = (Hashtable)jsonLogin["site"];
					// 62135596800 is the number of seconds from DateTime's origin to 1970-01-01,
					// so this turns the value back into milliseconds since the Unix epoch. The
					// cached LOGIN reply is then rewritten and marked updated without being saved.
					site["server_date"] = (sysDateTime - 62135596800L) * 1000L;
					Response oneResponse = GetResponseFromCurrentCommand ("LOGIN", loginQuery);
					if (oneResponse != null) {
						string responseText = "LMS.Return(" + JSON.JsonEncode (jsonLogin, false) + ");";
						oneResponse.SetResponse (responseText);
						MainView._this.Mdb.TableResponse.Updated ();
					}
				}
			} catch {
			}
		}


		// Find host in field host: of LOGIN response 
		// :Parameters:
		// content - LOGIN response
		private void GetLoginData (string content, Dictionary<string, string> query)
		{
			// The query is kept so UpdateLoginData later finds this LOGIN reply under the same
			// cache key.
			loginQuery = query;
			sysLastAccess = sysDateTime = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;
			review_months = 0;
			try {
				// Removes the "LMS.Return(" and ");" wrapper, 11 and 2 characters, before
				// decoding.
				jsonLogin = (Hashtable)JSON.JsonDecode (content.Substring (11, content.Length - 13));
				// The placeholder signature matches the cached form that
				// SignResponseWithCurrentSignature replaces with each command's live signature.
				jsonLogin ["signature"] = "XXX";
				Hashtable site = (Hashtable)jsonLogin ["site"];
				// Get content path
				try {
					// When the content provider path differs from the stored one, CheckRemoteCNCP
					// runs, and remote paths that contain Program.cncp_server are reset to the
					// default before the new path is saved. A null or missing path counts as
					// empty.
					string cncpPath = (string)site ["cae_content_provider_path"];
					if (string.IsNullOrEmpty (cncpPath)) {
						cncpPath = string.Empty;
					}
					if (cncpPath != Program.cncp_server) {
						MainView.CheckRemoteCNCP (cncpPath);
						if (!string.IsNullOrEmpty (Program.cncp_server)) {
							if (Program.REMOTE_COURSESPATH [0].Contains (Program.cncp_server)) {
								if (Program.REMOTE_COURSESPATH [0] == Program.REMOTE_RUNTIMEPATH [0]) {
									Program.REMOTE_COURSESPATH [0] = Program.REMOTE_DEFAULTPATH;
								}
								Program.REMOTE_RUNTIMEPATH [0] = Program.REMOTE_DEFAULTPATH;
							}
						}
						Program.cncp_server = cncpPath;
						Settings.Save ("CNCPServer", Program.cncp_server);
					}
				} catch {
				}
				// Get server host
				currentHost = (string)site ["host"];
				// Get server date
				try {
					// server_date is in milliseconds since the Unix epoch, e.g. 86400000 becomes
					// 86400 + 62135596800 = 62135683200 seconds on sysDateTime's scale.
					long serverTimeSpan = (long)site["server_date"] / 1000L;
					sysDateTime = serverTimeSpan + 62135596800L;
				} catch {
				}
				// Get review months for lessons
				try {
					// A missing or non-numeric value leaves review_months at 0.
					review_months = Convert.ToInt32(site["review_months"]);
				} catch {
				}
				// Get user id
				userid = ((Hashtable)jsonLogin ["user"]) ["id"].ToString ();
				// Update account data
				string fname = ((Hashtable)jsonLogin ["user"]) ["firstname"].ToString ();
				// The account name is stored as "last, first" and saved only when the id or name
				// changed; it needs a user id and a last name.
				string lname = ((Hashtable)jsonLogin ["user"]) ["lastname"].ToString ();
				// A missing user table or name field throws here, and the outer catch skips the
				// rest of the JSON step.
				if (!string.IsNullOrEmpty (userid) && !string.IsNullOrEmpty (lname)) {
					string userFullName = lname + ", " + fname;
					if ((MainView._this.Account.UserId != userid) || (MainView._this.Account.UserFullName != userFullName)) {
						MainView._this.Account.UserId = userid;
						MainView._this.Account.UserFullName = userFullName;
						try {
							MainView._this.Mdb.TableAccount.Save ();
						} catch {
						}
					}
				}
			} catch {
			}
			// Text fallback when the JSON step left no host or user id.
			try {
				if (string.IsNullOrEmpty (currentHost)) {
					// Get server host  ------ Old login
					int idfrom = 7;
					// "host: \"" and "host:\"" are 7 and 6 characters long, so the value starts
					// right after the quote and ends at the next `",`; e.g. `host: "h1",` gives
					// h1. A match at position 0 is skipped.
					int posini = content.IndexOf ("host: \"");
					if (posini < 0) {
						idfrom = 6;
						posini = content.IndexOf ("host:\"");
					}
					if (posini > 0) {
						string sub = content.Substring (posini + idfrom);
						sub = sub.Substring (0, sub.IndexOf ("\","));
						currentHost = sub;
					}
				}
				// Line breaks are flattened and ": {" is folded to ":{", then the user id is read
				// from the first "id:" after "user:{" up to the next comma, trimmed.
				if (string.IsNullOrEmpty (userid)) {
					string s = content.Replace ("\r", string.Empty).Replace ("\n", " ").Replace (": {", ":{");
					int indexOfUser = s.IndexOf ("user:{");
					if (indexOfUser > 0) {
						indexOfUser = s.IndexOf ("id:", indexOfUser);
					}
					if (indexOfUser > -1) {
						string sub = s.Substring (indexOfUser + 3);
						sub = sub.Substring (0, sub.IndexOf (","));
						userid = sub.Trim ();
					}
				}
				// The account's server is saved only when it changed.
				if (currentHost != null) {
					if (MainView._this.Account.Server != currentHost) {
						MainView._this.Account.Server = currentHost;
						try {
							MainView._this.Mdb.TableAccount.Save ();
						} catch {
						}
					}
				}
			} catch {
			}
		}

		// Check if an Enrolment is valid at current sysTime
		private bool CheckLessonAccess (string enrolment, bool online)
		{
			// Validates an enrolment from the cached LIST_ENROLMENTS reply in both online and
			// offline modes. A missing enrolment or missing cache returns false without a message.
			bool isValid = false;
			long enrolment_id = 0;
			long.TryParse (enrolment, out enrolment_id);
			try {
				Response responseDB = GetResponseFromCurrentCommand ("LIST_ENROLMENTS", null);
				if (responseDB != null) {
					string responseText = responseDB.GetResponse ();
					string result = responseText.Substring (11, responseText.Length - 13);
					Hashtable table = (Hashtable)JSON.JsonDecode (result);
					ArrayList enrolmts = (ArrayList)table ["enrolments"];
					foreach (Hashtable enrolmt in enrolmts) {
						if ((long)enrolmt ["id"] == enrolment_id) {
							// Start and end are converted from milliseconds since the Unix epoch
							// to sysDateTime's scale, and the end moves one day later.
							long startDate = (long)enrolmt ["starttime"] / 1000L + 62135596800L;
							cursEndTime = (long)enrolmt ["endtime"] / 1000L + 62135596800L;
							cursEndTime = cursEndTime + 86400;
							long endDate = cursEndTime;
							// Review license
							if (review_months > 0) {
								// Review access runs review_months after the start but never ends
								// before cursEndTime: a 6-month review of a 3-month course extends
								// the end, while a 2-month review leaves it unchanged.
								DateTime newdate = new DateTime (startDate * TimeSpan.TicksPerSecond, DateTimeKind.Utc);
								newdate = newdate.AddMonths (review_months);
								endDate = newdate.Ticks / TimeSpan.TicksPerSecond;
								if (endDate < cursEndTime) {
									endDate = cursEndTime;
								}
							}
							// An expired enrolment is refused in both modes.
							if (endDate < sysDateTime) {
								MsgBox.Show ("ExpiredEnrolmentKey", string.Empty, MsgBox.MsgBoxButton.Ok);
							} else {
								long utcTime = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;
								// A device clock more than a day behind sysDateTime is refused
								// offline, and allowed online with a warning about the system
								// date.
								if (utcTime < (sysDateTime - 86400)) {		// tolerance in system time: 24 hours for Time Offset
									string text = "InvalidLoginKey";
									if (online) {
										text = "InvalidSystemDateKey";
										isValid = true;
									}
									MsgBox.Show (text, string.Empty, MsgBox.MsgBoxButton.Ok);
								} else {
									isValid = true;
								}
							}
							// Stops at the first enrolment with a matching id.
							break;
						}
					}
				}
			} catch (Exception exc) {
				LogEvent.Log.Error ("Lesson access. Error : " + exc.Message);
			}
			return isValid;
		}

		private Lesson GetLessonFromEnrolment (string enrolment, string courseActivity, Dictionary<string, string> query)
		{
			// Unparsable ids become 0; a course activity of -1 means a lesson not tied to an
			// activity.
			long enrolmentId = 0L;
			long.TryParse (enrolment, out enrolmentId);
			long courseActivityId = 0L;
			long.TryParse (courseActivity, out courseActivityId);
			Table<Lesson> tableLessons = MainView._this.Mdb.TableLesson;
			Lesson oneLesson = null;
			try {
				// Single throws when zero or several lessons match, and the catch leaves oneLesson
				// null so a new one is built.
				if ((tableLessons.Count > 0) && courseActivityId != -1) {
					oneLesson = tableLessons.Where (s => ((s.EnrolmentId == enrolmentId) && (s.CourseActivityId == courseActivityId))).Single ();
				}
			} catch {
			}
			try {
				if (oneLesson == null) {
					oneLesson = new Lesson();
					oneLesson.IsSynchronized = true;
					oneLesson.EnrolmentId = enrolmentId;
					oneLesson.CourseActivityId = courseActivityId;
					oneLesson.Host = currentHost;
					oneLesson.EnrolmentActivityId = 0;
					oneLesson.LessonStatus = string.Empty;
					oneLesson.LessonLocation = string.Empty;
					oneLesson.Parameters = string.Empty;
					oneLesson.ScoreRaw = 0;
					oneLesson.TotalTime = string.Empty;
					// Activity -1 builds a lesson from the query and does not store it.
					// TryGetValue writes null for a missing key, so Course or LessonBase can be
					// null.
					if (courseActivityId == -1) {
						oneLesson.LessonNumber = 1;
						string value = string.Empty;
						query.TryGetValue("course", out value);
						oneLesson.CourseBase = oneLesson.Course = value;
						value = string.Empty;
						query.TryGetValue("lesson", out value);
						oneLesson.LessonBase = value;
						value = string.Empty;
						query.TryGetValue("runtime", out value);
						// A missing or empty runtime becomes 6, but a non-numeric value becomes 0,
						// because TryParse writes 0 when it fails.
						if (string.IsNullOrEmpty(value)) {
							value = "6";
						}
						short runtime = 6;
						short.TryParse(value, out runtime);
						oneLesson.Runtime = runtime;
					} else {
						// Reads the selected activity from the page with blocking script calls, so
						// this must run off the UI thread. Without a '?' in the URL, IndexOf
						// returns -1 and the whole URL becomes the parameters.
						string url = ExecuteScriptRetCode("VistaMatricula.actividad.internalurl;");
						string extraparams = url.Substring(url.IndexOf("?") + 1);
						string lessonLocation = ExecuteScriptRetCode("VistaMatricula.actividad.lesson_location;");
						if (lessonLocation == "undefined") {
							lessonLocation = string.Empty;
						}
						oneLesson.Parameters = extraparams;
						oneLesson.LessonLocation = lessonLocation;
						try {
							// CURSO, CURSOBASE and LECCIONBASE are required, and a missing key
							// returns null. LECCION and CAERUNTIME are optional and keep their
							// defaults when absent or invalid.
							Dictionary<string, string> paramsLesson = Text.ParseQueryString(extraparams);
							oneLesson.Course = paramsLesson["CURSO"];
							try {
								oneLesson.LessonNumber = int.Parse(paramsLesson["LECCION"]);
							} catch {
							}
							oneLesson.CourseBase = paramsLesson["CURSOBASE"];
							oneLesson.LessonBase = paramsLesson["LECCIONBASE"];
							try {
								oneLesson.Runtime = short.Parse(paramsLesson["CAERUNTIME"]);
							} catch {
							}
						} catch {
							return null;
						}
						// Only activity-based lessons are added to the table here, unsaved.
						tableLessons.AddItem(oneLesson);
					}
				}
			} catch {
			}
			return oneLesson;
		}

		// Search a response by Command in received request
		private Response GetResponseFromCurrentCommand (string currentCommand, Dictionary<string, string> query)
		{
			// Cache lookup by the same normalized key SaveResponse stores; zero or duplicate
			// matches give null.
			string commandString = BuildCurrentCommandString (currentCommand, query);
			Table<Response> tableResponses = MainView._this.Mdb.TableResponse;
			Response oneResponse = null;
			try {
				if (tableResponses.Count > 0) {
					oneResponse = tableResponses.Where (s => s.GetCommand (server) == commandString).Single ();
				}
			} catch {
			}
			return oneResponse;
		}

		// Replace Signature in javascript response with current signature
		private string SignResponseWithCurrentSignature (string response, string signature)
		{
			// Cached replies carry the placeholder as signature:"XXX" or signature: "XXX", and
			// either form is replaced by the live signature.
			if (response.IndexOf ("signature:\"XXX\"") > 0) {
				return response.Replace ("signature:\"XXX\"", "signature: \"" + signature + "\"");
			}
			return response.Replace ("signature: \"XXX\"", "signature: \"" + signature + "\"");
		}

		// Creates a unique command string from http://server/api/cae_api.rails?cmd=COMMAND&param1=value1&paran2=value2...
		// uniting all parameters excepting: signature and session
		private string BuildCurrentCommandString (string currentCommand, Dictionary<string, string> query)
		{
			string commandString = server + "?cmd=" + currentCommand;
			if (query != null) {
				foreach (KeyValuePair<string, string> kvp in query) {
					if (!kvp.Key.Equals ("signature") && !kvp.Key.Equals ("session") && !kvp.Key.Equals("cmd")) {
						commandString += "&"+kvp.Key+"="+kvp.Value;
					}
				}
			}
			// LOGIN keys carry no user id, since the id is only known after the login reply.
			if (!string.IsNullOrEmpty (userid) && (currentCommand != "LOGIN")) {
				commandString += "&userid=" + userid;
			}
			return commandString.ToLower ();
		}

		// Process commands from LMS Javascript code
		internal void UrlCommand (string url)
		{
			string currentCommand = string.Empty;
			string response = string.Empty;
			try {
				// Network changes are announced to the page before the command is handled.
				NetworkStatus ns = NetworkInfo.GetNetWorkStatus();
				if (netStatus != ns) {
					netStatus = ns;
					response = "window.CAEWAY_APP='" + (netStatus == NetworkStatus.Offline ? "offline" : "online") + "';";
					ExecuteScript(response);
				}
				if (url.StartsWith("cmd://")) {
					// Initial Command
					ExecuteScript("MobileGateway.commandLastSent='';");
					currentCommand = url.Substring(6);
					// "getcommand" asks the page's queue for the next command. Empty means the
					// queue is drained and the page is told so, while "undefined" returns without
					// that flag.
					if (currentCommand.StartsWith("getcommand"))
					{
						currentCommand = ExecuteScriptRetCode("MobileGateway.GetNextCommand();");
						if (string.IsNullOrEmpty(currentCommand))
						{
							ExecuteScript("MobileGateway.commandReceived = true;");
							return;
						}
						else if (currentCommand == "undefined")
						{
							return;
						}
					}

					// Parse commands
					string query = currentCommand.Substring(currentCommand.IndexOf("?") + 1);
					// Without a '?', IndexOf returns -1, so the whole command becomes the query.
					Dictionary<string, string> valores = Text.ParseQueryString(query);
					string cmd = string.Empty;
					if (valores.ContainsKey("cmd"))
					{
						cmd = valores["cmd"].ToUpper();
					}
					else
					{
						// With neither a cmd parameter nor a '?', Substring(0, -1) throws, and the
						// outer catch logs the failure.
						cmd = currentCommand.Substring(0, currentCommand.IndexOf('?')).ToUpper();
					}
					string currentCommandSignature = string.Empty;
					if (valores.ContainsKey("signature"))
					{
						currentCommandSignature = valores["signature"];
					}
					string enrolment = string.Empty;
					valores.TryGetValue("enrolment", out enrolment);
					string courseActivity = string.Empty;
					valores.TryGetValue("course_activity", out courseActivity);
					if (cmd.Equals("LOGIN"))
					{
						Program.lms_zalnotor = true;
						jsonLogin = null;
						userid = string.Empty;
						server = string.Empty;
						if (valores.ContainsKey("server"))
						{
							server = valores["server"];
						}
						if (string.IsNullOrEmpty(server))
						{
							server = "www.zalnotor.net";
						}
						if (Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat)
						{
							InputMethodManager imm = (InputMethodManager)MainView._this.GetSystemService(Context.InputMethodService);
							imm.HideSoftInputFromWindow(webView.WindowToken, 0);
						}
					}
					// Unhandled commands are forwarded with their whole query to the server's
					// caeway.rails endpoint.
					string remoteUrl = "http://" + server + "/api/caeway.rails?" + query;
					// Runs once; the loop repeats only through continue after FormConnection
					// returns true, re-reading the network state.
					while (true) {
						// SAVEDATASTORAGE stores a setting whatever the network state and sends no
						// reply.
						if (cmd.Equals("SAVEDATASTORAGE")) {
							Settings.Save (valores["key"], valores["value"]);
							break;
						}
						if (NetworkInfo.GetNetWorkStatus () == NetworkStatus.Offline) {
							// Offline default reply: result OFFLINE carrying the caller's
							// signature.
							response = "LMS.Return({result: \"OFFLINE\", signature: \"" + currentCommandSignature + "\"});";
							if (cmd.Equals("LAUNCH_LESSON"))
							{
								// In external-platform mode an offline launch opens the connection
								// dialog, and the launch is retried if that returns true.
								if (!Program.lms_zalnotor)
								{
									if (MainView._this.FormConnection(null)) {
										continue;	// Repeat case LAUNCH_LESSON
									}
									break;
								} else {
									// Offline launches need valid access, a lesson and verified
									// cached responses; the loading screen is closed in every
									// case.
									if(CheckLessonAccess (enrolment, false)) {
										Lesson lesson = GetLessonFromEnrolment (enrolment, courseActivity, valores);
										if (lesson != null && isResponseHashesOk) {
											int chapter = 0;
											if (valores.ContainsKey ("chapter")) {
												chapter = int.Parse (valores ["chapter"]);
											}
											string qs = string.Empty;
											if (valores.ContainsKey ("extraparams")) {
												qs = valores ["extraparams"];
											}
											if (MainView._this.LessonPage.ExecuteLesson (lesson, chapter, qs)) {
												MainView._this.RunningLesson = true;
											}
										} else {
											MsgBox.Show ("NoContentKey", string.Empty, MsgBox.MsgBoxButton.Ok);
										}
									}
									ExecuteScript("Contenedor.PantallaCarga(false);");
								}
							} else if (cmd.Equals("LESSONFILES_CLEAR")) {
								ClearLessonFiles(currentCommandSignature);
							} else if (cmd.Equals("LESSONFILES_GETINFO")) {
								string curso = string.Empty;
								valores.TryGetValue("curso", out curso);
								string leccion = string.Empty;
								valores.TryGetValue("leccion", out leccion);
								GetInfoLessonFiles(curso, leccion, currentCommandSignature);
							} else if (cmd.Equals("LESSONFILES_DOWNLOAD")) {
								string curso = string.Empty;
								valores.TryGetValue("curso", out curso);
								string leccion = string.Empty;
								valores.TryGetValue("leccion", out leccion);
								string extraparams = string.Empty;
								valores.TryGetValue("extraparams", out extraparams);
								string srt = string.Empty;
								valores.TryGetValue("runtime", out srt);
								if (string.IsNullOrEmpty(srt)) {
									srt = "6";
								}
								short runtime = 6;
								short.TryParse(srt, out runtime);
								string sdownload = string.Empty;
								valores.TryGetValue("download", out sdownload);
								bool download = sdownload.ToLower() == "true";
								DownloadLessonFiles(curso, leccion, extraparams, runtime, download, currentCommandSignature);
							} else if (cmd.Equals ("LOGIN") || cmd.Equals ("LOAD_DATA") || cmd.Equals ("LIST_ENROLMENTS") || cmd.Equals ("GET_ENROLMENT_CONTENT")) {
								// LOAD_DATA offline reuses the session stored in the account, so
								// later progress posts have one.
								if (cmd.Equals ("LOAD_DATA")) {
									currentSession = MainView._this.Account.Session;
								}
								// Cached LOGIN, LOAD_DATA, LIST_ENROLMENTS and
								// GET_ENROLMENT_CONTENT replies are replayed. A hash mismatch
								// blocks offline launches from then on, and a replayed LOGIN also
								// restores login data.
								Response responseDB = GetResponseFromCurrentCommand (cmd, valores);
								if (responseDB != null) {
									string responseText = responseDB.GetResponse ();
									string hashOnDB = Security.GetHashMD5 (responseText);
									if (hashOnDB != responseDB.Hash) {
										isResponseHashesOk = false;
									}
									response = SignResponseWithCurrentSignature (responseText, currentCommandSignature);
									if (cmd.Equals ("LOGIN")) {
										GetLoginData (responseText, valores);
									}
								} else {
									// A command with no cached reply opens the connection dialog
									// and is retried if that returns true; otherwise the OFFLINE
									// reply is sent.
									if (MainView._this.FormConnection (null)) {
										continue;
									}
								}
								ExecuteScript (response);
							} else {
								ExecuteScript (response);
							}
						} else {
							// Connected to Internet
							response = "LMS.Return({result: \"KO\", error: \"UNKNOWN ERROR\", signature: \"" + currentCommandSignature + "\"});";
							// Online default reply: result KO with UNKNOWN ERROR, sent whenever a
							// branch finds no better answer.
							if (cmd.Equals("LAUNCH_LESSON"))
							{
								if (Program.lms_zalnotor)
								{
									if(CheckLessonAccess (enrolment, true)) {
										// Activity -1 skips the server call; GetLessonFromResponse
										// returns before parsing for -1, so this placeholder text
										// is never read as XML.
										string courseResponse = "CourseActivityID=" + courseActivity;
										if (courseActivity != "-1") {
											string url1 = "http://"+currentHost+"/aula/mycourses/tabletcourse.rails?session="+currentSession+"&enrolmentid=" + enrolment + "&activityid=" + courseActivity;
											// The server reply is XML with the activity's
											// parameters, or "NO_CHECKUSER_PASSED", which is shown
											// in the localized launch error.
											courseResponse = GetContent (url1);
										}
										if (!string.IsNullOrEmpty (courseResponse)) {
											if (!courseResponse.Equals ("NO_CHECKUSER_PASSED")) {
												Lesson lesson = GetLessonFromResponse (courseResponse, enrolment, courseActivity, valores);
												// Verify checkuser
												if (lesson != null) {
													int chapter = 0;
													if (valores.ContainsKey ("chapter")) {
														chapter = int.Parse (valores ["chapter"]);
													}
													string qs = string.Empty;
													if (valores.ContainsKey ("extraparams")) {
														qs = valores ["extraparams"];
													}
													if (MainView._this.LessonPage.ExecuteLesson (lesson, chapter, qs)) {
														MainView._this.RunningLesson = true;
													}
												}
											} else {
												string text = Lang.Text ("LaunchErrorKey");
												MsgBox.Show (text.Replace ("{ERROR}", courseResponse), string.Empty, MsgBox.MsgBoxButton.Ok);
											}
										}
									}
									// Check after launching process
									if (!MainView._this.RunningLesson) {
										ExecuteScript (response);
									}
									ExecuteScript("Contenedor.PantallaCarga(false);");
								}
								else
								{
									// External-platform launches build the lesson from the query
									// and validate it with a CheckUser request; their access
									// window is one day from sysDateTime.
									Lesson lesson = GetLessonFromQuery(valores);
									if (lesson != null) {
										int chapter = 0;
										if (valores.ContainsKey("chapter")) {
											chapter = int.Parse(valores["chapter"]);
										}
										string qs = string.Empty;
										if (valores.ContainsKey("extraparams")) {
											qs = valores["extraparams"];
										}
										cursEndTime = sysDateTime + 86400;
										if (MainView._this.LessonPage.ExecuteLesson (lesson, chapter, qs)) {
											MainView._this.RunningLesson = true;
										}
									}
								}
							}
							else if (cmd.Equals ("OPEN_BROWSER")) {
								if (valores.ContainsKey ("url")) {
									string title = string.Empty;
									if (valores.ContainsKey("title")) {
										title = valores ["title"];
									}
									// The title is optional and defaults to empty.
									LaunchBrowser (valores ["url"], title);
								}
							} else if (cmd.Equals("LESSONFILES_CLEAR")) {
								ClearLessonFiles (currentCommandSignature);
							} else if (cmd.Equals("LESSONFILES_GETINFO")) {
								string curso = string.Empty;
								valores.TryGetValue("curso", out curso);
								string leccion = string.Empty;
								valores.TryGetValue("leccion", out leccion);
								GetInfoLessonFiles(curso, leccion, currentCommandSignature);
							} else if (cmd.Equals("LESSONFILES_DOWNLOAD")) {
								string curso = string.Empty;
								valores.TryGetValue("curso", out curso);
								string leccion = string.Empty;
								valores.TryGetValue("leccion", out leccion);
								string extraparams = string.Empty;
								valores.TryGetValue("extraparams", out extraparams);
								string srt = string.Empty;
								valores.TryGetValue("runtime", out srt);
								if (string.IsNullOrEmpty(srt)) {
									srt = "6";
								}
								short runtime = 6;
								short.TryParse(srt, out runtime);
								string sdownload = string.Empty;
								valores.TryGetValue("download", out sdownload);
								bool download = sdownload.ToLower() == "true";
								DownloadLessonFiles(curso, leccion, extraparams, runtime, download, currentCommandSignature);
							} else if (cmd.Equals ("START_EXTERNAL_LMS")) {
								// Blocks this thread until the external platform's page has
								// loaded.
								StartLMS ();
							} else {
								if (cmd.Equals ("LOAD_DATA")) {
									// LOAD_DATA stores its session in the account, saving only on
									// change, and starts a background sync of unsent lesson
									// progress.
									currentSession = valores ["session"];
									if ((MainView._this.Account.Session == null) || (!MainView._this.Account.Session.Equals (currentSession))) {
										MainView._this.Account.Session = currentSession;
										try {
											MainView._this.Mdb.TableAccount.Save ();
										} catch {
										}
									}
									Task.Factory.StartNew (() => {
										UpdateLessons ();
									});
								} else if (cmd.Equals ("GET_VCR_URL")) {
									// GET_VCR_URL asks the server for a URL, which is opened with
									// LaunchBrowser instead of being run as script.
									remoteUrl = remoteUrl + "&launch=false&platform=2";
								}
								string responseText = GetContent(remoteUrl);
								// A LOGIN reply not wrapped in LMS.Return(...) switches to
								// external-platform mode and is treated as empty.
								if (cmd.Equals("LOGIN") && (responseText.Length > 0) && !responseText.StartsWith("LMS.Return(")) {
									Program.lms_zalnotor = false;
									responseText = string.Empty;
								}
								if (!string.IsNullOrEmpty(responseText)) {
									if (cmd.Equals ("LOGIN")) {
										GetLoginData (responseText, valores);
									}
									// The four cacheable commands are stored for offline replay
									// before the reply reaches the page.
									if (cmd.Equals ("LOGIN") || cmd.Equals ("LOAD_DATA") || cmd.Equals ("LIST_ENROLMENTS") || cmd.Equals ("GET_ENROLMENT_CONTENT")) {
										SaveResponse (responseText, currentCommandSignature, cmd, valores);
										ExecuteScript(responseText);
									} else if(cmd.Equals("GET_VCR_URL")) {
										LaunchBrowser(responseText);
									} else {
										ExecuteScript(responseText);
									}
								} else if (cmd.Equals("LOGIN")) {
									if (Program.lms_zalnotor) {
										ExecuteScript("LMS.Return({result: \"KO\", error: \"INVALID URL\", signature: \"" + currentCommandSignature + "\"});");
									} else {
										ExecuteScript("VistaLogin.IniciandoLMSExterno();");
									}
								} else {
									ExecuteScript (response);
								}
							}
						}
						break;
					}
				} else {
					LogEvent.Log.Debug("MainPage. Unknown command: " + url);
				}
			} catch (Exception exc) {
				// The log keeps the command only up to and including "LOGIN" when that name
				// appears after position 0, so the rest of the login query is not written.
				if (string.IsNullOrEmpty (currentCommand)) {
					currentCommand = url;
				}
				int indxlgn = currentCommand.IndexOf("LOGIN");
				if (indxlgn > 0) {
					currentCommand = currentCommand.Substring(0, indxlgn + 5);
				}
				LogEvent.Log.Error ("Command [" + currentCommand + "] error: " + exc.Message);
			} finally {
				// Runs on every path, so the page can send its next command.
				ExecuteScript ("MobileGateway.commandReceived = true;");
			}
		}

		// LESSONFILES_CLEAR: After confirmation, delete downloaded lesson files and download records
		private void ClearLessonFiles (string currentCommandSignature)
		{
			// Runs on a task, since the confirmation dialog waits for an answer. The reply is "OK"
			// even when the user answers No, and "KO" only on an exception.
			Task.Factory.StartNew (() => {
				string result = "KO";
				try {
					string extpath = Path.Combine (Program.GetDirectoryAppData (true), "data" + Path.DirectorySeparatorChar);
					ulong freeSpaceBytes = FIO.GetFreeSpace (extpath);
					string msg = Lang.Text ("FreeSpaceKey") + " " + FIO.GetSizeStringInGB (freeSpaceBytes) + ". \r\n" + Lang.Text ("DeletingFilesKey");
					MsgBox.MsgBoxResult resp = MsgBox.Show (msg, string.Empty, MsgBox.MsgBoxButton.YesNo);
					if (resp == MsgBox.MsgBoxResult.Yes) {
						// IsCanceled is raised to stop background downloads, with pauses around
						// the queue reload, and lowered once the files and tables are cleared.
						MainView._this.IsCanceled = true;
						MainView._this.DownloadLessonPage.RemoveLessonForBackDownload (string.Empty, string.Empty);
						Thread.Sleep (500);
						MainView._this.DownloadLessonPage.ReloadPage ();
						Thread.Sleep (500);
						string[] directories = Directory.GetDirectories (extpath);
						foreach (string directory in directories) {
							// Only directories whose path starts with data/curso are deleted, and
							// each deletion failure is ignored.
							if (directory.StartsWith (Path.Combine (extpath, "curso"))) {
								try {
									Directory.Delete (directory, true);
								} catch {
								}
							}
						}
						try {
							MainView._this.Mdb.TableCourseBase.Clear ();
							MainView._this.Mdb.TableCourseBase.Save ();
						} catch {
						}
						try {
							MainView._this.Mdb.TableDownloads.Clear ();
							MainView._this.Mdb.TableDownloads.Save ();
						} catch {
						}
						Thread.Sleep (10);
						MainView._this.IsCanceled = false;
					}
					result = "OK";
				} catch {
				}
				ExecuteScript ("LMS.Return({result: \"" + result + "\", signature: \"" + currentCommandSignature + "\"});");
			});
		}

		// LESSONFILES_GETINFO: Search information in database and files about downloading lessons 
		private void GetInfoLessonFiles (string curso, string leccion, string currentCommandSignature)
		{
			Task.Factory.StartNew (() => {
				string error = string.Empty;
				int progress = 0;
				bool any = false;
				try {
					Downloads downloads = null;
					/* Lesson Download (specific) */
					try {
						// A whole-course record has Lesson "0"; if one exists for this course,
						// progress is reported as 100.
						downloads = MainView._this.Mdb.TableDownloads.Where(dl => (dl.Course == curso) && (dl.Lesson == "0")).Single();
					} catch {
					}
					/* LMS Download (complete) */
					string altCurso = string.Empty;
					// Each of the two prefixes maps to the other with the rest kept, e.g.
					// "510309AB" maps to "570380AB", and that paired course's download counts too.
					if (curso.StartsWith("510309")) {
						altCurso = "570380" + (curso.Substring(6));
					} else if (curso.StartsWith("570380")) {
						altCurso = "510309" + (curso.Substring(6));
					}
					Downloads subDownload = null;
					// A whole-course record for the paired course cancels that pairing; otherwise
					// the paired course's record for the same lesson is used.
					if (!string.IsNullOrEmpty(altCurso)) {
						try {
							subDownload = MainView._this.Mdb.TableDownloads.Where(dl => (dl.Course == altCurso) && (dl.Lesson == "0")).Single();
						} catch {
						}
						if (subDownload == null) {
							try {
								subDownload = MainView._this.Mdb.TableDownloads.Where(dl => (dl.Course == altCurso) && (dl.Lesson == leccion)).Single();
							} catch {
							}
						} else {
							subDownload = null;
						}
					}
					if (downloads == null) {
						try {
							downloads = MainView._this.Mdb.TableDownloads.Where(dl => (dl.Course == curso) && (dl.Lesson == leccion)).Single();
						} catch {
						}
						if (downloads != null) {
							// A record whose Version is below 1 counts one extra file. For
							// example, 3 files plus 1 gives 4, and 2 downloaded gives
							// floor(2·100/4) = 50.
							int countFiles = downloads.CountFilesToDownload;
							if (downloads.Version < 1) {
								++countFiles;
							}
							if (subDownload != null) {
								countFiles += subDownload.CountFilesToDownload;
								if (subDownload.Version < 1) {
									++countFiles;
								}
							}
							if (countFiles > 0) {
								if (downloads.CountDownloadingFiles > 0) {
									any = true;
								}
								if ((subDownload != null) && (subDownload.CountDownloadingFiles > 0)) {
									any = true;
								}
								int countDownloaded = downloads.CountDownloadedFiles;
								if (subDownload != null) {
									countDownloaded += subDownload.CountDownloadedFiles;
								}
								progress = (int)Math.Floor (((countDownloaded * 100.0) / countFiles));
							}
							// Moves this lesson to the front of the background download queue.
							MainView._this.DownloadLessonPage.SetFirstLessonForBackDownload (curso, leccion);
						}
					} else {
						// Without any record, the reply is downloading false with progress 0.
						progress = 100;
					}
				} catch (Exception exc) {
					LogEvent.Log.Error ("GetInfoLessonFiles error: " + exc.Message);
					error = "UNKNOWN";
				}
				string response = "LMS.Return({result: \"";
				if (string.IsNullOrEmpty (error)) {
					response += "OK\", downloading: " + any.ToString ().ToLower () + ", progress: " + progress;
				} else {
					response += "KO\", error: \"" + error + "\"";
				}
				response += ", signature: \"" + currentCommandSignature + "\"});";
				ExecuteScript (response);
			});
		}

		/// <summary>
		/// Finds the download record for a course and lesson; zero or several matches count as
		/// none, and create adds a new unsaved record to the table.
		/// </summary>
		private Downloads GetDownloadsRecord(string course, string lesson, bool create = false)
		{
			Downloads downloads = null;
			Table<Downloads> tableDownloads = MainView._this.Mdb.TableDownloads;
			try {
				if (tableDownloads.Count > 0) {
					downloads = tableDownloads.Where (s => ((s.Course == course) && (s.Lesson == lesson))).Single ();
				}
			} catch {
			}
			if ((downloads == null) && create) {
				downloads = new Downloads ();
				downloads.Course = course;
				downloads.Lesson = lesson;
				tableDownloads.AddItem (downloads);
			}
			return downloads;
		}

		// LESSONFILES_DOWNLOAD: If parameter download=false cancel any download, or reset it
		internal void DownloadLessonFiles(string curso, string leccion, string extraparams, short runtime, bool bDownload, string currentCommandSignature)
		{
			Task.Factory.StartNew (() => {
				// Download groups are named "course-lesson", and the paired course, if any, gets
				// the same name with its own prefix.
				string leccionBase = curso+"-"+leccion;
				string altCurso = string.Empty;
				string altLeccionBase = string.Empty;
				if (curso.StartsWith ("510309")) {
					altCurso = "570380" + (curso.Substring(6));
				} else if (curso.StartsWith ("570380")) {
					altCurso = "510309" + (curso.Substring(6));
				}
				if (!string.IsNullOrEmpty(altCurso)) {
					altLeccionBase = altCurso+"-"+leccion;
				}
				string error = string.Empty;
				try {
					if (bDownload) {
						NetworkStatus ns = NetworkInfo.GetNetWorkStatus();
						if (ns != NetworkStatus.Offline) {
							string extpath = Path.Combine (Program.GetDirectoryAppData (true), "data" + Path.DirectorySeparatorChar);
							ulong freeSpaceBytes = FIO.GetFreeSpace (extpath);
							// Requires online state and more than 1048576000 bytes (1000 MiB)
							// free; otherwise the reply is OFFLINE or NO_SPACE.
							if (freeSpaceBytes > 1048576000) {
								MainView._this.BackDownloader.CancelResetGroup (curso);
								Downloads downloads = GetDownloadsRecord(curso, leccion, true);
								foreach(DownloadFile dfile in downloads.DownloadFiles) {
									// Files with Status 200 or a negative Status are kept; all
									// others are reset to -1 before a new entry for the group is
									// added with the runtime as its version and status 0.
									if(dfile.Status >= 0 && dfile.Status != 200) {
										dfile.Status = -1;
									}

								}
								downloads.DownloadFiles.Add(new DownloadFile(leccionBase, runtime+"", 0));
								if (!string.IsNullOrEmpty(altCurso)) {
									MainView._this.BackDownloader.CancelResetGroup (altCurso);
									downloads = GetDownloadsRecord(altCurso, leccion, true);
									foreach(DownloadFile dfile in downloads.DownloadFiles) {
										if(dfile.Status >= 0 && dfile.Status != 200) {
											dfile.Status = -1;
										}
									}
									downloads.DownloadFiles.Add(new DownloadFile(altLeccionBase, runtime+"", 0));
								}
								// A template lesson for the background downloader, built from the
								// request and not stored in the lesson table.
								Lesson lesson = new Lesson();
								lesson.Course = curso;
								lesson.LessonNumber = 1;
								lesson.CourseBase = curso;
								lesson.LessonBase = leccion;
								lesson.Runtime = runtime;
								lesson.LessonLocation = string.Empty;
								lesson.Host = currentHost;
								lesson.Parameters = extraparams;
								MainView._this.DownloadLessonPage.AddLessonForBackDownload (lesson);
							} else {
								error = "NO_SPACE";
							}
						} else {
							error = "OFFLINE";
						}
					} else {
						// download=false removes the lesson from the queue, then cancels by scope:
						// an empty course cancels everything (and lesson is cleared so every
						// record matches below), an empty lesson cancels whole courses, otherwise
						// only the lesson groups.
						MainView._this.DownloadLessonPage.RemoveLessonForBackDownload (curso, leccion);
						if (string.IsNullOrEmpty (curso)) {
							MainView._this.IsCanceled = true;
							Thread.Sleep (500);
							MainView._this.DownloadLessonPage.ReloadPage ();
							Thread.Sleep (500);
							MainView._this.IsCanceled = false;
							leccion = string.Empty;
						} else {
							if (string.IsNullOrEmpty(leccion)) {
								// Cancel and reset all downloads
								MainView._this.BackDownloader.Cancel (curso);
								if (!string.IsNullOrEmpty(altCurso)) {
									MainView._this.BackDownloader.Cancel (altCurso);
								}
							} else {
								// Cancel and delete downloads in process for this lesson
								MainView._this.BackDownloader.Cancel (leccionBase);
								if (!string.IsNullOrEmpty(altCurso)) {
									MainView._this.BackDownloader.Cancel (altLeccionBase);
								}
							}
							Thread.Sleep (500);
						}
						try {
							bool updateDownloads = false;
							Table<Downloads> tableDownloads = MainView._this.Mdb.TableDownloads;
							// Every matching file without Status 200 is reset to -1, and the
							// group's own entry is removed; the table is marked updated, not
							// saved.
							foreach (Downloads downloads in tableDownloads) {
								if (string.IsNullOrEmpty(curso) || (downloads.Course == curso) || (downloads.Course == altCurso)) {
									if (string.IsNullOrEmpty(leccion) || (downloads.Lesson == leccion)) {
										DownloadFile deleteDfile = null;
										foreach (DownloadFile dfile in downloads.DownloadFiles) {
											if (dfile.Status != 200) {
												if ((dfile.File == leccionBase) || (dfile.File == altLeccionBase)) {
													deleteDfile = dfile;
												}
												dfile.Status = -1;
												updateDownloads = true;
											}
										}
										// Remove DownloadFile for leccionBase
										if (deleteDfile != null) {
											downloads.DownloadFiles.Remove (deleteDfile);
										}
									}
								}
							}
							if (updateDownloads) {
								tableDownloads.Updated ();
							}
						} catch {
						}
					}
				} catch (Exception exc) {
					LogEvent.Log.Error ("DownloadLessonFiles error: " + exc.Message);
					error = "UNKNOWN";
				}
				// Without a signature, no reply is sent to the page.
				if (!string.IsNullOrEmpty (currentCommandSignature)) {
					string response = "LMS.Return({result: \"";
					if (string.IsNullOrEmpty (error)) {
						response += "OK\"";
					} else {
						response += "KO\", error: \"" + error + "\"";
					}
					response += ", signature: \"" + currentCommandSignature + "\"});";
					ExecuteScript (response);
				}
			});
		}

		internal void LaunchBrowser (string url, string title = "")
		{
			try {
				// Links on the VCR host and non-HTTP links go to LaunchVCR on a task; other HTTP
				// links open in PdfViewActivity.
				if (string.IsNullOrEmpty (url)) {
					return;
				}
				if (url.StartsWith ("http://vcr.contentserver.example/caeapp.htm?") || url.StartsWith ("http://vcr.contentserver.example/vcrstart.htm?")) {
					Task.Factory.StartNew (() => {
						MainView.LaunchVCR (url);
					});
					return;
				}
				if (url.StartsWith ("http://") || url.StartsWith ("https://")) {
					// ZIP files, getcoursemp3.rails links and store links go to the system viewer
					// instead. A store link first tries the market URL for the VCR app, then falls
					// back to the plain link.
					if ((!url.ToLower ().EndsWith (".zip")) && (!url.ToLower ().Contains ("getcoursemp3.rails")) && (!url.Contains ("play.google.com/store/apps/"))) {
						var intentPdfView = new Intent (MainView._this, typeof(PdfViewActivity));
						intentPdfView.PutExtra ("url", url);
						intentPdfView.PutExtra ("title", title);
						MainView._this.StartActivity (intentPdfView);
					} else {
						if (url.Contains ("play.google.com/store/apps/")) {
							try {
								MainView._this.StartActivity (new Intent (Intent.ActionView, Android.Net.Uri.Parse ("market://details?id=net.cae.zalnotorClass")));
								return;
							} catch {
							}
						}
						MainView._this.StartActivity (new Intent (Intent.ActionView, Android.Net.Uri.Parse (url)));
					}
				} else {
					Task.Factory.StartNew (() => {
						MainView.LaunchVCR (url);
					});
				}
			} catch (Exception exc) {
				LogEvent.Log.Warn ("Failed to launch the process " + url + "\r\nError: " + exc.Message);
			}
		}

		/// Esta funcion siempre obtiene los datos de la red , ya que no se usa la 
		/// tabla sql para gauardar valores. Ya que se estan guardando en cache el 
		/// intercambio de información
		private string GetContent(string url)
		{
			// Returns the body of a GET request, or empty when offline or on any failure; a body
			// of exactly "ERROR" also counts as failure.
			if (NetworkInfo.GetNetWorkStatus () != NetworkStatus.Offline) {
				try {
					HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create (url);
					webRequest.Proxy = MainView.Proxy;
					webRequest.Timeout = 60000;
					webRequest.AllowWriteStreamBuffering = false;
					WebResponse wcResponse = webRequest.GetResponse ();
					string caewayResponse = string.Empty;
					using (var srd = new StreamReader(wcResponse.GetResponseStream (), Encoding.UTF8)) {
						caewayResponse = srd.ReadToEnd ();
					}
					wcResponse.Close ();
					if (caewayResponse.Equals("ERROR")) {
						throw new Exception(caewayResponse);
					}
					return caewayResponse;
				} catch (WebException wex) {
					// A 404 on a LOGIN URL switches to external-platform mode silently. Logged
					// URLs are cut after "LOGIN".
					int indxlgn = url.IndexOf("LOGIN");
					if (indxlgn > 0) {
						url = url.Substring(0, indxlgn+5);
						if (wex.Response != null && ((HttpWebResponse)wex.Response).StatusCode == HttpStatusCode.NotFound) {
							Program.lms_zalnotor = false;
							return string.Empty;
						}
					}
					LogEvent.Log.Error("GetContent " + url + " - WebException: " + wex.Message);
				} catch (Exception exc) {
					int indxlgn = url.IndexOf("LOGIN");
					if (indxlgn > 0) {
						url = url.Substring(0, indxlgn+5);
					}
					LogEvent.Log.Error("GetContent " + url + " - Exception: " + exc.Message);
				}
			}
			return string.Empty;
		}

		private Lesson GetLessonFromResponse (string xmlString, string enrolment, string courseActivity, Dictionary<string, string> query)
		{
			long enrolmentId = 0;
			long.TryParse (enrolment, out enrolmentId);
			long courseActivityId = 0;
			long.TryParse (courseActivity, out courseActivityId);
			Lesson oneLesson = null;
			// Activity -1 builds an unstored lesson from the query, exactly as in
			// GetLessonFromEnrolment.
			if (courseActivityId == -1) {
				oneLesson = new Lesson();
				oneLesson.IsSynchronized = true;
				oneLesson.EnrolmentId = enrolmentId;
				oneLesson.CourseActivityId = courseActivityId;
				oneLesson.Host = currentHost;
				oneLesson.EnrolmentActivityId = 0;
				oneLesson.LessonStatus = string.Empty;
				oneLesson.LessonLocation = string.Empty;
				oneLesson.Parameters = string.Empty;
				oneLesson.ScoreRaw = 0;
				oneLesson.TotalTime = string.Empty;
				oneLesson.LessonNumber = 1;
				string value = string.Empty;
				query.TryGetValue ("course", out value);
				oneLesson.CourseBase = oneLesson.Course = value;
				value = string.Empty;
				query.TryGetValue ("lesson", out value);
				oneLesson.LessonBase = value;
				value = string.Empty;
				query.TryGetValue ("runtime", out value);
				if (string.IsNullOrEmpty (value)) {
					value = "6";
				}
				short runtime = 6;
				short.TryParse (value, out runtime);
				oneLesson.Runtime = runtime;
				return oneLesson;
			}
			long enrolmentActivityId = 0L;
			short scoreRaw = 0;
			string querystring = null, totalTime = null, lessonStatus = null, lessonLocation = null;
			XDocument xDoc = XDocument.Parse (xmlString);
			if (xDoc != null) {
				// Reads name/value pairs from the root's param elements; unknown names are ignored
				// and unparsable numbers become 0.
				IEnumerable<XElement> resp = xDoc.Root.Elements ("param");
				foreach (XElement param in resp) {
					string attributeName = param.Attribute ("name").Value;
					string attributeValue = param.Attribute ("value").Value;
					if (attributeName == "enrolmentactivityid") {
						long.TryParse (attributeValue, out enrolmentActivityId);
					} else if (attributeName == "courseactivityid") {
						long.TryParse (attributeValue, out courseActivityId);
					} else if (attributeName == "lessonlocation") {
						lessonLocation = attributeValue;
					} else if (attributeName == "lessonstatus") {
						lessonStatus = attributeValue;
					} else if (attributeName == "totaltime") {
						totalTime = attributeValue;
					} else if (attributeName == "scoreraw") {
						short.TryParse (attributeValue, out scoreRaw);
					} else if (attributeName == "querystring") {
						querystring = attributeValue;
					}
				}
				Table<Lesson> tableLessons = MainView._this.Mdb.TableLesson;
				try {
					// Single throws on zero or duplicate matches, and the catch leaves the lesson
					// treated as new.
					if (tableLessons.Count > 0) {
						oneLesson = tableLessons.Where (s => ((s.EnrolmentId == enrolmentId) && (s.CourseActivityId == courseActivityId))).Single ();
					}
				} catch {
				}
				bool takeResponse = true;
				bool oldLesson = false;
				if (oneLesson != null) {
					oldLesson = true;
					// Unsynchronized local progress is kept when it is further along. Runtime 7
					// compares field 26 of the comma-split location and then the score; other
					// runtimes compare field 8. For example, local field 8 of 5 against a server
					// value of 3 keeps the local data.
					if (!oneLesson.IsSynchronized) {
						string[] old_location_ar = oneLesson.LessonLocation.Split(',');
						string[] new_location_ar = lessonLocation.Split(',');
						if (oneLesson.Runtime == 7) {
							int old_topic = 0;
							int new_topic = 0;
							if (old_location_ar.Length > 26) {
								int.TryParse(old_location_ar[26], out old_topic);
							}
							if (new_location_ar.Length > 26) {
								int.TryParse(new_location_ar[26], out new_topic);
							}
							if (old_topic > new_topic) {
								takeResponse = false;
							} else {
								if (oneLesson.ScoreRaw > scoreRaw) {
									takeResponse = false;
								}
							}
						} else {
							int old_site = 0;
							int new_site = 0;
							if (old_location_ar.Length > 8) {
								int.TryParse(old_location_ar[8], out old_site);
							}
							if (new_location_ar.Length > 8) {
								int.TryParse(new_location_ar[8], out new_site);
							}
							if (new_site < old_site) {
								takeResponse = false;
							}
						}
					}
				} else {
					oneLesson = new Lesson();
					oneLesson.IsSynchronized = true;
				}
				// Identity, parameters and host always come from the server reply.
				oneLesson.EnrolmentId = enrolmentId;
				oneLesson.CourseActivityId = courseActivityId;
				oneLesson.EnrolmentActivityId = enrolmentActivityId;
				oneLesson.Parameters = querystring;
				oneLesson.Host = currentHost;
				try {
					// The query's course, lesson and runtime win over the querystring's CURSOBASE,
					// LECCIONBASE and CAERUNTIME. A missing CURSO returns null before the lesson
					// is stored.
					Dictionary<string, string> paramsLesson = Text.ParseQueryString (querystring);
					oneLesson.Course = paramsLesson ["CURSO"];
					try {
						oneLesson.LessonNumber = int.Parse (paramsLesson ["LECCION"]);
					} catch {
					}
					if (query.ContainsKey ("course")) {
						oneLesson.CourseBase = query ["course"];
					} else {
						oneLesson.CourseBase = paramsLesson ["CURSOBASE"];
					}
					if (query.ContainsKey ("lesson")) {
						oneLesson.LessonBase = query ["lesson"];
					} else {
						oneLesson.LessonBase = paramsLesson ["LECCIONBASE"];
					}
					try {
						if (query.ContainsKey ("runtime")) {
							oneLesson.Runtime = short.Parse (query ["runtime"]);
						} else {
							oneLesson.Runtime = short.Parse (paramsLesson ["CAERUNTIME"]);
						}
					} catch {
					}
				} catch {
					return null;
				}
				// Taking the server's data marks the lesson synchronized.
				if (takeResponse) {
					oneLesson.LessonStatus = lessonStatus;
					oneLesson.LessonLocation = lessonLocation;
					oneLesson.ScoreRaw = scoreRaw;
					oneLesson.TotalTime = totalTime;
					oneLesson.IsSynchronized = true;
				} else {
					// Local progress is kept and the server's total time gains the local session
					// time, e.g. 600 + 120 = 720 seconds; the lesson stays unsynchronized so it is
					// posted later.
					long sessionSeconds = Time.StrToNum(oneLesson.SessionTime);
					long totalSeconds = Time.StrToNum(totalTime);
					totalSeconds += sessionSeconds;
					oneLesson.TotalTime = Time.NumToStr(totalSeconds);
				}
				// New lessons are added and existing ones marked updated; neither is saved here.
				if (!oldLesson) {
					tableLessons.AddItem (oneLesson);
				} else {
					tableLessons.Updated();
				}
			}
			return oneLesson;
		}

		private Lesson GetLessonFromQuery (Dictionary<string, string> query)
		{
			// Lessons from an external platform have no enrolment or activity ids, so both stay 0.
			long enrolmentId = 0;
			long courseActivityId = 0;
			Lesson oneLesson = null;
			try {
				oneLesson = new Lesson ();
				oneLesson.IsSynchronized = true;
				oneLesson.EnrolmentId = enrolmentId;
				oneLesson.EnrolmentActivityId = 0;
				oneLesson.CourseActivityId = courseActivityId;
				oneLesson.LessonStatus = string.Empty;
				oneLesson.ScoreRaw = 0;
				oneLesson.TotalTime = string.Empty;
				oneLesson.Host = currentHost;
				string value = string.Empty;
				query.TryGetValue ("runtime", out value);
				if (string.IsNullOrEmpty (value)) {
					value = "6";
				}
				short runtime = 6;
				short.TryParse (value, out runtime);
				oneLesson.Runtime = runtime;
				// course, course_base, lesson and lesson_base are required, and a missing key or
				// non-numeric lesson returns null.
				oneLesson.Course = query ["course"];
				oneLesson.CourseBase = query ["course_base"];
				oneLesson.LessonNumber = int.Parse (query ["lesson"]);
				oneLesson.LessonBase = query ["lesson_base"];
				oneLesson.LessonLocation = string.Empty;
				if (query.ContainsKey ("lesson_location")) {
					oneLesson.LessonLocation = query ["lesson_location"];
				}
				string csc = string.Empty;
				if (query.ContainsKey ("csc")) {
					csc = query ["csc"];
				}
				string ukusa = string.Empty;
				if (query.ContainsKey ("ukusa")) {
					ukusa = query ["ukusa"];
				}
				string titulo = string.Empty;
				if (query.ContainsKey ("course_title")) {
					titulo = query ["course_title"];
				}
				// Builds the same querystring layout that platform activities carry, with the
				// title escaped.
				oneLesson.Parameters = "CURSO=" + oneLesson.Course + "&LECCION=" + oneLesson.LessonNumber + "&CURSOBASE=" + oneLesson.CourseBase + "&LECCIONBASE=" + oneLesson.LessonBase + "&CAERUNTIME=" + runtime + "&ENCODING=UTF8&CSC=" + csc + "&ukusa=" + ukusa + "&TITULO=" + Uri.EscapeDataString (titulo);

				string userId = string.Empty;
				query.TryGetValue ("user_id", out userId);
				// The account's user id and name are set from the query without saving.
				MainView._this.Account.UserId = userId;
				string userName = string.Empty;
				query.TryGetValue ("user_name", out userName);
				MainView._this.Account.UserFullName = userName;

				string remote_path = "http://content1.contentserver.example/";
				if (query.ContainsKey ("remote_path")) {
					remote_path = query ["remote_path"].ToLower ();
				}

				// Get content path
				try {
					// Applies the same content-provider switch as GetLoginData, using the query's
					// cncp_path.
					string cncpPath = string.Empty;
					if (query.ContainsKey("cncp_path")) {
						cncpPath = query ["cncp_path"];
					}
					if (string.IsNullOrEmpty (cncpPath)) {
						cncpPath = string.Empty;
					}
					if (cncpPath != Program.cncp_server) {
						MainView.CheckRemoteCNCP (cncpPath);
						if (!string.IsNullOrEmpty (Program.cncp_server)) {
							if (Program.REMOTE_COURSESPATH [0].Contains (Program.cncp_server)) {
								if (Program.REMOTE_COURSESPATH [0] == Program.REMOTE_RUNTIMEPATH [0]) {
									Program.REMOTE_COURSESPATH [0] = Program.REMOTE_DEFAULTPATH;
								}
								Program.REMOTE_RUNTIMEPATH [0] = Program.REMOTE_DEFAULTPATH;
							}
						}
						Program.cncp_server = cncpPath;
						Settings.Save ("CNCPServer", Program.cncp_server);
					}
				} catch {
				}

				string access_type = "0";
				query.TryGetValue ("access_type", out access_type);
				// If a web download page is shown, use the host of that page because
				// it may not match the current host
				string host = currentHost;
				// A host in the query replaces currentHost for the license check.
				if (query.ContainsKey ("host")) {
					host = query ["host"];
				}

				string id_content = EncriptarHostLicencia (host);
				// The CheckUser request carries the encoded host, the lesson, the user, time and
				// score from the location, and the ticks of the current time, which make every URL
				// different.
				string update_url = remote_path + "cgatesrv.exe/CheckUser?host=" + id_content + "&curso=" + oneLesson.Course +
					"&leccion=" + oneLesson.LessonNumber + "&user_id=" + userId + "&user_name=" + Uri.EscapeDataString (userName) + "&mode=" + access_type + "&stime=" + GetTimeLessonStats (oneLesson.LessonLocation) + "&cursobase=" + oneLesson.CourseBase + "&leccionbase=" + oneLesson.LessonBase + "&amp=" + GetAmpLessonStats (oneLesson.LessonLocation) + "" + (string.IsNullOrEmpty (csc) ? string.Empty : "&csc=" + csc) + "&jsresponse=1&jsobject=ZALNOTOR_APP&cache=" + DateTime.Now.Ticks;

				string content = GetContent(update_url);
				string str = string.Empty;
				// Keeps the text between the first 21 and the last 2 characters, lowercased;
				// replies of 22 characters or fewer count as empty.
				if (content.Length > 22) {
					str = content.Substring (21, content.Length - 23).ToLower ();
				}
				// Anything not starting with "ok" shows a mapped error and returns null. For "no
				// credit:", the text after those 10 characters is put in the credit message.
				if (string.IsNullOrEmpty (str) || !str.StartsWith ("ok")) {
					string error = string.Empty;
					if (str.StartsWith ("bad version")) {
						error = Lang.Text ("CheckUserBadVersionKey");
					} else if (str.StartsWith ("no credit:")) {
						string credit = str.Substring (10);
						error = Lang.Text ("CheckUserNoCreditKey") + "\r\n\r\n" + Lang.Text ("CheckUserCreditKey").Replace ("XYZ", credit);
					} else if (str.StartsWith ("bad license")) {
						error = Lang.Text ("CheckUserBadLicenseKey").Replace ("{ADDRESS}", "'" + host + "'");
					} else {
						error = Lang.Text ("CheckUserNoServiceKey") + "\r\n\r\nCode: " + str;
					}
					MsgBox.Show (error, string.Empty, MsgBox.MsgBoxButton.Ok);
					oneLesson = null;
				}
			} catch {
				oneLesson = null;
			}
			return oneLesson;
		}

		private void SaveResponse(string responseText, string signature, string command, Dictionary<string, string> query)
		{
			// Replies containing result "KO" are never cached.
			if (responseText.IndexOf ("result: \"KO\"") == -1) {
				string uniqueCommand = BuildCurrentCommandString (command, query);
				// The live signature becomes the placeholder and CRLF becomes LF before storing,
				// so SignResponseWithCurrentSignature can re-sign the reply later.
				string normalizedResponse = responseText.Replace ("signature: \"" + signature + "\"", "signature:\"XXX\"").Replace("\r\n","\n");
				Response responseDB = GetResponseFromCurrentCommand (command, query);
				Table<Response> tableResponses = MainView._this.Mdb.TableResponse;
				if (responseDB == null) {
					responseDB = new Response ();
					responseDB.SetCommand (uniqueCommand);
					responseDB.SetResponse (normalizedResponse);
					tableResponses.AddItem (responseDB);
				} else {
					// A stored key starting with the current server is rewritten with the newly
					// built key.
					if (responseDB.Command.StartsWith (server)) {
						responseDB.SetCommand (uniqueCommand);
					}
					responseDB.SetResponse (normalizedResponse);
					tableResponses.Updated ();
				}
				// Only enrolment content is saved immediately; other changes are only marked
				// updated.
				if (command.Equals("GET_ENROLMENT_CONTENT")) {
					try {
						tableResponses.Save ();
					} catch {
					}
				}
			}
		}

		// Add encryption to host setting when launching MPC Lesson
		private string EncriptarHostLicencia (string cad)
		{
			// Each character is XORed with the low byte of 0x11111111 × (position + 1) and written
			// as two hex digits. The masks run 0x11, 0x22, … and wrap to 0x10 at position 15, so
			// 'A' (0x41) at position 0 gives "50". The output is twice the input length, and an
			// empty input gives empty.
			if (string.IsNullOrEmpty (cad)) {
				return string.Empty;
			}
			StringBuilder dest = new StringBuilder ();
			for (int i = 0; i < cad.Length; i++) {
				int llx = 0x11111111 * (i + 1) & 0xff;
				byte h = (byte)((cad [i] ^ (byte)(llx)) & 0xff);
				dest.Append (h.ToString ("X2"));
			}
			return dest.ToString ();
		}

		// Get time from lesson location
		private int GetTimeLessonStats(string location)
		{
			// Locations with one of the four prefixes carry stats as comma-separated fields. For
			// example, "-caeinf-,120,85" gives time 120; other locations, or a non-numeric field,
			// give 0.
			int time = 0;
			try
			{
				if (location.StartsWith("%caeinf%") || location.StartsWith("-caeinf-") ||
				    location.StartsWith("-caelan-") || location.StartsWith("-caelan_")) {
					string[] txtLoc = location.Split(',');
					if (txtLoc.Length > 1) {
						time = int.Parse(txtLoc[1]);
					}
				}
			}
			catch {
			}
			return time;
		}

		// Get amp. score from lesson location
		private int GetAmpLessonStats(string location)
		{
			// Reads field 2 of the same layout, so "-caeinf-,120,85" gives 85; anything else gives
			// 0.
			int amp = 0;
			try
			{
				if (location.StartsWith("%caeinf%") || location.StartsWith("-caeinf-") ||
				    location.StartsWith("-caelan-") || location.StartsWith("-caelan_")) {
					string[] txtLoc = location.Split(',');
					if (txtLoc.Length > 2) {
						amp = int.Parse(txtLoc[2]);
					}
				}
			}
			catch {
			}
			return amp;
		}
	}
}
