/*
 * Android launcher activity that hosts the application. OnCreate runs InitMain on the UI thread,
 * then a task chain runs InitStart and Start in the background; these open the local database, set
 * up the proxy and the remote content host, and keep executing the LMS page until it succeeds or
 * the user gives up. The LMS and lesson pages are web views that are swapped inside one root
 * container. Background code reaches the UI through InvokeOnMainThread, which blocks the caller
 * until the action has run. On pause the state is saved; on exit CloseApp saves the state and ends
 * the process, and OnDestroy waits on the shared endingSession and sessionEnded flags.
 */
using System;
using System.Net;
using System.Text;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.OS;
using Android.Webkit;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.Telephony;

using zalnotor.Utils;
using zalnotor.DatabaseModels;

namespace zalnotor
{
	[Activity (Label = "Zalnotor", MainLauncher = true, Icon = "@drawable/ic_launcher", ConfigurationChanges 
		= Android.Content.PM.ConfigChanges.Keyboard | Android.Content.PM.ConfigChanges.KeyboardHidden | Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
	[IntentFilter(new[] { Android.Content.Intent.ActionMain }, Categories = new[] { Android.Content.Intent.CategoryLauncher} )]
	partial class MainView : Activity
	{
		Window window;
		// Static handle set in both the constructor and OnCreate; static members such as IsPhone
		// and LaunchVCR reach system services and start activities through it.
		internal static MainView _this = null;

		// Parent of main_layout; the splash image and every page web view are added to and removed
		// from this container.
		public ViewGroup view;
		ImageView pbSplash;

		public bool appActive = true;

		public bool viewingPdf = false;

		// Proxy given to each HttpWebRequest in this class; it is assigned by ProxySettings and
		// may be replaced by CheckProxySettings.
		internal static WebProxy Proxy;


		// Database
		Account account;
		MasterDB mdb;

		ContentDownloader downloader;
		BackDownloader backDownloader;

		ProgressDialog progress;

		// Cleared in InitMain and set by CloseApp; RestorePendigBackDownloads checks it between
		// records and files so it can stop early.
		internal bool IsCanceled { get; set;}

		// LMS
		LmsPage lmsPage = null;

		// Lesson
		LessonPage lessonPage = null;
		LessonPage downloadLessonPage = null;

		// CloseApp sets endingSession at once, and its task sets sessionEnded after saving;
		// OnDestroy uses both to avoid a second close and to wait for the first one.
		bool endingSession = false;
		bool sessionEnded = false;

		bool runningLesson = false;
		// The setter adds the target page's web view (lesson when true, LMS when false) and only
		// then removes the other one, so the container is never left without a page. The work runs
		// on the UI thread and the caller waits for it. If AddView throws, the exception is
		// swallowed and runningLesson keeps its old value.
		internal bool RunningLesson
		{
			get { return runningLesson; }
			set
			{
				InvokeOnMainThread( () => {

					try {
						WebView nextWV = lmsPage.WebView;
						WebView preWV = lessonPage.WebView;
						if (value) {
							nextWV = lessonPage.WebView;
							preWV = lmsPage.WebView;
						}
							
						ViewGroup.LayoutParams lParams = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
						view.AddView(nextWV, lParams);
						runningLesson = value;

						if (IsChildView(preWV)) {
							view.RemoveView(preWV);
						}

					}
					catch { }
				});

			}
		}
		Lesson runLesson = null;

		// Start only executes the LMS page when urlData is empty, so with urlData set there is no
		// LMS to return to and the application closes instead.
		internal void ExitLesson(Lesson lessonForUpdate)
		{
			if (String.IsNullOrEmpty(Program.urlData)) {
				if (Program.lms_zalnotor) {
					lmsPage.UpdateLessons(lessonForUpdate);
				}
				RunningLesson = false;
			}
			else
				ExitApplication();
		}

		internal LmsPage LmsPage { get { return lmsPage; } }
		internal LessonPage LessonPage { get { return lessonPage; } }
		internal LessonPage DownloadLessonPage { get { return downloadLessonPage; } }

		internal FormErrorConnection FormErrorConnection { get { return formErrorConnection; } }
	
		internal Account Account { get { return account; } }

		internal MasterDB Mdb { get { return mdb; } }
	
		internal ContentDownloader Downloader { get { return downloader; } }
		internal BackDownloader BackDownloader { get { return backDownloader; } }

		internal ProgressDialog Progress { get { return progress; } }

		FormErrorConnection formErrorConnection;

		// Setting _this here lets the static helpers work even before OnCreate runs.
		public MainView()
		{
			MainView._this = this;
		}

		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
			MainView._this = this;

			// Turns off StrictMode thread checks, so disk or network work done on the UI thread is
			// not flagged.
			var policy = new StrictMode.ThreadPolicy.Builder().PermitAll().Build();
			StrictMode.SetThreadPolicy(policy);

			SetContentView(Resource.Layout.main);
			view = (ViewGroup)this.FindViewById<View>(Resource.Id.main_layout).Parent;
			view.SetBackgroundColor(Android.Graphics.Color.Argb(255, 90, 163, 39));


			if (Program.APP_DEBUG && Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Kitkat) {
				Android.Webkit.WebView.SetWebContentsDebuggingEnabled (true);
			}

			Program.SLOWHARDWARE = false;
			// Total RAM in MB. For example, a 512 MB device counts as slow hardware, while a
			// reading of 0 (GetMemory failed) or one of 900 or more does not. A single core or any
			// telephony radio also marks the device as slow.
			long mem = MainView.GetMemory (false) / (1024 * 1024);
			if ((mem > 10 && mem < 900) || System.Environment.ProcessorCount < 2 || MainView.IsPhone)
				Program.SLOWHARDWARE = true;

			InitMain ();

			// InitStart and Start block on network calls and on dialog results, so they run off
			// the UI thread.
			Task.Factory.StartNew (() =>
			{
				InitStart ();
			});

		}

		protected override void OnResume()
		{
			base.OnResume();
			appActive = true;
			LoadAppData();

		}

		protected override void OnPause()
		{
			base.OnPause ();

			// Passing false pauses the lesson and keeps its progress instead of exiting it.
			SaveAppData (false);

			GC.Collect (0);
		}
	
		protected override void OnDestroy()
		{
			base.OnDestroy();
			// If no close is already in progress, one is started without a progress dialog. The
			// loop then yields until that task sets sessionEnded, and the task itself ends the
			// process with JavaSystem.Exit.
			if (!sessionEnded && !endingSession) {
				CloseApp(false);
			}
			Console.WriteLine("Terminate ok.");
			while (!sessionEnded) {
				System.Threading.Thread.Sleep(0);
			}
		}

		public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			// Consumes the Back key so the custom back handling below replaces the default one.
			if(keyCode == Keycode.Back)
			{
				OnBackPressed();
				return true;
			}
			return base.OnKeyDown(keyCode, e);
		}

		public override void OnBackPressed ()
		{

			// During a lesson, Back stops media, records progress, tells the page script the exit
			// command is done, and leaves the lesson. Otherwise the LMS script reports whether the
			// main or login view is showing; if so, or if the page is not loaded yet ("true" by
			// default), the default back action runs, and otherwise the web view goes back in its
			// history.
			Task.Factory.StartNew (() => {
				if (runningLesson) {
					lessonPage.StopMediaObjects ();
					lessonPage.SetLessonProgress (false);
					lessonPage.ExecuteScript("Flujo.ExitCommandDone();");
					lessonPage.ExitLesson();
				} else {
                                        var ret = "true";
					if (lmsPage.pageLoaded) {
						ret = lmsPage.ExecuteScriptRetCode(@"(Contenedor.vista == window.VistaPrincipal || Contenedor.vista == window.VistaLogin).toString();");
					}

					InvokeOnMainThread (() => {
						if (ret == "true") {
							base.OnBackPressed ();
						} else {
							lmsPage.WebView.GoBack ();
						}
					});

				}
			});
		}

		public static bool IsPhone
		{
			get 
			{
				// True for any phone type other than None. The value depends on _this being set.
				TelephonyManager manager = _this.GetSystemService (Context.TelephonyService) as TelephonyManager;
				if (manager.PhoneType == PhoneType.None)
					return false;
				return true;
			}
		}

		void LoadSplashImage()
		{
			pbSplash = new ImageView (this);
			pbSplash.SetScaleType (ImageView.ScaleType.Center);
			pbSplash.SetImageResource (Resource.Drawable.dlg_bienes);
			ViewGroup.LayoutParams lParams = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
			view.AddView (pbSplash, lParams);
		}

		// Posts the action to the UI thread and blocks the calling thread on a fresh
		// AutoResetEvent until the action has returned.
		internal void InvokeOnMainThread (Action action)
		{
			var doneAction = new AutoResetEvent(false);

			RunOnUiThread (() => {
				action ();
				doneAction.Set ();
			});

			doneAction.WaitOne();			
		}

		void InitMain()
		{
			IsCanceled = false;

			// The log file goes under the app data folder; debug builds log at Debug level and
			// others at Warn.
			Logging.LogEvent.LogFile = Path.Combine (Program.GetDirectoryAppData(true), Program.APP_NAME);
			if (Program.APP_DEBUG)
				Logging.LogEvent.Level = Logging.LogLevel.Debug;
			else
				Logging.LogEvent.Level = Logging.LogLevel.Warn;

			LoadSplashImage ();

			progress = new ProgressDialog ();

			Logging.LogEvent.Log.Info ("Init. " + Program.APP_NAME);
			// Unobserved task exceptions are written to the console and the log, then marked
			// observed.
			TaskScheduler.UnobservedTaskException += (sender, excArgs) =>
			{
				Console.WriteLine("Task Exception.Message: {0}", excArgs.Exception.Message);
				Console.WriteLine("Task Exception.InnerException.Message: {0}\n", excArgs.Exception.InnerException.Message);

				Logging.LogEvent.Log.Warn("Task Exception.Message: " + excArgs.Exception.Message);
				Logging.LogEvent.Log.Warn("Task Exception.InnerException.Message: " + excArgs.Exception.InnerException.Message);
					
				excArgs.SetObserved();
			};

		}

        void InitStart()
		{			
			// Allows up to 20 concurrent connections per host for the downloaders.
			ServicePointManager.DefaultConnectionLimit = 20;

			LoadAppData ();

			GetProxySettings ();

			downloader = new ContentDownloader ();
			backDownloader = new BackDownloader ();

			// If the database cannot be opened, a message is shown and the application exits
			// before any page is created.
			bool errorOpenDB = false;
			account = null;
			try
			{
				string mdbName = Path.Combine (Program.GetDirectoryDatabase(), "Zalnotor-DB");
				mdb = MasterDB.OpenOrCreateDB("DB", mdbName);
				// Only the first stored account is used. When none exists, a blank account with
				// server "localhost" is created and stored.
				if (mdb.TableAccount.Count > 0)
					account = mdb.TableAccount.First();
			
			}			
			catch (Exception ex) 
			{
				Logging.LogEvent.Log.Error("Error creating database.", ex);
				account = null;
				errorOpenDB = true;
			}
			if (errorOpenDB) {
				MsgBox.Show("DatabaseErrorKey", String.Empty, MsgBox.MsgBoxButton.Close);
				ExitApplication ();
				return;
			}

			if (account == null) {
				account = new Account ();
				account.UserName = "";
				account.Password = "";
				account.Server = "localhost";
				mdb.AddItem (account);
			}

            CreateHtmlFilesInLocalFolder ();

			// The page objects own WebViews, so they are built on the UI thread; the caller waits
			// for this before Start runs.
			InvokeOnMainThread (() => {
				formErrorConnection = new FormErrorConnection ();
				lmsPage = new LmsPage ();
				lessonPage = new LessonPage(false);
				downloadLessonPage = new LessonPage(true);
			});


			Task.Factory.StartNew (() =>
			{
				Start ();
			});
		}

		internal static bool CheckRemoteCNCP(string cncp_server)
		{
			bool ret = false;
			try{				
				if (!String.IsNullOrEmpty (cncp_server)) {
					string cncp_url = "http://"+cncp_server;
					if (cncp_server.StartsWith ("http://") || cncp_server.StartsWith ("https://")) {
						cncp_url = cncp_server;
					}

					HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create (cncp_url + "/check");
					req.Proxy = Proxy;
					req.Timeout = 10000;
					req.AllowWriteStreamBuffering = false;

					WebResponse res = req.GetResponse ();

					string ret_test = "";
					using (StreamReader r = new StreamReader (res.GetResponseStream (), Encoding.UTF8))
						ret_test = r.ReadToEnd ();
					res.Close ();

					if (ret_test == "CNCP OK") {
						Program.REMOTE_COURSESPATH [0] = cncp_url + "/courses/";
						if (NetworkInfo.GetNetWorkStatus () != NetworkStatus.Mobile) {
							Program.REMOTE_RUNTIMEPATH [0] = Program.REMOTE_COURSESPATH [0];
							ret = true;
						} else {
							Program.REMOTE_COURSESPATH [0] = Program.REMOTE_RUNTIMEPATH [0];
						}
					}
				}
			}
			catch{}
			return ret;
		}

		void Start ()
		{
			if (!CheckRemoteCNCP (Program.cncp_server)) {
				CheckProxySettings ();
				try{
					
					string file_url = "config/cloudfront-host.txt";
					HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create (Program.REMOTE_DEFAULTPATH.Replace("/courses/", "/") +file_url);
					req.Proxy = Proxy;
					req.Timeout = 10000;
					req.AllowWriteStreamBuffering = false;

					WebResponse res = req.GetResponse ();

					string cloudfront_host = "";
					using (StreamReader r = new StreamReader (res.GetResponseStream (), Encoding.UTF8))
						cloudfront_host = "https://"+r.ReadToEnd ();
					res.Close ();

					// check
					req = (HttpWebRequest)HttpWebRequest.Create (cloudfront_host+"/"+file_url);
					req.Proxy = Proxy;
					req.Timeout = 10000;
					req.AllowWriteStreamBuffering = false;

					res = req.GetResponse ();

					string cloudfront_host_test = "";
					using (StreamReader r = new StreamReader (res.GetResponseStream (), Encoding.UTF8))
						cloudfront_host_test = "https://"+r.ReadToEnd ();
					res.Close ();

					if (cloudfront_host_test == cloudfront_host) {
						Program.REMOTE_COURSESPATH [0] = cloudfront_host_test + "/courses/";
					}
						
				} catch{ }

			}
			runLesson = null;

			if (String.IsNullOrEmpty (Program.urlData)) {
				CheckPendingBackDownloads ();

				// Each failed Execute shows the connection form. Retry loops again, and dismissing
				// the form exits the application.
				while (!lmsPage.Execute ()) {
					if (!FormConnection ()) {
						ExitApplication();
						return;
					}
				}
			}
		}

		void WriteDataRunLesson()
		{
		}

		internal void ExitApplication()
		{
			CloseApp ();
		}

		// Compares by reference and checks only the direct children of the container.
		public bool IsChildView(View view)
		{
			for (int i = 0; i < this.view.ChildCount; i++) {
				if (this.view.GetChildAt (i) == view)
					return true;
			}
			return false;
		}

		void CreateHtmlFilesInLocalFolder()
		{			
			// On the first launch after an update, every top-level file in the app data folder is
			// deleted except paths starting with .nomedia. Subfolders whose paths start with
			// runtimes or curso are deleted too; this is a prefix match, so "cursos" also matches.
			// Each deletion ignores its own errors.
			bool isFirstLaunch = Settings.IsFirstLaunchAfterUpdate ();
            if (isFirstLaunch) {
            	try{
            		var dataPath = Program.GetDirectoryAppData(true);
            		var files = Directory.GetFiles (dataPath);
            		foreach(var f in files){
            			if (!f.StartsWith (Path.Combine (dataPath, ".nomedia"))) {
		            		try{
		            			File.Delete (f);
		            		}
		            		catch{}
            			}
            		}

            		var subPath = Directory.GetDirectories (dataPath);
            		foreach (var d in subPath) {
            			if (d.StartsWith (Path.Combine (dataPath, "runtimes")) || d.StartsWith (Path.Combine (dataPath, "curso"))) {
		            		try{
		            			Directory.Delete (d, true);
		            		}
		            		catch{}
            			}
            		}
            	}
            	catch {}
            }

			try {			
				string folder = Path.Combine (Program.GetDirectoryAppData(true), "data" + Path.DirectorySeparatorChar);
				if (!Directory.Exists (folder))
					Directory.CreateDirectory (folder);
				
				string file = Path.Combine (folder, "start.htm");
                // The HTML assets are copied when they are missing, or on the first launch after
                // an update, so their content is refreshed.
                if (!File.Exists (file) || isFirstLaunch) {
					CopyFile ("start.htm", file);
				}
				file = Path.Combine (folder, "launcher.htm");
                if (!File.Exists (file) || isFirstLaunch) {
					CopyFile ("launcher.htm", file);

					// downloader.htm is a copy of launcher.htm and is only written when
					// launcher.htm is.
					CopyFile ("launcher.htm", Path.Combine (folder, "downloader.htm"));
				}

				// A .nomedia marker is created in the external files folder.
				var noMediaFile = new Java.IO.File (this.GetExternalFilesDir (null) +"/"+".nomedia");
				if(!noMediaFile.Exists())
					noMediaFile.CreateNewFile();
				

			} catch (Exception ex) {
				Logging.LogEvent.Log.Error ("Error copying html files: " + ex.ToString ());
			}
		}

		void CopyFile(string fname, string destFile)
		{
			// FileMode.Create truncates any existing file before the asset is copied in.
			FileStream dest = File.Open(destFile, FileMode.Create, FileAccess.Write);
			using (Stream source = Assets.Open(fname))
			{
				source.CopyTo(dest);
				dest.Flush();
				dest.Close();
			}
		}

		// Shows the error form on the UI thread, then polls Result every 10 ms on the calling
		// thread until it leaves -1. A result of 1 means retry and gives true. On retry the proxy
		// settings are saved and applied again, and the CNCP server is checked again.
		internal bool FormConnection (string exMsg = null)
		{
			bool ret = false;
			InvokeOnMainThread (() => {
				try{
					formErrorConnection.ShowDialog (exMsg);
					view.AddView (formErrorConnection.WebView);
				}
				catch{}
			});
			while (formErrorConnection.Result == -1) {
				System.Threading.Thread.Sleep (10);					
			}
			if (formErrorConnection.Result == 1) {
				ret = true;
			}
			InvokeOnMainThread (() => {
				try{
					view.RemoveView (formErrorConnection.WebView);
				}
				catch{}
			});

			if (ret) {
				SetProxySettings ();
				ProxySettings ();
				if (!CheckRemoteCNCP (Program.cncp_server)) {
					CheckProxySettings ();
				}
			}
			return ret;
		}			
	
		// Loads the proxy and CNCP values stored in Settings into Program and applies them at
		// once.
		void GetProxySettings()
		{
			Program.proxy_server = Settings.Load ("ProxyServer");
			Program.proxy_user = Settings.Load ("ProxyLogin");
			Program.proxy_password = Settings.Load ("ProxyPassword");
			Program.cncp_server = Settings.Load ("CNCPServer");
			ProxySettings ();
		}

		internal static void SetProxySettings()
		{
			Settings.Save ("ProxyServer", Program.proxy_server);
			Settings.Save ("ProxyLogin", Program.proxy_user);
			Settings.Save ("ProxyPassword", Program.proxy_password);
			Settings.Save ("CNCPServer", Program.cncp_server);
		}

		// When a proxy server is configured but the device is on a mobile network, this class's
		// requests get a WebProxy with no address, so they go direct. WebRequest.DefaultWebProxy
		// is left as it was.
		void CheckProxySettings()
		{
			try {
				if (!String.IsNullOrEmpty (Program.proxy_server) && NetworkInfo.GetNetWorkStatus () == NetworkStatus.Mobile) {
					MainView.Proxy = new WebProxy ();
				}
			}
			catch {}
		}

		void ProxySettings()
		{
			try {
				// With no configured server, the system proxy is used with default credentials,
				// plus explicit ones when both a user and a password are set. A configured server
				// instead gets a proxy that bypasses local addresses, with the stored credentials.
				// Either proxy also becomes the default for every WebRequest.
				if (String.IsNullOrEmpty (Program.proxy_server)) {
					var p = (WebProxy)WebRequest.GetSystemWebProxy ();
					if (p != null) {
						p.UseDefaultCredentials = true;
						if (!String.IsNullOrEmpty (Program.proxy_user) && !String.IsNullOrEmpty (Program.proxy_password)) {
							p.Credentials = new NetworkCredential (Program.proxy_user, Program.proxy_password);
						}
						WebRequest.DefaultWebProxy = p;
					} else {
						p = new WebProxy ();
					}
					MainView.Proxy = p;
				} else {
					var p = new WebProxy (Program.proxy_server, true);
					if (p != null) {
						p.Credentials = new NetworkCredential (Program.proxy_user, Program.proxy_password);
                        WebRequest.DefaultWebProxy = p;
					} else {
						p = new WebProxy ();
					}
					MainView.Proxy = p;

				}
			}
			catch {}
		}

		// If pending downloads exist on a non-mobile network, the user is asked whether to resume
		// them. On mobile, on No, or when counting failed (-1), the pending files are marked
		// abandoned instead. For example, 3 pending files on mobile turns nPending into -1, which
		// leads to RestorePendigBackDownloads(false).
		void CheckPendingBackDownloads()
		{
			int nPending = GetPendingBackDownloads ();
			if (nPending > 0) {
				nPending = -1;
				if (NetworkInfo.GetNetWorkStatus () != NetworkStatus.Mobile) {
					MsgBox.MsgBoxResult res = MsgBox.Show ("ResumeDownloadsKey", String.Empty, MsgBox.MsgBoxButton.YesNo);
					if (res == MsgBox.MsgBoxResult.Yes) {
						RestorePendigBackDownloads (true);
						nPending = 0;
					}
				}
			}
			if (nPending < 0)
				RestorePendigBackDownloads (false);
		}

		// Counts files whose status is zero or more but not 200. 200 counts as finished and
		// negative values as abandoned. Any error returns -1.
		int GetPendingBackDownloads()
		{
			int ret = 0;
			try {
				WinDatabase.Table<Downloads> downloades = Mdb.TableDownloads;
				foreach (Downloads lesson in downloades) {
					foreach (DownloadFile f in lesson.DownloadFiles) {
						if (f.Status >= 0 && f.Status != 200)
							ret += 1;
					}
				}
			} catch {
				ret = -1;
			}
			return ret;
		}

		void RestorePendigBackDownloads(bool resume)
		{
			Task.Factory.StartNew (() => {
				bool save = false;
				try {
					WinDatabase.Table<Downloads> downloades = Mdb.TableDownloads;
					foreach (Downloads lesson in downloades) {
						if (IsCanceled)
							break;
						// The lesson's master file is named "<Course>-<Lesson>".
						string fileMaster = lesson.Course + "-" + lesson.Lesson;
							DownloadFile fileLesson = null;
							foreach (DownloadFile f in lesson.DownloadFiles) {
								if (IsCanceled)
									break;
								if (f.Status >= 0 && f.Status != 200) {
									save = true;
									// Resuming resets the status to 0. The master file restarts
									// the whole lesson download through the LMS page, using
									// version 6 when its Version does not parse, and other files
									// are queued on the back downloader. Without resume, the
									// status becomes -1.
									if (resume) {
										f.Status = 0;
										if (f.File == fileMaster) {
											fileLesson = f;
											// 6 is used when Version does not parse.
											short version;
											if (!Int16.TryParse (f.Version, out version)) version = 6;
											lmsPage.DownloadLessonFiles(lesson.Course, lesson.Lesson, String.Empty, version, true, String.Empty);
										} else {
											backDownloader.DownloadFile (f, fileMaster);
										}
									} else {
										f.Status = -1;
										if (f.File == fileMaster) {
											fileLesson = f;
										}
									}
								}
							}
							// The master entry is removed only after the inner loop, so the list
							// is not changed while it is being enumerated.
							if (fileLesson != null)
								lesson.DownloadFiles.Remove (fileLesson);							
					}
					// The table is saved only when at least one entry changed, including after a
					// cancel that stopped the loops early.
					if (save)
						downloades.Updated ();
				} catch {}
			});
		}

		void LoadAppData()
		{
			try {
				Settings.GetSettings ();

				if (runningLesson) {
					lessonPage.InitMediaObjects ();
				}


			}
			catch {}
		}

		// With exit true, a running lesson is ended. With exit false, as on pause, its progress is
		// stored as suspended and its media is closed. The database save happens outside the try
		// block, so it is attempted even when the steps before it fail.
		void SaveAppData(bool exit = true)
		{
				try {
					if (runningLesson == true) {
						if (exit == true) {
							lessonPage.SetLessonProgress(false);
							lessonPage.ExitLesson();

							WriteDataRunLesson();
						}
						else {
							lessonPage.SetLessonProgress(true);
							lessonPage.CloseMediaObjects();
						}						
					}

					if ((lmsPage != null) && (runLesson == null)) {
						if (Program.lms_zalnotor)
							lmsPage.UpdateLoginData();
					}
				}
				catch {}

			if (mdb != null) {
				mdb.Save (false);
			}

		}

		void CloseApp(bool showProgress = true)
		{
			// The flag is set before the task starts, so an OnDestroy arriving meanwhile does not
			// start a second close. IsCanceled and the 500 ms wait let background downloads stop
			// before the final save, and then the process exits with code 0.
			endingSession = true;

			Task.Factory.StartNew (() => {
				if (showProgress) {
					Progress.SetTextAction ("EndingSessionKey");
					Progress.Show (false);
				}
				IsCanceled = true;
				System.Threading.Thread.Sleep (500);
				SaveAppData ();
				sessionEnded = true;
				endingSession = false;
				Java.Lang.JavaSystem.Exit (0);
			});
		}

		internal static void LaunchVCR(string url)
		{
			try {
				if(url.StartsWith("http://vcr.example/vcrapp.htm?") == true)
				{
					try {
						string[] parsHttp = url.Split(new char[] {'?'})[1].Split(new char[] {'&'});
						foreach(string ph in parsHttp) {
							var pn = ph.Split(new char[] { '=' });
							if ((pn.Length > 1) && (pn[0] == "appparams")) {
								url = "examplevcr://vcrstart.htm?" + Uri.UnescapeDataString (pn [1]);
								break;
							}
						}
					} catch {

					}

				}
				Android.Net.Uri uri = Android.Net.Uri.Parse(url.Replace("http://", "examplevcr://"));
				Android.Content.Intent intent = new Intent(Android.Content.Intent.ActionView, uri);
				_this.StartActivity(intent);
			}
			catch(Exception ex) {
				string msg = Lang.Text("ErrorUnspecifiedKey") + "\r\n\r\n" + Lang.Text("Detalles del error") + ":\r\n" + ex.Message;
				MsgBox.Show(msg, String.Empty, MsgBox.MsgBoxButton.Ok);
			}

		}
		// Forces a full collection. Debug builds log free and used MB before and after it, where
		// used is total minus available.
		public override void OnLowMemory () {
			string mem = string.Empty; 
			if (Program.APP_DEBUG) {
				long m = MainView.GetMemory (false) / (1024 * 1024);
				long f = MainView.GetMemory (true) / (1024 * 1024);
				mem = "Free Memory: " + f + " MB. ";
				mem += "Used Memory: " + (m - f) + " MB.";
			}
			Console.WriteLine ("Receive memory warning. "+mem);
				System.GC.Collect();
			if (Program.APP_DEBUG) {
				long m = MainView.GetMemory (false) / (1024 * 1024);
				long f = MainView.GetMemory (true) / (1024 * 1024);
				mem = "Free Memory: " + f + " MB. ";
				mem += "Used Memory: " + (m - f) + " MB.";
				Console.WriteLine ("After freeing memory. " + mem);
			}
		}

		// Each line is read as a file name and a version, split on commas. Lines with an empty
		// name or a version of 0 or less are skipped, and a repeated file name makes
		// Dictionary.Add throw.
		internal static Dictionary<string, int> GetVersionFile(string strVersion)
		{
			Dictionary<string, int> dicV = new Dictionary<string, int>();
			StringReader rf = new StringReader(strVersion);
			string line;
			while ((line = rf.ReadLine()) != null)
			{
				string file = Text.GetParam(line, 0, ",");
				int version = Text.GetIntParam(line, 1, ",");
				if (!string.IsNullOrEmpty(file) && version > 0)
					dicV.Add(file, version);
			}
			return dicV;
		}
		// Returns total RAM in bytes, or available RAM when asked, and 0 if the query fails.
		// Callers divide by 1024 * 1024 to get MB.
		public static long GetMemory(bool available = false)
		{
			long ret = 0;
			try{
	            var info = new ActivityManager.MemoryInfo();
	            var activityManager = (ActivityManager)Application.Context.GetSystemService(Context.ActivityService);
	            activityManager.GetMemoryInfo(info);
	            activityManager.Dispose();
	            ret = info.TotalMem;
	            if (available)
	            	ret = info.AvailMem;
	            info.Dispose();
			}
			catch {}
			return ret;
		}
	}
}
