/*
 * Hosts a lesson in an Android WebView. It loads a local launcher or downloader page, injects the
 * lesson settings as JavaScript, and answers the commands the page sends back through a JavaScript
 * bridge. Before a lesson starts, ExecuteLesson makes sure the runtime files and course manifests
 * are on disk, downloading them when online. Once the page reports the files it uses,
 * SetFilesToDownload checks what is present and queues the rest for download, recording each CRC
 * in the course-base tables. Queued background lessons go through the same steps on a worker task;
 * the downloader flag hides the UI, and an event handle marks the end of each lesson. Script calls
 * into the page go through ExecuteScript on the main thread, while ExecuteScriptRetCode blocks
 * until the page answers through jsReturnString.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Net;
using System.Linq;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.OS;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Java.Interop;
using zalnotor.Utils;
using zalnotor.DatabaseModels;
using Path = System.IO.Path;

namespace zalnotor
{
	/// <summary>
	/// One instance owns one WebView and the state of the lesson loaded into it. ExecuteLesson and
	/// ExecuteBackDownloads both reset and refill currentLesson, checkedLibraries and
	/// availableFiles, so the foreground and background paths share these fields.
	/// </summary>
	class LessonPage
	{
		/// <summary>
		/// Set by ExecuteLesson and by each background download iteration. Most methods read it
		/// without a null check, so they must run after one of these has set it.
		/// </summary>
		private Lesson currentLesson;
		/// <summary>
		/// Runtime record for version 11 or 13, chosen from the lesson's Runtime value. Its
		/// RuntimeFiles list collects the CRC of every runtime file downloaded through
		/// DownloadRuntimeFiles.
		/// </summary>
		private Runtime currentRuntime;
		/// <summary>
		/// Library folders of the form "curso" + code + "/" + lib whose remote index CRC has been
		/// checked for the current lesson. Keeping them here means CheckIfLibraryIndexIsUpToDate
		/// contacts the server once per folder per lesson.
		/// </summary>
		private List<string> checkedLibraries;
		/// <summary>
		/// Relative paths known to exist locally. They are pushed into the page's
		/// Content.localFiles on "initializecontent", and "downloadtext" checks this list before
		/// reading a file from disk.
		/// </summary>
		private List<string> availableFiles;
		/// <summary>
		/// Cache of the last lib.idx read by CheckIfFileIsUpToDate. It is re-read only when
		/// currentLibName changes, and DownloadRuntimeFiles clears the name to force a fresh read.
		/// </summary>
		private IList<string> currentLibFiles;
		private string currentLibName;
		private AudioPlayer audioPlayer ;
		private AudioRecorder audioRecorder;
		/// <summary>
		/// Recording kept by "stoprecordingaudio" when isEmail is present. A later "sendemail" puts
		/// it in place of the {EMAILAUDIO} placeholder and then clears it.
		/// </summary>
		private string audioDataBase64 = string.Empty;
		/// <summary>
		/// Created stopped (due and period -1). The play commands start it at 50 ms to push the
		/// playback position into the page, and AudioPlayerEnded and "stopaudio" stop it again.
		/// </summary>
		private Timer audioTimer;
		/// <summary>
		/// Tells AudioPlayerEnded which page callback to call. It also lets a new play command
		/// report the end of a recorded playback before starting other audio.
		/// </summary>
		private bool playingRecordedAudio;
		/// <summary>
		/// Auto-reset event set by the WebView client when a load finishes or fails. ReloadPage
		/// polls it.
		/// </summary>
		private EventWaitHandle ewh_Loaded = new EventWaitHandle(false, EventResetMode.AutoReset);
		/// <summary>
		/// Serialises ExecuteScriptRetCode calls, because every call shares the single jsResult
		/// slot.
		/// </summary>
		private object lockObj = new object();
		/// <summary>
		/// Manual-reset event set when a lesson's content step ends in downloader mode.
		/// ExecuteBackDownloads waits on it before taking the next lesson from the queue.
		/// </summary>
		private EventWaitHandle ewh_backDownLoad = new EventWaitHandle(false, EventResetMode.ManualReset);
		/// <summary>
		/// Queue whose index 0 is processed next. The list itself is the lock object for every
		/// queue change.
		/// </summary>
		private List<Lesson> lessonsForBackDownload = new List<Lesson>();
		/// <summary>
		/// True while the worker started by ExecuteBackDownloads runs. The worker clears it under
		/// the queue lock when it finds the queue empty.
		/// </summary>
		private bool backDownload;
		/// <summary>
		/// Set only by the first LoadFinished after ReloadPage resets it. ExecuteLesson uses it to
		/// tell a successful load from a load error.
		/// </summary>
		private bool pageLoaded;
		/// <summary>
		/// True once settings were injected in non-downloader mode. It gates pushing up-to-date
		/// files to the page and makes SetLessonProgress save once per load on exit.
		/// </summary>
		private bool lessonPageLoaded;
		/// <summary>
		/// Sent to the page as SynolorHtmlCourse.capitulo only when it is greater than zero.
		/// </summary>
		private int chapter;
		private string extraparams;
		/// <summary>
		/// Whole seconds since DateTime ticks zero, taken at lesson start and at each progress
		/// save. SetLessonProgress adds only the time elapsed since this mark to TotalTime.
		/// </summary>
		private long lastSessionTime;
		/// <summary>
		/// When true, the instance loads downloader.htm, refuses ExecuteLesson, hides the progress
		/// UI and hands files it cannot finish to the background downloader.
		/// </summary>
		private bool downloader;
		/// <summary>
		/// Builds and configures the WebView from MainView._this, so that activity must exist
		/// before construction. The page is not loaded here; ReloadPage does that.
		/// </summary>
		internal LessonPage(bool downloader = false)
		{
			this.downloader = downloader;
			pageLoaded = false;
			lessonPageLoaded = false;
			this.webView = new WebView(MainView._this);
			this.webView.SetBackgroundColor(Color.White);
			string userAgent = this.webView.Settings.UserAgentString;
			// The app product and version string is appended to the default user agent, so pages
			// and servers receive it on every request.
			this.webView.Settings.UserAgentString = userAgent + " " + Program.APP_PRODUCT_VER;
			this.webView.Settings.JavaScriptEnabled = true;
			this.webView.Settings.DomStorageEnabled = true;
			this.webView.Settings.DatabaseEnabled = false;
			this.webView.Settings.AllowContentAccess = true;
			this.webView.Settings.AllowFileAccess = true;
			this.webView.Settings.SetSupportZoom(true);
			this.webView.Settings.BuiltInZoomControls = true;
			this.webView.Settings.DisplayZoomControls = false;
			// AllowUniversalAccessFromFileURLs needs Jelly Bean, and
			// MediaPlaybackRequiresUserGesture needs Jelly Bean MR1, so both are set behind SDK
			// checks.
			if (Build.VERSION.SdkInt >= BuildVersionCodes.Jellybean)
			{
				this.webView.Settings.AllowUniversalAccessFromFileURLs = false;
				if (Build.VERSION.SdkInt >= BuildVersionCodes.JellybeanMr1)
				{
					// Lets the lesson start audio or video from script without a user tap.
					this.webView.Settings.MediaPlaybackRequiresUserGesture = false;
				}
			}
			this.webView.Settings.CacheMode = CacheModes.NoCache;
			this.webView.Settings.LoadWithOverviewMode = true;
			this.webView.Settings.UseWideViewPort = true;
			this.webView.FocusableInTouchMode = true;
			this.webView.Focusable = true;
			this.webView.HapticFeedbackEnabled = false;
			this.webView.Clickable = false;
			this.webView.SetWebChromeClient(new WChromeClient());
			WViewClient wvc = new WViewClient();
			// Only the first finished load after ReloadPage clears pageLoaded sets the flag and
			// the event. Further LoadFinished events for the same page change nothing.
			wvc.LoadFinished += new EventHandler((sender, e) =>
				{
					if(!pageLoaded)
					{
						pageLoaded = true;	
						ewh_Loaded.Set();
					}
				});
			// An error signals the event but leaves pageLoaded false. ReloadPage then stops
			// waiting, and ExecuteLesson sees the failure.
			wvc.LoadError += new EventHandler((sender, e) =>
				{
					ewh_Loaded.Set();
				});
			this.webView.SetWebViewClient(wvc);
			// Exposes the bridge to the page as window.AndroidGateway. The page calls
			// jsReturnString and jsCommandString on it.
			this.webView.AddJavascriptInterface(new JavascriptGateway(this), "AndroidGateway");
			this.backDownload = false;
			this.currentLesson = null;
			this.chapter = 0;
			this.extraparams = null;
			this.checkedLibraries = new List<string>();
			this.availableFiles = new List<string>();
		}
		internal Android.Webkit.WebView WebView
		{
			get{ return this.webView;}
		}
		/// <summary>
		/// Stops the position timer and tells the page which kind of playback ended: the recorder
		/// callback for recorded audio, otherwise SoundEnded. It is raised by the player's end
		/// event and called directly before other audio starts.
		/// </summary>
		private void AudioPlayerEnded()
		{
			this.audioTimer.Change(-1, -1);
			if(this.playingRecordedAudio == true)
			{
				this.playingRecordedAudio = false;
				this.ExecuteScript("Flujo.AudioRecorder_ReproduccionTerminada();");
			}
			else
			{
				this.ExecuteScript("Flujo.audioPlayer.SoundEnded();");
			}
		}
		/// <summary>
		/// Timer callback on a pool thread. It writes the player's CurrentPosition into
		/// Flujo.audioPlayer.currentTime only while audio is playing.
		/// </summary>
		private void AudioTimerOnTick(Object obj)
		{
			if(!(this.audioPlayer == null))
			{
				long currentPosition = this.audioPlayer.CurrentPosition;
				if(this.audioPlayer.IsPlaying)
				{
					this.ExecuteScript("Flujo.audioPlayer.currentTime=" + currentPosition + ";");
				}
			}
		}
		/// <summary>
		/// Disposes the previous objects first, so running a lesson again replaces them. The timer
		/// is created outside the try, so it exists afterwards. A failed player or recorder
		/// constructor is swallowed and leaves that field null, and the command handlers check for
		/// null before use.
		/// </summary>
		internal void InitMediaObjects()
        {
			this.CloseMediaObjects();
			this.audioTimer = new Timer(new TimerCallback(this.AudioTimerOnTick), null, -1, -1);
			try
			{
				this.audioPlayer = new AudioPlayer();
				this.audioPlayer.AudioPlayerEnded += new EventHandler((sender, args)=>
					{
						AudioPlayerEnded();
					});
			}
			catch{}
			try
			{
				this.audioRecorder = new AudioRecorder();
			}
			catch{}
        }

		/// <summary>
		/// Disposes the timer, player and recorder, then nulls each field so later commands treat
		/// them as absent. ExitLesson and InitMediaObjects call this.
		/// </summary>
		internal void CloseMediaObjects()
		{
			try
			{
				if(this.audioTimer != null) this.audioTimer.Dispose();
				this.audioTimer = null;
				if(this.audioPlayer != null) this.audioPlayer.Dispose();
				this.audioPlayer = null;
				if(this.audioRecorder != null) this.audioRecorder.Dispose();
				this.audioRecorder = null;
			}
			catch{}
		}

		/// <summary>
		/// Stops the timer, playback and recording but keeps the objects. StopRecording gets false
		/// here, while "stoprecordingaudio" passes true and then reads the recorded data.
		/// </summary>
		internal void StopMediaObjects()
        {
			try
			{
				if(this.audioTimer != null)	this.audioTimer.Change(-1, -1);
				if(this.audioPlayer != null) this.audioPlayer.Stop ();
				if (this.audioRecorder != null) this.audioRecorder.StopRecording(false);
			}
			catch{}
        }

		/// <summary>
		/// Loads launcher.htm, or downloader.htm for a downloader instance, from the "data" folder
		/// under the app data directory. LoadUrl runs on the main thread, and the calling thread
		/// blocks until that page signals.
		/// </summary>
		internal void ReloadPage()
		{
			try
			{
				// The wait ends when the main-thread action has finished and ewh_Loaded is set, or
				// when LoadUrl threw. The ok flag keeps a signal that arrives before the action
				// ran from ending the wait early.
				bool ok = false, failed = false;
				this.pageLoaded = false;
				MainView._this.InvokeOnMainThread(() =>
					{
						try
						{
							string page = "launcher.htm";
							if(this.downloader) page = "downloader.htm";
							// The event is reset on the main thread just before LoadUrl, so a
							// signal left over from an earlier load is discarded.
							this.ewh_Loaded.Reset();
							string uri = "file://" + Path.Combine(Program.GetDirectoryAppData(true), "data" + Path.DirectorySeparatorChar + page);
							this.webView.LoadUrl(uri);
						}
						catch(Exception ex)
						{
							Logging.LogEvent.Log.Error("Load page error: " + ex.Message);
							failed = true;
							return;
						}
						ok = true;
					});
				while((!this.ewh_Loaded.WaitOne(0) || !ok) && !failed) Thread.Sleep(10);
			}
			catch{}
		}
		/// <summary>
		/// Wraps the expression so its value is turned into a string, any JavaScript error becomes
		/// '', and the result is passed back through AndroidGateway.jsReturnString. The method then
		/// polls jsResult. For example, "MobileGateway.GetNextCommand();" becomes
		/// "ret=''+MobileGateway.GetNextCommand(); }" inside the wrapper, so the script must be a
		/// single expression. It returns only after the page has answered.
		/// </summary>
		private string ExecuteScriptRetCode(string script)
		{
			string ret = string.Empty;
			lock(this.lockObj)
			{
				try
				{
					// Cleared before evaluating, so the poll below waits for this call's answer
					// and not a value left by an earlier call.
					this.jsResult = null;
					string jscript = "(function() { var ret=''; try { ret=''+" + script + " } catch (e) { } AndroidGateway.jsReturnString(ret); })()";
					MainView._this.InvokeOnMainThread(() =>
						{
							if (Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat)
							{
								this.webView.EvaluateJavascript(jscript, null);
							}
							else
							{
								this.webView.LoadUrl("javascript: " + jscript);
							}
						});
					while (this.jsResult == null) Thread.Sleep (10);
					ret = this.jsResult;
				}
				catch(Exception ex)
				{
					Logging.LogEvent.Log.Error("ExecuteScript error: " + ex.Message);
				}
			}
			return ret;
		}
		/// <summary>
		/// Queues the script on the main thread and returns at once without waiting for it to run.
		/// KitKat and later use EvaluateJavascript; older versions load a javascript: URL.
		/// </summary>
		internal void ExecuteScript(string script)
		{
			MainView._this.InvokeOnMainThread(() =>
				{
					try
					{
						if (Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat)
						{
							this.webView.EvaluateJavascript(script, null);
						}
						else
						{
							this.webView.LoadUrl("javascript: " + script);
						}
					}
					catch(Exception ex)
					{
						Logging.LogEvent.Log.Error("ExecuteScript error: " + ex.Message);
					}
				});
		}
		/// <summary>
		/// Single throws when no record or more than one record has this version. The exception is
		/// swallowed either way, and a new record with the version is added to the table.
		/// </summary>
		private Runtime GetOrCreateRuntime(int runtimeVersion)
		{
			Runtime runtime = null;
			WinDatabase.Table<Runtime> tableRuntime = MainView._this.Mdb.TableRuntime;
			try
			{
				if(tableRuntime.Count > 0)
				{
					runtime = tableRuntime.Where(s => s.Version == runtimeVersion).Single();
				}
			}
			catch{}
			if (runtime == null)
			{
				runtime = new Runtime();
				runtime.Version = (short)runtimeVersion;
				tableRuntime.AddItem(runtime);
			}
			return runtime;
		}
		/// <summary>
		/// With alternative set, swaps the first six characters between the two fixed prefixes and
		/// keeps the rest; for example, "510309XY" becomes "570380XY". A code with any other prefix
		/// has no alternative, so the method returns null.
		/// </summary>
		private string GetCourseBaseCode(bool alternative = false)
		{
			string code = currentLesson.CourseBase;
			if(alternative)
			{
				code = null;
				if(currentLesson.CourseBase.StartsWith("510309"))
				{
					code = "570380" + currentLesson.CourseBase.Substring(6);
				}
				else if(currentLesson.CourseBase.StartsWith("570380"))
				{
					code = "510309" + currentLesson.CourseBase.Substring(6);
				}
			}
			return code;
		}
		/// <summary>
		/// Same lookup-or-create pattern as GetOrCreateRuntime, keyed on Code. When the code is
		/// missing, a new CourseBase with that code is added to the table.
		/// </summary>
		private CourseBase GetCourseBaseFromCode(string code)
		{
			CourseBase courseBase = null;
			WinDatabase.Table<CourseBase> tableCourseBase = MainView._this.Mdb.TableCourseBase;
			try
			{
				if(tableCourseBase.Count > 0)
				{
					courseBase = tableCourseBase.Where(s => s.Code == code).Single();
				}
			}
			catch{}
			if (courseBase == null)
			{
				courseBase = new CourseBase();
				courseBase.Code = code;
				tableCourseBase.AddItem(courseBase);
			}
			return courseBase;
		}
		/// <summary>
		/// Starts a lesson in the foreground. Runtime 6 or 11 maps to runtime version 11; every
		/// other value maps to 13. When offline, the runtime and manifests must already be on disk;
		/// when online, DownloadRuntimeFiles must succeed. Otherwise FormConnection is shown: false
		/// gives up, true retries the check. The method then reloads the page, creates the media
		/// objects and injects the lesson, and returns true only when every step was reached.
		/// </summary>
		internal bool ExecuteLesson(Lesson lesson, int chapter, string extraparams="")
		{
			bool ok = false;
			// Downloader instances never run a lesson in the foreground.
			if(this.downloader) return ok;
			if (lesson == null) return ok;
			this.currentLesson = lesson;
			try
			{
				this.chapter = chapter;
				this.extraparams = extraparams;
				this.lessonPageLoaded = false;
				// New lists for each lesson, so files confirmed for a previous lesson are not
				// advertised to this one.
				this.checkedLibraries = new List<string>();
				this.availableFiles = new List<string>();
				short runtimeVersion = 13;
				if (this.currentLesson.Runtime == 6 || this.currentLesson.Runtime == 11) runtimeVersion = 11;
				this.currentRuntime = this.GetOrCreateRuntime(runtimeVersion);
				while(true)
				{
					if(NetworkInfo.GetNetWorkStatus() == NetworkStatus.Offline)
					{
						if(!this.IsRuntimeAvailable())
						{
							if(!MainView._this.FormConnection(null)) return ok;
							continue;
						}
					}
					else if(!this.DownloadRuntimeFiles())
					{
						if(!MainView._this.FormConnection(null)) return ok;
						continue;
					}
					break;
				}
				this.ReloadPage();
				// An error loading the page leaves pageLoaded false, and the lesson is not
				// started.
				if(!this.pageLoaded) return ok;
				this.InitMediaObjects();
				this.InitializeLesson();
				ok = true;
			}
			catch(Exception ex)
			{
				Logging.LogEvent.Log.Error("ExecuteLesson error: " + ex.Message);
			}
			return ok;
		}
		/// <summary>
		/// Puts the lesson at the front of the queue unless Contains already finds it. The worker
		/// is started only when it is not already running, and the page is reloaded while the queue
		/// lock is held, so other queue operations wait for that load.
		/// </summary>
		internal void AddLessonForBackDownload(Lesson lesson)
		{
			lock(this.lessonsForBackDownload)
			{
				if(!this.lessonsForBackDownload.Contains(lesson))
				{
					this.lessonsForBackDownload.Insert(0, lesson);
				}
				if(this.lessonsForBackDownload.Count > 0 && !this.backDownload)
				{
					ReloadPage();
					Thread.Sleep(100);
					this.backDownload = true;
					this.ExecuteBackDownloads();
				}
			}
		}
		/// <summary>
		/// An empty courseBase clears the whole queue. An empty lessonBase removes every lesson of
		/// that course. A lesson the worker has already taken off the queue is not affected.
		/// </summary>
		internal void RemoveLessonForBackDownload(string courseBase, string lessonBase)
		{
			lock(this.lessonsForBackDownload)
			{
				if(string.IsNullOrEmpty(courseBase))
				{
					this.lessonsForBackDownload.Clear();
				}
				else
				{
					// After RemoveAt, i-- keeps the index on the element that moved into the freed
					// slot.
					for(int i=0; i<this.lessonsForBackDownload.Count; i++)
					{
						Lesson lesson = this.lessonsForBackDownload[i];
						if(lesson.CourseBase == courseBase)
						{
							if(lesson.LessonBase == lessonBase || string.IsNullOrEmpty(lessonBase))
							{
								this.lessonsForBackDownload.RemoveAt(i);
								i--;
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Moves the first matching lesson to the head of the queue. The search starts at 1 because
		/// index 0 is already first.
		/// </summary>
		internal void SetFirstLessonForBackDownload(string courseBase, string lessonBase)
		{
			lock(this.lessonsForBackDownload)
			{
				for(int i=1; i<this.lessonsForBackDownload.Count; i++)
				{
					Lesson lesson = this.lessonsForBackDownload[i];
					if(lesson.CourseBase == courseBase && lesson.LessonBase == lessonBase)
					{
						this.lessonsForBackDownload.RemoveAt(i);
						this.lessonsForBackDownload.Insert(0, lesson);
						break;
					}
				}
			}
		}
		/// <summary>
		/// Worker loop that takes the head of the queue under the lock and processes it. When the
		/// queue is empty, it clears backDownload inside the same lock AddLessonForBackDownload
		/// uses, so a lesson added at that moment starts a new worker. Each lesson repeats
		/// ExecuteLesson's setup against the already loaded downloader page, then waits until its
		/// content step signals ewh_backDownLoad.
		/// </summary>
		private void ExecuteBackDownloads()
		{
			Task.Factory.StartNew(() =>
				{
					while(this.backDownload)
					{
						Lesson lesson = null;
						lock(this.lessonsForBackDownload)
						{
							if(this.lessonsForBackDownload.Count > 0)
							{
								lesson = this.lessonsForBackDownload[0];
								this.lessonsForBackDownload.RemoveAt(0);
							}
							else
							{
								this.backDownload = false;
								break;
							}
						}
						if(lesson != null)
						{
							string courseBase = lesson.CourseBase;
							// Group ids have the form code + "-" + lessonBase, for example
							// "12345678-7". This is also the name of the placeholder entry that
							// RemoveTempDownloadFile deletes.
							string groupId = courseBase + "-" + lesson.LessonBase;
							bool canceledGroup = MainView._this.BackDownloader.IsCanceledGroup(groupId);
							string altCourseBase = string.Empty;
							string groupAltId = string.Empty;
							if(courseBase.StartsWith("510309"))
							{
								altCourseBase = "570380" + courseBase.Substring(6);
							}
							else if(courseBase.StartsWith("570380"))
							{
								altCourseBase = "510309" + courseBase.Substring(6);
							}
							// A lesson counts as cancelled when the group of its own course or of
							// the alternative course is cancelled.
							if(!string.IsNullOrEmpty(altCourseBase))
							{
								groupAltId = altCourseBase + "-" + lesson.LessonBase;
								if(!canceledGroup)
								{
									canceledGroup = MainView._this.BackDownloader.IsCanceledGroup(groupAltId);
								}
							}
							if(NetworkInfo.GetNetWorkStatus () != NetworkStatus.Offline && !canceledGroup)
							{
								// A wake lock is held while this lesson downloads and is released
								// afterwards.
								LockScreen(true);
								this.currentLesson = lesson;
								try
								{
									this.extraparams = lesson.Parameters;
									this.checkedLibraries = new List<string>();
									this.availableFiles = new List<string>();
									short runtimeVersion = 13;
									if (this.currentLesson.Runtime == 6 || this.currentLesson.Runtime == 11) runtimeVersion = 11;
									this.currentRuntime = this.GetOrCreateRuntime(runtimeVersion);
									bool ok = this.DownloadRuntimeFiles();
									if(ok)
									{
										// Reset before InitializeLesson, so the wait only sees
										// this lesson's signal, which SetFilesToDownload or
										// DownloadContentFiles sets. When DownloadRuntimeFiles
										// fails, the lesson is skipped without waiting.
										this.ewh_backDownLoad.Reset();
										this.InitializeLesson();
										while(!this.ewh_backDownLoad.WaitOne(0)) Thread.Sleep(10);
									}
								}
								catch(Exception ex)
								{
									Logging.LogEvent.Log.Error("ExecuteBackDownloads error: " + ex.Message);
								}
								LockScreen(false);
							}
							// Placeholder entries are removed whether the lesson was downloaded,
							// skipped offline or cancelled.
							this.RemoveTempDownloadFile(courseBase, lesson.LessonBase);
							if(!string.IsNullOrEmpty(altCourseBase))
							{
								this.RemoveTempDownloadFile(altCourseBase, lesson.LessonBase);
							}
						}
						Thread.Sleep(10);
					}
				});
		}
		/// <summary>
		/// Injects the lesson settings into the loaded page and loads caecourse.js from the runtime
		/// folder. The page then sends commands such as "initializecontent" and "flujostartok" back
		/// through jsCommandString.
		/// </summary>
		private void InitializeLesson()
		{
			if (this.currentLesson == null) return;
			if (Build.VERSION.SdkInt < BuildVersionCodes.Kitkat)
			{
				// In Android < 4.4 with WebView loaded from local files localStorage fails always. Data must be saved in the index
				this.ExecuteScript("localStorage.setItem=SetItemDataStorage; window.SetDataStorage('" + Text.jsStringEncode(Settings.GetData()) + "');");
			}
			// Gives the page the local file root, the app data "data" folder, to resolve videos
			// against.
			this.ExecuteScript("SynolorHtmlCourse.ruta_videos_local='file://" + Program.GetDirectoryAppData(true) + "/data/';");
			if(Program.SLOWHARDWARE)
			{
				this.ExecuteScript("window.CAEWAY_SLOWHARDWARE=true;");
			}
			string userId = string.Empty;
			if (MainView._this.Account.UserId != null) userId = Text.jsStringEncode(MainView._this.Account.UserId);
			string userFullName = string.Empty;
			if (MainView._this.Account.UserFullName != null) userFullName = Text.jsStringEncode(MainView._this.Account.UserFullName);
			string userLang = string.Empty;
			string title = "Zalnotor";
			try
			{
				// Parameters is parsed as a query string. TITULO replaces the default title after
				// JavaScript string encoding; ukusa is copied as it stands.
				if(!string.IsNullOrEmpty(this.currentLesson.Parameters))
				{
					Dictionary<string, string> query = Text.ParseQueryString(this.currentLesson.Parameters);
					if(query.ContainsKey("TITULO"))
					{
						title = Text.jsStringEncode(query["TITULO"]);
					}
					if(query.ContainsKey("ukusa"))
					{
						userLang = query["ukusa"];
					}
				}
			}
			catch{}
			string lessonLocation = Text.jsStringEncode(currentLesson.LessonLocation);
			// LastAccess and lastSessionTime both get the start time in whole seconds.
			// SetLessonProgress measures the session and total times from these two values.
			currentLesson.LastAccess = this.lastSessionTime = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;
			// For example, chapter 3 adds "SynolorHtmlCourse.capitulo = 3;" and chapter 0 adds
			// nothing.
			string strChapter = this.chapter > 0 ? "SynolorHtmlCourse.capitulo = " + this.chapter + ";\r\n" : string.Empty;
			// Enrolment id, lesson_base, course_base, course and lesson are written without
			// quotes, so the page receives them as JavaScript number literals. The text fields are
			// quoted and encoded.
			string script = "" +
				"SynolorHtmlCourse.runtime_path = 'runtimes/runtime" + this.currentRuntime.Version + "/';\r\n" +
				"SynolorHtmlCourse.course_path = 'curso" + currentLesson.CourseBase + "/';\r\n" +
					"SynolorHtmlCourse.host = '" + Text.jsStringEncode(this.currentLesson.Host) + "';\r\n" +
					"SynolorHtmlCourse.course_title = '" + title + "';\r\n" +
					"SynolorHtmlCourse.enrolment_id = " + this.currentLesson.EnrolmentId + ";\r\n" +
					"SynolorHtmlCourse.lesson_base = " + this.currentLesson.LessonBase + ";\r\n" +
					"SynolorHtmlCourse.course_base = " + this.currentLesson.CourseBase + ";\r\n" +
					"SynolorHtmlCourse.user_id = '" + userId + "';\r\n" +
					"SynolorHtmlCourse.user_name = '" + userFullName + "';\r\n" +
					"SynolorHtmlCourse.lesson_location = '" + lessonLocation + "';\r\n" +
					"SynolorHtmlCourse.course = " + this.currentLesson.Course + ";\r\n" +
					"SynolorHtmlCourse.lesson = " + this.currentLesson.LessonNumber + ";\r\n" +
					strChapter +
					"SynolorHtmlCourse.runningMobile = true;\r\n" +
					"SynolorHtmlCourse.runningWindowsApp = true;\r\n";
			if(!string.IsNullOrEmpty(userLang))
			{
				script += "SynolorHtmlCourse.ukusa = '" + userLang + "';\r\n";
			}
			if(!string.IsNullOrEmpty(this.extraparams))
			{
				script += "SynolorHtmlCourse.extraparams = '" + Text.jsStringEncode(this.extraparams) + "';\r\n";
			}
			// The content provider path is sent only when cncp_server is set and the first remote
			// courses path contains it.
			if(!string.IsNullOrEmpty(Program.cncp_server) && Program.REMOTE_COURSESPATH[0].Contains(Program.cncp_server))
			{
				script += "SynolorHtmlCourse.synolor_content_provider_path = '" + Program.cncp_server + "';\r\n";
			}
			script += "LoadScript(SynolorHtmlCourse.runtime_path + 'caecourse.js', true);";
			this.ExecuteScript(script);
			// Downloader pages get no wake lock here, and lessonPageLoaded stays false for them.
			if(!this.downloader)
			{
				this.lessonPageLoaded = true;
				LockScreen(true);
			}
		}
		/// <summary>
		/// Closes media and releases the wake lock. A lesson whose CourseActivityId is -1 only
		/// clears RunningLesson; every other case is passed to LmsPage.ExitLesson and
		/// MainView.ExitLesson.
		/// </summary>
		internal void ExitLesson()
		{
			this.CloseMediaObjects();
			LockScreen(false);
			if (this.currentLesson != null && this.currentLesson.CourseActivityId == -1)
			{
				MainView._this.RunningLesson = false;
			}
			else
			{
				MainView._this.LmsPage.ExitLesson(this.currentLesson);
				MainView._this.ExitLesson(this.currentLesson);
			}
		}
		/// <summary>
		/// Offline check that the runtime and lesson manifests exist on disk, adding each found
		/// file to availableFiles. runtime.idx lists one file per line as "path,crc". For example,
		/// "js/a.js,1f" under runtime 13 requires data/runtimes/runtime13/js/a.js. The first
		/// missing required file makes the result false.
		/// </summary>
		private bool IsRuntimeAvailable()
		{
			bool ok = true;
			string runtimePath = "data" + Path.DirectorySeparatorChar + "runtimes" + Path.DirectorySeparatorChar + "runtime" + this.currentRuntime.Version + Path.DirectorySeparatorChar;
			string localFilePath = runtimePath + "runtime.idx";
			bool fileExists = FIO.FileExists(localFilePath);
			if(fileExists)
			{
				IList<string> lines = FIO.GetLinesFromFile(localFilePath);
				foreach(string l in lines)
				{
					string[] fileData = l.Split(',');
					string path = fileData[0].Trim();
					// A line with an empty path, or whose second field is exactly "-1", is not
					// required. A line without a comma is required.
					if(!string.IsNullOrEmpty(path) && (fileData.Length < 2 || fileData[1].Trim() != "-1"))
					{
						localFilePath = runtimePath + path.Replace("/", string.Empty + Path.DirectorySeparatorChar);
						fileExists = FIO.FileExists(localFilePath);
						if(!fileExists)
						{
							ok = false;
							break;
						}
						this.availableFiles.Add("runtimes/runtime" + this.currentRuntime.Version + "/" + path);
					}
				}
				if(ok)
				{
					string courseBaseCode = this.GetCourseBaseCode(false);
					string courseBaseAltCode = this.GetCourseBaseCode(true);
					List<string> courseFiles = new List<string>();
					// For runtime 11, curso.xml for the main code must exist. The lesson file is
					// the entry at index LessonBase-1 in it, so "3" selects files[2]. The grammar
					// file path uses the first six code characters plus "05"; for example, code
					// "12345678" gives "curso12345605/gramatica.paq/gramatica.xml".
					if(this.currentRuntime.Version == 11)
					{
						string courseLesson = "curso" + courseBaseCode + "/curso.paq/curso.xml";
						localFilePath = "data" + Path.DirectorySeparatorChar + courseLesson.Replace("/", string.Empty + Path.DirectorySeparatorChar);
						fileExists = FIO.FileExists(localFilePath);
						if(fileExists)
						{
							this.availableFiles.Add(courseLesson);
							// A non-numeric LessonBase makes int.Parse throw; ExecuteLesson
							// catches it and returns false.
							int lessonBase = int.Parse(this.currentLesson.LessonBase) - 1;
							List<string> files = this.GetCourseLessonFiles(courseLesson);
							if(files.Count > lessonBase)
							{
								courseFiles.Add("curso" + courseBaseCode + "/curso.paq/" + files[lessonBase]);
							}
							courseFiles.Add("curso" + courseBaseCode.Substring(0, 6) + "05/gramatica.paq/gramatica.xml");
							if(!string.IsNullOrEmpty(courseBaseAltCode))
							{
								courseLesson = "curso" + courseBaseAltCode + "/curso.paq/curso.xml";
								localFilePath = "data" + Path.DirectorySeparatorChar + courseLesson.Replace("/", string.Empty + Path.DirectorySeparatorChar);
								fileExists = FIO.FileExists(localFilePath);
								// A missing alternative curso.xml is tolerated; only the main one
								// is required.
								if(fileExists)
								{
									this.availableFiles.Add(courseLesson);
									lessonBase = int.Parse(this.currentLesson.LessonBase) - 1;
									files = this.GetCourseLessonFiles(courseLesson);
									if(files.Count > lessonBase)
									{
										courseFiles.Add("curso" + courseBaseAltCode + "/curso.paq/" + files[lessonBase]);
									}
									courseFiles.Add("curso" + courseBaseAltCode.Substring(0, 6) + "05/gramatica.paq/gramatica.xml");
								}
							}
						}
						else
						{
							ok = false;
						}
					}
					else
					{
						// Other runtime versions need only the lesson's caemanifest.xml in its
						// ".paq" folder.
						courseFiles.Add("curso" + courseBaseCode + "/" + this.currentLesson.LessonBase + ".paq/caemanifest.xml"); 
						if(!string.IsNullOrEmpty(courseBaseAltCode))
						{
							courseFiles.Add("curso" + courseBaseAltCode + "/" + this.currentLesson.LessonBase + ".paq/caemanifest.xml");
						}
					}
					if(ok)
					{
						foreach(string c in courseFiles)
						{
							localFilePath = "data" + Path.DirectorySeparatorChar + c.Replace("/", string.Empty + Path.DirectorySeparatorChar);
							fileExists = FIO.FileExists(localFilePath);
							if(!fileExists)
							{
								// Missing files under the alternative course are skipped; only a
								// missing main-course file makes the lesson unavailable.
								if(!string.IsNullOrEmpty(courseBaseAltCode) && localFilePath.Contains("curso" + courseBaseAltCode))
								{
									continue;
								}
								ok = false;
								break;
							}
							this.availableFiles.Add(c);
						}
					}
				}
			}
			else
			{
				ok = false;
			}
			return ok;
		}
		/// <summary>
		/// Returns the "fichero" attribute of every Leccion element, lowercased and in document
		/// order, so index LessonBase-1 selects a lesson. Accented element and attribute names are
		/// first replaced with unaccented ones, so both spellings parse the same. A read or parse
		/// error returns the list as far as it was built, which is empty when parsing failed.
		/// </summary>
		private List<string> GetCourseLessonFiles(string courseFile)
		{
			List<string> files = new List<string>();
			try
			{
				string filePath = "data" + Path.DirectorySeparatorChar + courseFile.Replace("/", string.Empty + Path.DirectorySeparatorChar);
				string str = FIO.ReadFileIntoString(filePath);
				str = str.Replace("título=", "titulo=").Replace("<Módulo", "<Modulo").Replace("</Módulo", "</Modulo").Replace("<Lección", "<Leccion").Replace("</Lección", "</Leccion");
				XDocument document = XDocument.Parse(str);
				if(!(document == null) && document.Root.Name == "Curso")
				{
					IEnumerable<XElement> lessons = document.Root.Descendants("Leccion");
					foreach(XElement lesson in lessons)
					{
						files.Add(lesson.Attribute("fichero").Value.ToLower());
					}
				}
			}
			catch(Exception ex)
			{
				Logging.LogEvent.Log.Error("GetCourseLessonFiles (" + courseFile + ") error: " + ex.Message);
			}
			return files;
		}
		/// <summary>
		/// Runs on a task but blocks on Result, so for the caller this is a synchronous call. It
		/// downloads runtime.idx, works out which runtime and course files are stale, downloads
		/// them together, records their CRCs and saves the tables once. It returns false when the
		/// index cannot be fetched, the user cancels or any file fails.
		/// </summary>
		private bool DownloadRuntimeFiles()
        {
			Task<bool> ret = Task.Factory.StartNew<bool>(() =>
				{
					bool dOk = false;
					try
					{
						if(!this.downloader)
						{
							MainView._this.Progress.SetTextAction("CheckingContentKey");
							MainView._this.Progress.Show(false);
						}
						string[] fileData;
						string f, crc;
						string runtimePath = "runtimes/runtime" + this.currentRuntime.Version + "/";
						// If runtime.idx cannot be downloaded, dOk stays false and nothing else is
						// attempted.
						if(ContentDownloader.Download(runtimePath + "runtime.idx"))
						{
							List<string> runtimeFilesToDownload = ContentDownloader.GetRuntimeFilesToDownload("runtime.idx", this.currentRuntime);
							List<string> contentFiles = new List<string>();
							// Clearing the cached library name makes CheckIfFileIsUpToDate re-read
							// lib.idx.
							this.currentLibName = string.Empty;
							string courseBaseCode = this.GetCourseBaseCode(false);
							string courseBaseAltCode = this.GetCourseBaseCode(true);
							List<string> cFiles = new List<string>();
							if(this.currentRuntime.Version == 11)
							{
								cFiles.Add("curso" + courseBaseCode + "/curso.paq/curso.xml");
								if(!string.IsNullOrEmpty(courseBaseAltCode))
								{
									cFiles.Add("curso" + courseBaseAltCode + "/curso.paq/curso.xml");
								}
								// For runtime 11, stale curso.xml files are downloaded one by one
								// first, because the lesson file names are read from them.
								contentFiles = this.GetContentFilesToDownload(cFiles);
								if(contentFiles.Count > 0)
								{
									foreach(string c in contentFiles)
									{
										fileData = c.Split(',');
										f = fileData[0];
										crc = fileData[1];
										if(ContentDownloader.Download(f))
										{
											this.AddOrUpdateContentFile(f, crc);
											this.availableFiles.Add(f);
										}
									}
								}
								contentFiles.Clear();
								foreach(string c in cFiles)
								{
									contentFiles.Add(c);
								}
								cFiles.Clear();
								int lessonBase = int.Parse(this.currentLesson.LessonBase) - 1;
								foreach(string c in contentFiles)
								{
									string filePath = "data" + Path.DirectorySeparatorChar + c.Replace("/", string.Empty + Path.DirectorySeparatorChar);
									if(FIO.FileExists(filePath))
									{
										List<string> files = this.GetCourseLessonFiles(c);
										if(files.Count > lessonBase)
										{
											// IndexOf("/", 14) finds the slash after the library
											// folder, so "curso12345678/curso.paq/curso.xml" gives
											// "curso12345678/curso.paq".
											string courseFilesFolder = c.Substring(0, c.IndexOf("/", 14));
											cFiles.Add(courseFilesFolder + "/" + files[lessonBase]);
										}
									}
								}
								cFiles.Add("curso" + courseBaseCode.Substring(0, 6) + "05/gramatica.paq/gramatica.xml");
								if(!string.IsNullOrEmpty(courseBaseAltCode))
								{
									cFiles.Add("curso" + courseBaseAltCode.Substring(0, 6) + "05/gramatica.paq/gramatica.xml");
								}
							}
							else
							{
								cFiles.Add("curso" + courseBaseCode + "/" + this.currentLesson.LessonBase + ".paq/caemanifest.xml");
								if(!string.IsNullOrEmpty(courseBaseAltCode))
								{
									cFiles.Add("curso" + courseBaseAltCode + "/" + this.currentLesson.LessonBase + ".paq/caemanifest.xml");
								}
							}
							// Entries come back as "path,crc" and are split on the comma below.
							contentFiles = this.GetContentFilesToDownload(cFiles);
							dOk = true;
							int totalFiles = runtimeFilesToDownload.Count + contentFiles.Count;
							if(totalFiles > 0)
							{
								if(!this.downloader)
								{
									MainView._this.Progress.SetTextAction("UpdatingContentKey");
									MainView._this.Progress.SetProgress(0, totalFiles);
									MainView._this.Progress.Show(true);
								}
								int i=0;
								DownloadFiles filesToDownload = new DownloadFiles();
								foreach(string r in runtimeFilesToDownload)
								{
									// Every tenth runtime entry sleeps 1 ms before it is queued.
									if(++i % 10 == 0) System.Threading.Thread.Sleep(1);
									if(MainView._this.IsCanceled) break;
									fileData = r.Split(',');	
									f = fileData[0];
									crc = fileData[1];
									filesToDownload.Add(runtimePath + f, crc);
								}
								foreach(string c in contentFiles)
								{
									System.Threading.Thread.Sleep(1);
									if(MainView._this.IsCanceled) break;
									fileData = c.Split(',');
									f = fileData[0];
									crc = fileData[1];
									filesToDownload.Add(f, crc);
								}
								bool oneFileWasDownloaded = false;
								filesToDownload.Start();
								int downloadedCount = 0;
								// Polls for finished files until all of them are counted.
								// Cancellation or any download error ends the loop with false.
								// Runtime files update currentRuntime.RuntimeFiles by their path
								// relative to the runtime folder; content files update the
								// course-base tables without saving.
								while(downloadedCount < totalFiles)
								{
									if(MainView._this.IsCanceled || filesToDownload.IsAnyError)
									{
										dOk = false;
										break;
									}
									DownloadFile file = filesToDownload.GetFirstDownloadedFile(false);
									if(file != null)
									{
										downloadedCount++;
										if(!this.downloader) MainView._this.Progress.SetProgress(downloadedCount, totalFiles);
										crc = file.Version;
										if(file.File.StartsWith(runtimePath))
										{
											// For example, "runtimes/runtime13/js/a.js" is stored
											// as "js/a.js".
											f = file.File.Substring(runtimePath.Length);
											RuntimeFile rf = ContentDownloader.FindRuntimeFileByFileName(f, this.currentRuntime.RuntimeFiles);
											if(rf == null)
											{
												rf = new RuntimeFile();
												rf.Path = f;
												rf.Crc = crc;
												this.currentRuntime.RuntimeFiles.Add(rf);
											}
											else
											{
												rf.Crc = crc;
											}
										}
										else
										{
											this.AddOrUpdateContentFile(file.File, crc, false);
											this.availableFiles.Add(file.File);
										}
										oneFileWasDownloaded = true;
									}
									System.Threading.Thread.Sleep(10);
								}
								if(!this.downloader)
								{
									MainView._this.Progress.SetProgress(totalFiles, totalFiles);
									System.Threading.Thread.Sleep(10);
								}
								// The tables are saved once, and only when at least one file
								// arrived. An error saving the runtime table is ignored.
								if(oneFileWasDownloaded)
								{
									try
									{
										MainView._this.Mdb.TableRuntime.Save();
									}
									catch{}
									MainView._this.Mdb.TableCourseBase.Save();
								}
							}
							else if(!this.downloader)
							{
								// With nothing to download in the foreground, the progress dialog
								// stays up 500 ms before it is hidden.
								System.Threading.Thread.Sleep(500);
							}
						}
					}
					catch(Exception ex)
					{
						Logging.LogEvent.Log.Error("DownloadRuntimeFiles error: " + ex.Message);
						dOk = false;
					}
					if(!this.downloader) MainView._this.Progress.Hide();
					return dOk;
				});
			return ret.Result;
        }
		/// <summary>
		/// Returns null when no single record matches, unless create is set, in which case a new
		/// record is added.
		/// </summary>
		private Downloads GetDownloadsRecord(string course, string lesson, bool create=false)
		{
			Downloads downloads = null;
			WinDatabase.Table<Downloads> tableDownloads = MainView._this.Mdb.TableDownloads;
			try
			{
				if(tableDownloads.Count > 0)
				{
					downloads = tableDownloads.Where(s => s.Course == course && s.Lesson == lesson).Single();
				}
			}
			catch{}
			if(downloads == null && create)
			{
				downloads = new Downloads();
				downloads.Course = course;
				downloads.Lesson = lesson;
				tableDownloads.AddItem(downloads);
			}
			return downloads;
		}
		private DownloadFile GetDownloadFile(List<DownloadFile> backDownloadFiles, string fileName)
		{
			foreach(DownloadFile d in backDownloadFiles)
			{
				if(d.File == fileName)
				{
					return d;
				}
			}
			return null;
		}
		/// <summary>
		/// Removes the placeholder entry named courseBase + "-" + lessonBase that
		/// DownloadContentFiles adds in foreground mode. The table is marked as updated, not saved.
		/// </summary>
		private void RemoveTempDownloadFile(string courseBase, string lessonBase)
		{
			try
			{
				Downloads downloads = this.GetDownloadsRecord(courseBase, lessonBase);
				if(downloads != null)
				{
					DownloadFile downloadFile = this.GetDownloadFile(downloads.DownloadFiles, courseBase + "-" + lessonBase);
					if(downloadFile != null)
					{
						downloads.DownloadFiles.Remove(downloadFile);
						MainView._this.Mdb.TableDownloads.Updated();
					}
				}
			}
			catch{}
		}
		/// <summary>
		/// Starts a task and returns without waiting. It creates the Downloads records for the main
		/// and alternative course and lists every file as done (status 200), then replaces the
		/// stale ones with queued download entries. In the foreground it fills the records per
		/// course, downloads the files itself and pushes each one to the page. In downloader mode
		/// it fills the records and hands unfinished files to BackDownloader. Finally it removes
		/// the placeholders and, in downloader mode, releases ExecuteBackDownloads.
		/// </summary>
		private void DownloadContentFiles(List<string> contentFiles)
		{
			Task.Factory.StartNew(() =>
				{
					string[] fileData;
					string f, crc;
					string courseBaseCode = this.GetCourseBaseCode(false);
					string courseBaseAltCode = this.GetCourseBaseCode(true);
					try
					{
						Downloads downloads = null;
						Downloads downloadsAlt = null;
						List<DownloadFile> backDownloadFiles = new List<DownloadFile>();
						try
						{
							downloads = this.GetDownloadsRecord(courseBaseCode, this.currentLesson.LessonBase, true);
							if(!this.downloader)
							{
								// In the foreground a placeholder entry named after the group is
								// added, and RemoveTempDownloadFile deletes it when the task ends.
								downloads.DownloadFiles.Add(new DownloadFile(courseBaseCode + "-" + this.currentLesson.LessonBase, string.Empty + this.currentLesson.Runtime, 0));
							}
							if(!string.IsNullOrEmpty(courseBaseAltCode))
							{
								downloadsAlt = this.GetDownloadsRecord(courseBaseAltCode, this.currentLesson.LessonBase, true);
								if(!this.downloader)
								{
									downloadsAlt.DownloadFiles.Add(new DownloadFile(courseBaseAltCode + "-" + this.currentLesson.LessonBase, string.Empty + this.currentLesson.Runtime, 0));
								}
							}
							foreach(string c in contentFiles)
							{
								// Every listed file starts as status 200, so files found up to
								// date count as done when the records are rebuilt.
								backDownloadFiles.Add(new DownloadFile(c, string.Empty, 200));
							}
						}
						catch{}
						List<string> contentFilesLocal = this.GetContentFilesToDownload(contentFiles);
						int totalFiles = contentFilesLocal.Count;
						if(totalFiles > 0)
						{
							if(!this.downloader)
							{
								this.ExecuteScript("Content.downloading = true; BarraBotones.MostrarIconoDescargando(true);");
							}
							DownloadFiles filesToDownload = new DownloadFiles();
							foreach(string cf in contentFilesLocal)
							{
								System.Threading.Thread.Sleep(1);
								if(MainView._this.IsCanceled) break;
								fileData = cf.Split(',');
								f = fileData[0];
								crc = fileData[1];
								// A file that needs downloading has its status-200 entry replaced
								// by the queued entry, which carries the download's real status.
								DownloadFile bdf = filesToDownload.Add(f, crc);
								DownloadFile file = this.GetDownloadFile(backDownloadFiles, f);
								if(file != null)
								{
									backDownloadFiles.Remove(file);
								}
								backDownloadFiles.Add(bdf);
							}
							if(!this.downloader && !MainView._this.IsCanceled)
							{
								if(downloads != null)
								{
									// Entries are split between the two records by "curso" plus
									// the first six code characters, for example "curso123456".
									// The two prefixes differ, so a file goes to at most one
									// record.
									string filterCourse = "curso" + courseBaseCode.Substring(0, 6);
									downloads.DownloadFiles.Clear();
									downloads.Version = 1;
									foreach(DownloadFile file in backDownloadFiles)
									{
										if(file.File.StartsWith(filterCourse))
										{
											downloads.DownloadFiles.Add(file);
										}
									}
								}
								if(downloadsAlt != null)
								{
									string filterCourse = "curso" + courseBaseAltCode.Substring(0, 6);
									downloadsAlt.DownloadFiles.Clear();
									downloadsAlt.Version = 1;
									foreach(DownloadFile file in backDownloadFiles)
									{
										if(file.File.StartsWith(filterCourse))
										{
											downloadsAlt.DownloadFiles.Add(file);
										}
									}
								}
								filesToDownload.Start();
								int downloadedCount = 0;
								while(downloadedCount < totalFiles)
								{
									System.Threading.Thread.Sleep(10);
									if(MainView._this.IsCanceled) break;
									DownloadFile file = filesToDownload.GetFirstDownloadedFile(true);
									if(file != null)
									{
										downloadedCount++;
										// Only status 200 files are recorded and pushed to the
										// page. Failed files still count towards totalFiles, so
										// the loop can end.
										if(file.Status == 200)
										{
											crc = file.Version;
											f = file.File;
											this.ExecuteScript("Content.localFiles.push(\"" + f + "\");");
											this.AddOrUpdateContentFile(f, crc, false);
											this.availableFiles.Add(f);
										}
									}
								}
								this.ExecuteScript("Content.downloading = false; BarraBotones.MostrarIconoDescargando(false);");
								MainView._this.Mdb.TableCourseBase.Save();
							}
						}
						if(downloads != null)
						{
							if(this.downloader && !MainView._this.IsCanceled)
							{
								string filterCourse = "curso" + courseBaseCode.Substring(0, 6);
								string groupId = courseBaseCode + "-" + this.currentLesson.LessonBase;
								// The default "curso/" never matches a "curso" + code path.
								// Without an alternative record, every file either matches the
								// main course or is left out.
								string filterCourseAlt = "curso/";
								string groupIdAlt = string.Empty;
								downloads.DownloadFiles.Clear();
								downloads.Version = 1;
								if(downloadsAlt != null)
								{
									filterCourseAlt = "curso" + courseBaseAltCode.Substring(0, 6);
									groupIdAlt = courseBaseAltCode + "-" + this.currentLesson.LessonBase;
									downloadsAlt.DownloadFiles.Clear();
									downloadsAlt.Version = 1;
								}
								foreach(DownloadFile file in backDownloadFiles)
								{
									if(file.File.StartsWith(filterCourse))
									{
										downloads.DownloadFiles.Add(file);
									}
									else if(file.File.StartsWith(filterCourseAlt))
									{
										downloadsAlt.DownloadFiles.Add(file);
									}
								}
								bool canceledGroup = MainView._this.BackDownloader.IsCanceledGroup(groupId);
								if(downloadsAlt != null && !canceledGroup)
								{
									canceledGroup = MainView._this.BackDownloader.IsCanceledGroup(groupIdAlt);
								}
								if(!canceledGroup)
								{
									foreach(DownloadFile file in backDownloadFiles)
									{
										System.Threading.Thread.Sleep(10);
										if(MainView._this.IsCanceled) break;
										// Files already done (200) or with a negative status are
										// not handed over. The rest go to BackDownloader under
										// their course's group id.
										if(file.Status < 0 || file.Status == 200) continue;
										if(file.File.StartsWith(filterCourseAlt))
										{
											MainView._this.BackDownloader.DownloadFile(file, groupIdAlt);
										}
										else
										{
											MainView._this.BackDownloader.DownloadFile(file, groupId);
										}
									}
								}
							}
							MainView._this.Mdb.TableDownloads.Updated();
						}
					}
					catch(Exception ex)
					{
						Logging.LogEvent.Log.Error("DownloadContentFiles error: " + ex.Message);
					}
					this.RemoveTempDownloadFile(courseBaseCode, this.currentLesson.LessonBase);
					if(!string.IsNullOrEmpty(courseBaseAltCode))
					{
						this.RemoveTempDownloadFile(courseBaseAltCode, this.currentLesson.LessonBase);
					}
					// Set even after an exception, so the background worker always moves on.
					if(this.downloader) this.ewh_backDownLoad.Set();
				});
		}
		/// <summary>
		/// Returns "path,crc" for each file that must be downloaded. A file whose library index
		/// could not be refreshed is left out completely. Files found up to date are pushed to the
		/// page only once lessonPageLoaded is true.
		/// </summary>
		private List<string> GetContentFilesToDownload(List<string> contentFiles)
        {
			List<string> downloadFiles = new List<string>();
			foreach(string f in contentFiles)
			{
				if(!this.CheckIfLibraryIndexIsUpToDate(f.Substring(0, f.IndexOf("/", 14)))) continue;
				System.Threading.Thread.Sleep(1);
				string df = this.CheckIfFileIsUpToDate(f);
				if(df != null)
				{
					downloadFiles.Add(df);
				}
				else if(this.lessonPageLoaded)
				{
					this.ExecuteScript("Content.localFiles.push(\"" + f + "\");");
				}
			}
			return downloadFiles;
        }
		/// <summary>
		/// Compares the remote libidx.crc with the stored Library.Crc and fetches the index again
		/// when the CRC differs, lib.idx is missing on disk, or the library is new. For example,
		/// "curso12345678/lib" gives library "lib" in course base "12345678". The method returns
		/// false only when that fetch fails. Other errors are logged and it returns true without
		/// marking the folder, so the next call checks again.
		/// </summary>
		private bool CheckIfLibraryIndexIsUpToDate(string courseLib)
		{
			if(!this.checkedLibraries.Contains(courseLib))
			{
				try
				{
					// courseLib (courseFolder/libFolder)
					string fileName = courseLib + "/libidx.crc";
					string crc = ContentDownloader.GetRemoteCrc(fileName);
					bool toUpdateLib = false;
					bool newLib = false;
					string libName = courseLib.Substring(14);
					CourseBase courseBase = this.GetCourseBaseFromCode(courseLib.Substring(5, 8));
					Library library = this.FindLibraryByFileName(libName, courseBase.Libraries);
					if(library != null)
					{
						if(!library.Crc.Equals(crc))
						{
							toUpdateLib = true;
						}
						else
						{
							string libIndexPath = "data" + Path.DirectorySeparatorChar + courseLib.Replace("/", string.Empty + Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + "lib.idx";
							if(!FIO.FileExists(libIndexPath))
							{
								toUpdateLib = true;
							}
						}
					}
					else
					{
						toUpdateLib = true;
						newLib = true;
						library = new Library();
						library.Name = libName;
					}
					if(toUpdateLib)
					{
						fileName = courseLib + "/libidx";
						bool ok = ContentDownloader.GetLibraryIndex(fileName);
						if(ok)
						{
							library.Crc = crc;
							if(newLib)
							{
								courseBase.Libraries.Add(library);
							}
							MainView._this.Mdb.TableCourseBase.Updated();
						}
						else
						{
							return false;
						}
					}
					this.checkedLibraries.Add(courseLib);
				}
				catch(Exception ex)
				{
					Logging.LogEvent.Log.Error ("Check libraries error: " + ex.Message);
				}
			}
			return true;
		}
		/// <summary>
		/// Returns "path,crc" when the file must be downloaded, or null when it is current. A file
		/// already recorded is compared with its lib.idx line and downloaded when the CRC differs
		/// or the file is missing from disk; otherwise it is added to availableFiles. An unrecorded
		/// file takes its CRC from lib.idx.
		/// </summary>
		private string CheckIfFileIsUpToDate(string filePath)
		{
			string libCourse = filePath.Substring(0, filePath.IndexOf("/", 14));
			string libFile = filePath.Substring(14);   // libFile (libFolder/fileName)
			string fileName;
			string crc;
			string ret = null;
			try
			{
				string dirPath = "data" + Path.DirectorySeparatorChar + libCourse.Replace("/", string.Empty + Path.DirectorySeparatorChar);
				// lib.idx is read only when the library folder differs from the previous call.
				if(!libCourse.Equals(this.currentLibName))
				{
					this.currentLibName = libCourse;
					this.currentLibFiles = FIO.GetLinesFromFile(dirPath + Path.DirectorySeparatorChar + "lib.idx");
				}
				CourseBase courseBase = this.GetCourseBaseFromCode(libCourse.Substring(5, 8));
				ContentFile contentFile = null;
				try
				{
					if(courseBase.ContentFiles.Count > 0)
					{
						contentFile = courseBase.ContentFiles.Where(s => s.Path == libFile).Single();
					}
				}
				catch{}
				string libName = libCourse.Substring(14);
				string[] fileData = null;
				if(contentFile != null)
				{
					foreach(string l in this.currentLibFiles)
					{
						fileData = l.Split(',');
						fileName = fileData[0].ToLower();
						crc = fileData[1];
						// The returned path uses the lowercased name from lib.idx, not the
						// caller's spelling.
						filePath = libCourse + "/" + fileName;
						if(contentFile.Path.Equals(libName + "/" + fileName))
						{
							if(!contentFile.Crc.Equals(crc))
							{
								ret = filePath + "," + crc;
							}
							else
							{
								string pathFile =  dirPath + Path.DirectorySeparatorChar + fileName.Replace("/", string.Empty + Path.DirectorySeparatorChar);
								if(!FIO.FileExists(pathFile))
								{
									ret = filePath + "," + crc;
								}
								else if(!this.availableFiles.Contains(filePath))
								{
									this.availableFiles.Add(filePath);
								}
							}
							break;
						}
					}
				}
				else
				{
					foreach(string l in this.currentLibFiles)
					{
						fileData = l.Split(',');
						fileName = fileData[0].ToLower();
						if(string.IsNullOrEmpty(fileName) || fileData.Length < 2)
						{
							continue;
						}
						crc = fileData[1];
						if(libFile.Equals(libName + "/" + fileName))
						{
							ret = libCourse + "/" + fileName + "," + crc;
							break;
						}
					}
					if(ret == null)
					{
						// A file not listed in lib.idx is still returned, with CRC "0", so it is
						// downloaded anyway.
						ret = filePath + ",0";
					}
				}
			}
			catch(Exception ex)
			{
				Logging.LogEvent.Log.Error("Check files error: " + ex.Message);
			}
			return ret;
		}
		private Library FindLibraryByFileName(string fileName, List<Library> libraries)
		{
			try
			{
				foreach(Library library in libraries)
				{
					if(fileName.Equals(library.Name))
					{
						return library;
					}
				}
			}
			catch{}
			return null;
		}
		/// <summary>
		/// Splits the path as elsewhere: characters 5 to 12 are the course base code and everything
		/// from 14 on is the path inside it. With save set, the table is written at once; otherwise
		/// it is only marked as updated, so a later Save can write many changes.
		/// </summary>
		private void AddOrUpdateContentFile(string file, string crc, bool save=true)
		{
			try
			{
				string cBase = file.Substring(5, 8);
				string path = file.Substring(14);
				CourseBase courseBase = this.GetCourseBaseFromCode(cBase);
				ContentFile contentFile = this.FindContentFileByFileName(path, courseBase.ContentFiles);
				if(contentFile == null)
				{
					contentFile = new ContentFile();
					contentFile.Path = path;
					contentFile.Crc = crc;
					courseBase.ContentFiles.Add(contentFile);
				}
				else
				{
					contentFile.Crc = crc;
				}
				if(save)
				{
					MainView._this.Mdb.TableCourseBase.Save();
				}
				else
				{
					MainView._this.Mdb.TableCourseBase.Updated();
				}
			}
			catch(Exception ex)
			{
				Logging.LogEvent.Log.Error("Saving ContentFile error: " + ex.Message);
			}
		}
		private ContentFile FindContentFileByFileName(string fileName, List<ContentFile> contentFiles)
		{
			try
			{
				foreach(ContentFile contentFile in contentFiles)
				{
					if(fileName.Equals(contentFile.Path))
					{
						return contentFile;
					}
				}
			}
			catch{}
			return null;
		}
		internal void UrlCommand(string url)
		{
			string command = string.Empty;
			try
			{
				if(url.StartsWith("cmd://"))
				{
					this.ExecuteScript("MobileGateway.commandLastSent='';");
					string query = string.Empty;
					command = url.Substring(6);
					if(command.StartsWith("getcommand"))
					{
						command =  this.ExecuteScriptRetCode("MobileGateway.GetNextCommand();");
						if(string.IsNullOrEmpty(command))
						{
							// An empty answer means the page queue is empty. A literal "undefined"
							// also returns without running anything.
							this.ExecuteScript("MobileGateway.commandReceived = true;");
							return;
						}
						else if(command == "undefined")
						{
							return;
						}
					}
					// IndexOf must be greater than 0, so a leading "?" is not split off. For
					// example, "downloadtext?curso=12345678&file=lib:a.xml" gives the command
					// "downloadtext" and the query after the "?".
					if(command.IndexOf("?") > 0)
					{
						query = command.Substring(command.IndexOf("?") + 1);
						command = command.Substring(0, command.IndexOf('?'));
					}
					command = command.ToLower();
					string script;
					if(command.Equals("initializecontent"))
					{
						// Hands the page every file confirmed so far, sets an empty base path,
						// then starts loading the core scripts.
						foreach(string f in this.availableFiles)
						{
							this.ExecuteScript("Content.localFiles.push(\"" + f + "\");");
						}
						this.ExecuteScript("Content.localBasePath=\"\";");
						this.ExecuteScript("Content.LoadCore();");
						this.ExecuteScript("Flujo.tabletAppVersion = 1;");
					}
					else if(command.Equals("downloadtext"))
					{
						// A file of the form "lib:name" maps to "curso" + curso + "/lib/name",
						// lowercased. The suffix ":$LIBIDX$_CRC" returns the stored library CRC,
						// and a "../" path serves only ".config" files through GetConfigFile. The
						// result is written to jsobject.data with response "OK", or "KO" when data
						// is empty, and then OnFinished is called.
						Dictionary<string, string> queryPage = Text.ParseQueryString(query);
						string curso = string.Empty;
						if(queryPage.ContainsKey("curso"))
						{
							curso = queryPage["curso"];
						}
						string file = string.Empty;
						if(queryPage.ContainsKey("file"))
						{
							file = queryPage["file"];
						}
						string jsobject = string.Empty;
						if(queryPage.ContainsKey("jsobject"))
						{
							jsobject = queryPage["jsobject"];
						}
						string data = string.Empty;
						string[] fileParts = file.Split(new Char[] { ':' });
						try
						{
							if(fileParts.Length > 1 && fileParts[1] == "$LIBIDX$_CRC")
							{
								if(MainView._this.Mdb.TableCourseBase.Count > 0)
								{
									CourseBase courseBase =  MainView._this.Mdb.TableCourseBase.Where(s => s.Code == curso).Single();
									Library library = courseBase.Libraries.Where(s => s.Name == fileParts[0]).Single();
									data = library.Crc;
								}
							}
							else if(!file.StartsWith("../"))
							{
								string filePath = "curso" + curso + "/" + file.Replace(":", "/").ToLower();
								// Rejects rooted paths and ".." segments before anything is read
								// from disk. A file not in availableFiles is read only if it could
								// be downloaded online.
								bool exists = IsRelativePathWithinBase(filePath);
								if(exists && !this.availableFiles.Contains(filePath))
								{
									exists = false;
									if(NetworkInfo.GetNetWorkStatus() != NetworkStatus.Offline)
									{
									  exists = ContentDownloader.Download(filePath);
									}
								}
								if(exists)
								{
									string pathFile = "data" + Path.DirectorySeparatorChar + filePath.Replace("/", string.Empty + Path.DirectorySeparatorChar);
									data = FIO.ReadFileIntoString(pathFile);
								}
							}
							else if(file.EndsWith(".config"))
							{
								data = this.GetConfigFile(queryPage);
							}
						}
						catch{}
						string response = "OK";
						if(string.IsNullOrEmpty(data))
						{
							response = "KO";
						}
						script =  jsobject + ".data=\"" + Text.jsStringEncode(data) + "\";\r\n" +
							jsobject + ".response=\"" + response + "\";\r\n" +
							"if (" + jsobject + ".OnFinished) " + jsobject + ".OnFinished();";
						this.ExecuteScript(script);
					}
					else if(command.Equals("loadcorefinished"))
					{
						this.ExecuteScript("Content.Initialized();");
					}
					else if(command.Equals("flujostartok"))
					{
						// Asks the page for its used files with the function name of its runtime
						// family, then lets SetFilesToDownload decide what to fetch and start the
						// flow.
						string strFiles = string.Empty;
						if(this.currentLesson.Runtime == 6 || this.currentLesson.Runtime == 11)
						{
							strFiles = this.ExecuteScriptRetCode("Flujo.ListarFicherosUsados().join();");
						}
						else
						{
							strFiles = this.ExecuteScriptRetCode("Flujo.GetUsedFiles().join();");
						}
						this.SetFilesToDownload(strFiles);
						if(this.downloader)
						{
							this.ExecuteScript("Flujo.ExitCommandDone();");
						}
					}
					else if(!this.downloader)
					{
						if(command.StartsWith("changelang"))
						{
							if(query.Contains("="))
							{
								string[] val = query.Split(new Char[] { '=' });
								if(val.Length > 1)
								{
									string lang = val[1];
									if(lang.Length > 0 && !lang.Equals("null"))
									{
										// The language's files are read from the manifest, and the
										// switch waits in CheckLoadedLangFiles until they are
										// present.
										string strFiles =  this.ExecuteScriptRetCode("Flujo.caemanifest.GetLangFiles('" + lang + "').join();");
										this.CheckLoadedLangFiles(lang, strFiles.Split(new Char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
									}
								}
							}
						}
						else if(command.StartsWith("loadaudio"))
						{
							if(query.Contains("="))
							{
								string[] val = query.Split(new Char[] { '=' });
								if(val.Length > 1)
								{
									string file = val[1];
									if(file.Length > 0 && !file.Equals("null"))
									{
										if(file.StartsWith("file:///")) file = file.Substring(7);
										if(this.audioPlayer != null)
										{
											this.audioPlayer.AudioFile = file;
										}
									}
								}
							}
						}
						else if(command.StartsWith("playaudiofrompos"))
						{
							if(query.Contains("="))
							{
								string[] val = query.Split(new Char[] { '=' });
								if(val.Length > 1)
								{
									// A non-numeric position makes long.Parse throw, and the outer
									// catch logs it.
									long initPos = long.Parse(val[1]);
									if(this.audioPlayer != null)
									{
										// A recorded playback still running is reported as ended
										// first, so the page gets its callback before other audio
										// starts.
										if(this.playingRecordedAudio)
										{
											this.AudioPlayerEnded();
										}
										this.audioTimer.Change(50, 50);
										this.audioPlayer.AudioInitPos = initPos;
										this.audioPlayer.Start(this.audioPlayer.AudioFile);
									}
								}
							}
						}
						else if(command.StartsWith("playaudio"))
						{
							if(query.Contains("="))
							{
								string[] val = query.Split(new Char[] { '=' });
								if(val.Length > 1)
								{
									string file = val[1];
									if(file.Length > 0 && !file.Equals("null"))
									{
										try
										{
											// Speech recognition is re-initialised when the page
											// reports it as unavailable and the device is online.
											string speechRecognitionAvailable =  this.ExecuteScriptRetCode("(window.ReconocimientoVoz && ReconocimientoVoz.disponible) ? ReconocimientoVoz.disponible.toString() : \"\";");
											if(speechRecognitionAvailable == "false" && NetworkInfo.GetNetWorkStatus() != NetworkStatus.Offline)
											{
												this.ExecuteScript("ReconocimientoVoz.Inicializar(ReconocimientoVoz.host, ReconocimientoVoz.idioma, ReconocimientoVoz.descripcionCliente);");
											}
											if(file.StartsWith("file:///")) file = file.Substring(7);
											if(this.audioPlayer != null)
											{
												if(this.playingRecordedAudio)
												{
													this.AudioPlayerEnded();
												}
												this.audioTimer.Change(50, 50);
												this.audioPlayer.AudioInitPos = 0;
												this.audioPlayer.Start(file);
											}
										}
										catch{}
									}
								}
							}
						}
						else if(command.Equals("stopaudio"))
						{
							if(this.audioPlayer != null)
							{
								this.audioTimer.Change(-1, -1);
								if(this.audioPlayer.IsPlaying)
								{
									this.audioPlayer.Stop();
								}
								if(this.playingRecordedAudio)
								{
									this.AudioPlayerEnded();
								}
							}
						}
						else if(command.StartsWith("startrecordingaudio"))
						{
							if(query.Contains("="))
							{
								string[] val = query.Split(new Char[] { '=' });
								if(val.Length > 1)
								{
									string recorderId = val[1];
									if(this.audioRecorder != null)
									{
										this.audioRecorder.StartRecording();
										// Empties the page-side buffer of this recorder before new
										// data arrives.
										this.ExecuteScript("_AudioRecorder[" + recorderId + "].bufferBase64=\"\"");
									}
								}
							}
						}
						else if(command.StartsWith("stoprecordingaudio"))
						{
							Dictionary<string, string> queryRecord = Text.ParseQueryString(query);
							if(queryRecord.Count > 0)
							{
								string recorderId = string.Empty;
								if(queryRecord.ContainsKey("recorderId"))
								{
									recorderId = queryRecord["recorderId"];
								}
								bool isEmail = false;
								if(queryRecord.ContainsKey("isEmail"))
								{
									// The presence of isEmail keeps this recording for the next
									// "sendemail", whatever its value.
									isEmail = true;
									this.audioDataBase64 = string.Empty;
								}
								if(this.audioRecorder != null)
								{
									this.audioRecorder.StopRecording(true);
									if(this.audioRecorder.AudioDataBase64 != null)
									{
										this.ExecuteScript("_AudioRecorder[" + recorderId + "].bufferBase64=\"" + this.audioRecorder.AudioDataBase64 + "\"; BarraBotones.EmpezarReconocimientoVoz();");
										if(isEmail)
										{
											this.audioDataBase64 = this.audioRecorder.AudioDataBase64;
										}
									}
									this.ExecuteScript("Flujo.AudioRecorder_GrabacionTerminada();");
								}
							}
						}
						else if(command.StartsWith("playrecordedaudio"))
						{
							if(query.Contains("="))
							{
								string[] val = query.Split(new Char[] { '=' });
								if(val.Length > 1 && this.audioRecorder != null && this.audioPlayer != null)
								{
									// The flag is set before starting, so the end event routes to
									// the recorder callback.
									this.playingRecordedAudio = true;
									this.audioTimer.Change(50, 50);
									this.audioPlayer.Start(this.audioRecorder.AudioBytes);
								}
							}
						}
						else if(command.StartsWith("lowerambientvolume"))
						{
						}
						else if(command.StartsWith("recordingsettings"))
						{
							this.OpenPanelSoundDevices(true);
						}
						else if(command.StartsWith("initvoicerecog"))
						{
							this.SendVoiceRecogPost("Available", query);
						}
						else if(command.StartsWith("evaluatepronunciation"))
						{
							this.SendVoiceRecogPost("EvaluatePronunciation", query);
						}
						else if(command.StartsWith("chooseoption"))
						{
							this.SendVoiceRecogPost("ChooseOption", query);
						}
						else if(command.StartsWith("sendpost"))
						{
							// url and callback are removed from the parameters, and the rest is
							// posted. The callback gets "OK" or "ERROR".
							Dictionary<string, string> pqry = Text.ParseQueryString(query);
							string postUrl = string.Empty;
							if(pqry.ContainsKey("url"))
							{
								postUrl = pqry["url"];
								pqry.Remove("url");
							}
							string callbackFunction = string.Empty;
							if(pqry.ContainsKey("callback"))
							{
								callbackFunction = pqry["callback"];
								pqry.Remove("callback");
							}
							bool ok = this.SendPost(postUrl, pqry, false);
							if(!string.IsNullOrEmpty(callbackFunction))
							{
								if(ok)
								{
									this.ExecuteScript(callbackFunction + "(\"OK\");");
								}
								else
								{
									this.ExecuteScript(callbackFunction + "(\"ERROR\");");
								}
							}
						}
						else if(command.StartsWith("senddoubt"))
						{
							// Doubts are posted to the account server only in the lms_zalnotor
							// configuration, with enrolment and activity ids added.
							if(Program.lms_zalnotor)
							{
								string doubtUrl = "http://" + MainView._this.Account.Server + "/aula/mycourses/senddoubt.rails";
								Dictionary<string, string> pqry =  Text.ParseQueryString(query);
								pqry.Add("enrolmentid", this.currentLesson.EnrolmentId.ToString());
								pqry.Add("activityid", this.currentLesson.CourseActivityId.ToString());
								bool ok = this.SendPost(doubtUrl, pqry, false);
								if(ok)
								{
									this.ExecuteScript("VentanaMensajeTutor.MensajeEnviadoOK();");
								}
								else
								{
									this.ExecuteScript("setTimeout(\"VentanaMensajeTutor.ErrorEnEnvioMensaje()\", 500);");
								}
							}
						}
						else if(command.StartsWith("sendemail") || command.StartsWith("sendaudio"))
						{
							// Progress is saved before sending, and the lesson exits afterwards
							// even when offline or outside the lms_zalnotor configuration.
							this.StopMediaObjects();
							this.SetLessonProgress(false);
							if(Program.lms_zalnotor)
							{
								if(NetworkInfo.GetNetWorkStatus() != NetworkStatus.Offline)
								{
									string sendUrl;
									// A Subject parameter selects the email endpoint; otherwise
									// the voice recording endpoint is used.
									if(query.Contains("Subject="))
									{
										sendUrl = "http://" + MainView._this.Account.Server + "/aula/mycourses/sendemailexercisehtml.rails";
									}
									else
									{
										sendUrl = "http://" + MainView._this.Account.Server + "/aula/mycourses/sendvoicerecording.rails";
									}
									Dictionary<string, string> qp = Text.ParseQueryString(query);
									qp.Add("ActivityId", this.currentLesson.EnrolmentActivityId.ToString());
									if(command.StartsWith("sendemail") && qp.ContainsKey("Audio") && qp["Audio"] == "{EMAILAUDIO}")
									{
										qp["Audio"] = this.audioDataBase64;
										this.audioDataBase64 = string.Empty;
									}
									this.SendPost(sendUrl, qp);
								}
								this.ExecuteScript("Flujo.ExitCommandDone();");
							}
							this.ExitLesson();
						}
						else if(command.Equals("exit"))
						{
							this.StopMediaObjects();
							this.SetLessonProgress(false);
							this.ExecuteScript("Flujo.ExitCommandDone();");
							this.ExitLesson();
						}
						else if(command.Equals("updatelessonprogress"))
						{
							// Saves with update set, so the lesson stays loaded, and informs
							// LmsPage outside the lms_zalnotor configuration.
							this.SetLessonProgress(true);
							if(!Program.lms_zalnotor)
							{
								MainView._this.LmsPage.UpdateLessonProgress(this.currentLesson);
							}
						}
						else if(command.Equals("log"))
						{
							Dictionary<string, string> queryLog = Text.ParseQueryString(query);
							if(queryLog.ContainsKey("logText"))
							{
								Logging.LogEvent.Log.Debug("[JSLog] " + queryLog["logText"]);
							}
						}
						else if(command.Equals("open_browser"))
						{
							Dictionary<string, string> queryBrowser = Text.ParseQueryString(query);
							if(queryBrowser.ContainsKey("url"))
							{
								string launchUrl = queryBrowser["url"];
								string title = string.Empty;
								if(queryBrowser.ContainsKey("title"))
								{
									title = queryBrowser["title"];
								}
								this.LaunchBrowser(launchUrl, title);
							}
						}
						else if(command.Equals("savedatastorage"))
						{
							Dictionary<string, string> settings = Text.ParseQueryString(query);
							// A missing key or value throws KeyNotFoundException, which the outer
							// catch logs.
							Settings.Save(settings["key"], settings["value"]);
						}
						else
						{
							if(string.IsNullOrEmpty(command))
							{
								command = url;
							}
							Logging.LogEvent.Log.Debug("Command [" + command + "] not implemented.");
						}
					}
				}
				else
				{
					Logging.LogEvent.Log.Debug("Unknown command: " + url);
				}
			}
			catch(Exception ex)
			{
				if(string.IsNullOrEmpty(command))
				{
					command = url;
				}
				Logging.LogEvent.Log.Error("Command [" + command + "] error: " + ex.Message);
			}
			finally
			{
				// The page is told the command was handled on every path, including errors and
				// early returns.
				this.ExecuteScript("MobileGateway.commandReceived = true;");
			}
		}
		/// <summary>
		/// Splits on both slash kinds and rejects any ".." segment. For example, "curso1/a/../b" is
		/// false, while "curso1/a/b" is true. Empty or rooted paths are false.
		/// </summary>
		private static bool IsRelativePathWithinBase(string relativePath)
		{
			if(string.IsNullOrEmpty(relativePath) || Path.IsPathRooted(relativePath)) return false;
			foreach(string segment in relativePath.Split('/', '\\'))
			{
				if(segment == "..") return false;
			}
			return true;
		}
		/// <summary>
		/// URLs with either of the two fixed VCR prefixes, and every non-http URL, go to LaunchVCR
		/// on a task. Other http and https URLs open in PdfViewActivity, except .zip files,
		/// getcoursemp3.rails and store app links, which use the system view intent.
		/// </summary>
		internal void LaunchBrowser(string url, string title = "")
		{
			try
			{
				if(string.IsNullOrEmpty(url)) return;
				if(url.StartsWith("http://vcr.learning.example/launchapp.htm?") || url.StartsWith("http://vcr.learning.example/vcrstart.htm?"))
				{
					Task.Factory.StartNew(() =>
						{
							MainView.LaunchVCR(url);
						});
				}
				else if(url.StartsWith("http://") || url.StartsWith("https://"))
				{
					// The following apps with the extension .zip should be not launched with webview
					if(!url.ToLower().EndsWith(".zip") && !url.ToLower().Contains("getcoursemp3.rails") && !url.Contains("play.google.com/store/apps/"))
					{
						Intent intent = new Intent(MainView._this, typeof(PdfViewActivity));
						intent.PutExtra("url", url);
						intent.PutExtra("title", title);
						MainView._this.StartActivity(intent);
					}
					else
					{
						if(url.Contains("play.google.com/store/apps/"))
						{
							try
							{
								// Store links first try the market scheme for a fixed app id and
								// fall back to the web URL if that activity cannot start.
								MainView._this.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse("market://details?id=net.example.courseapp")));
								return;
							}
							catch {}
						}
						MainView._this.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(url)));
					}
				}
				else
				{
					Task.Factory.StartNew(() =>
						{
							MainView.LaunchVCR(url);
						});
				}
			}
			catch(Exception ex)
			{
				Logging.LogEvent.Log.Warn("Failed to launch the process " + url + "\r\nError: " + ex.Message);
			}
		}
		private void OpenPanelSoundDevices(bool recording)
		{
		}
		/// <summary>
		/// Reads finished, lesson_location and score from the page and stores them on the lesson.
		/// It returns early for a downloader, a null lesson, CourseActivityId -1, or when
		/// sysDateTime is past cursEndTime. On exit (update false) it saves only once per load,
		/// through lessonPageLoaded.
		/// </summary>
		internal void SetLessonProgress(bool update=false)
		{
			try
			{
				if(this.downloader || this.currentLesson == null) return;
				if(this.currentLesson.CourseActivityId == -1)
				{
					return;
				}
				if(MainView._this.LmsPage.sysDateTime > MainView._this.LmsPage.cursEndTime)
				{
					Logging.LogEvent.Log.Warn("Lesson progress. Expired time: (sys-" + MainView._this.LmsPage.sysDateTime + ",end-" + MainView._this.LmsPage.cursEndTime + ")");
					return;
				}
				if(!update)
				{
					if(!this.lessonPageLoaded) return;
					this.lessonPageLoaded = false;
				}
				string strfinished = this.ExecuteScriptRetCode("SynolorHtmlCourse.finished.toString();");
				string lessonLocation = this.ExecuteScriptRetCode("SynolorHtmlCourse.lesson_location;");
				string strScore = this.ExecuteScriptRetCode("SynolorHtmlCourse.score.toString();");
				if(string.IsNullOrEmpty(lessonLocation) && !string.IsNullOrEmpty(this.currentLesson.LessonLocation))
				{
					// Because jsReturnString is executed in a thread, some times when the exit button is pressed
					// the string jsResult is returned empty when the lesson is running and
					// when the lesson is running SynolorHtmlCourse.lesson_location should return a not empty string
					return;
				}
				// A score that float.Parse cannot read throws, and the catch logs it without
				// saving anything. For example, "0.85" is stored as ScoreRaw 85.
				float score = float.Parse(strScore, CultureInfo.InvariantCulture);
				// SessionTime runs from the lesson start, while TotalTime grows only by the time
				// since the last save. For example, with a start at 1000 s, an update at 1300 s
				// adds 300 and an exit at 1500 s adds 200, with session time 500.
				long sessionTime = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond - this.currentLesson.LastAccess;
				this.currentLesson.SessionTime = Time.NumToStr(sessionTime);
				long totalTime = Time.StrToNum(this.currentLesson.TotalTime);
				totalTime += DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond - this.lastSessionTime;
				this.currentLesson.TotalTime = Time.NumToStr(totalTime);
				this.lastSessionTime = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;
				this.currentLesson.OldLessonStatus = this.currentLesson.LessonStatus;
				bool finished = false;
				try
				{
					// An unparsable finished value leaves finished false, so the lesson becomes
					// "incomplete".
					finished = bool.Parse(strfinished);
				}
				catch{}
				if(finished)
				{
					this.currentLesson.LessonStatus = "completed";
				}
				else
				{
					this.currentLesson.LessonStatus = "incomplete";
				}
				this.currentLesson.LessonLocation = lessonLocation;
				this.currentLesson.ScoreRaw = (short)(score * 100);
				this.currentLesson.IsSynchronized = false;
				MainView._this.Mdb.TableLesson.Updated();
			}
			catch(Exception ex)
			{
				Logging.LogEvent.Log.Error("SetLessonProgress error: " + ex.Message);
			}
		}
		/// <summary>
		/// Posts parameters as a form body to a fixed voice service path ending in the command
		/// name, then fills the page's ReconocimientoVoz.ajax object as if an XHR had completed.
		/// Success sets status 200 and the response text. Offline, an error, or a reply of "ERROR"
		/// sets status 500.
		/// </summary>
		private void SendVoiceRecogPost(string command, string parameters)
		{
			Task.Factory.StartNew(()=>
				{
					if(NetworkInfo.GetNetWorkStatus () != NetworkStatus.Offline)
					{
						string url = "http://voicerecog.learning.example/voicerecog.asmx/" + command;
						try
						{
							HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(url);
							webRequest.Proxy = MainView.Proxy;
							webRequest.Timeout = 60000;
							webRequest.AllowWriteStreamBuffering = false;
							webRequest.Method = "POST";
							webRequest.ContentType = "application/x-www-form-urlencoded";
							byte[] bytes = Encoding.UTF8.GetBytes(parameters);
							webRequest.ContentLength = bytes.Length;
							using (Stream reqStream = webRequest.GetRequestStream())
							{
								reqStream.Write(bytes, 0, bytes.Length);
								reqStream.Flush();
							}
							//Get response
							WebResponse objResponse = webRequest.GetResponse();
							string respText = string.Empty;
							using (StreamReader sr = new StreamReader(objResponse.GetResponseStream(), System.Text.Encoding.UTF8))
							{
								respText = sr.ReadToEnd();
							}
							objResponse.Close();
							if(respText.Equals("ERROR"))
							{
								throw new Exception(respText);
							}
							this.ExecuteScript("ReconocimientoVoz.ajax.readyState = 4; ReconocimientoVoz.ajax.status = 200;");
							respText = Text.jsStringEncode(respText);
							this.ExecuteScript("ReconocimientoVoz.ajax.responseText = \"" + respText + "\"");
							this.ExecuteScript("ReconocimientoVoz.ajax.onreadystatechange();");
							return;
						}
						catch(Exception ex)
						{
							Logging.LogEvent.Log.Error("Sending voice (POST) error: " + ex.Message);
						}
					}
					this.ExecuteScript("ReconocimientoVoz.ajax.readyState = 4; ReconocimientoVoz.ajax.status = 500; ReconocimientoVoz.ajax.onreadystatechange();");
				});
		}
		/// <summary>
		/// Only the reply "OK" counts as success. An empty URL or an expired course time returns
		/// false at once and writes nothing. Any other failure, including being offline, saves the
		/// URL and parameters to a post_ file in the storage data folder. The progress dialog is
		/// hidden after any online attempt, even when progress is false.
		/// </summary>
		private bool SendPost(string url, Dictionary<string, string> dictParams, bool progress = true)
		{
			bool ok = false;
			if(string.IsNullOrEmpty(url)) return ok;
			if(MainView._this.LmsPage.sysDateTime > MainView._this.LmsPage.cursEndTime)
			{
				return ok;
			}
			// Date is the current time in epoch milliseconds, built from whole seconds, so it
			// always ends in 000.
			long currentDateInEpocMillis = (DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond - Time.epoch) * 1000;
			string parameters = "Date=" + currentDateInEpocMillis.ToString();
			try
			{
				foreach(string key in dictParams.Keys)
				{
					string val = string.Empty;
					dictParams.TryGetValue(key, out val);
					// parameters already starts with Date, so every key is preceded by "&".
					if(!string.IsNullOrEmpty(parameters)) parameters += "&";
					parameters += System.Uri.EscapeDataString(key) + "=" + Text.UriEscapeLongDataString(val);
				}
			}
			catch{}
			if(NetworkInfo.GetNetWorkStatus () != NetworkStatus.Offline)
			{
				if(progress)
				{
					MainView._this.Progress.SetTextAction("SendingDataKey");
					MainView._this.Progress.Show(false);
				}
				try
				{
					HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(url);
					webRequest.Proxy = MainView.Proxy;
					webRequest.Timeout = 60000;
					webRequest.AllowWriteStreamBuffering = false;
					webRequest.Method = "POST";
					webRequest.ContentType = "application/x-www-form-urlencoded";
					byte[] bytes = Encoding.UTF8.GetBytes(parameters);
					webRequest.ContentLength = bytes.Length;
					using (Stream reqStream = webRequest.GetRequestStream())
					{
						reqStream.Write(bytes, 0, bytes.Length);
						reqStream.Flush();
					}
					WebResponse objResponse = webRequest.GetResponse();
					string respText = string.Empty;
					using (StreamReader sr = new StreamReader(objResponse.GetResponseStream(), System.Text.Encoding.UTF8))
					{
						respText = sr.ReadToEnd();
					}
					objResponse.Close();
					if(respText.Equals("ERROR"))
					{
						throw new Exception(respText);
					}
					if(respText.Equals("OK"))
					{
						ok = true;
					}
				}
				catch(Exception ex)
				{
					Logging.LogEvent.Log.Error("Sending POST error: " + ex.Message);
				}
				MainView._this.Progress.Hide();
			}
			if(!ok)
			{
				try
				{
					string[] lines = new string[2];
					lines[0] = "url:" + url;
					lines[1] = "parameters:" + parameters;
					// The name is the local time in milliseconds since DateTime ticks zero,
					// written in hexadecimal.
					string fileName = "post_" + string.Format("{0:x}", DateTime.Now.Ticks / 10000) + ".dat";
					string filePath = Path.Combine(FIO.GetStorageFolder(string.Empty, false), "data" + Path.DirectorySeparatorChar + fileName);
					File.WriteAllLines(filePath, lines, Encoding.UTF8);
				}
				catch(Exception ex)
				{
					Logging.LogEvent.Log.Error ("Sending POST error to saving file: " + ex.Message);
				}
			}
			return ok;
		}
		/// <summary>
		/// Adds each file found on disk to availableFiles and pushes it to the page as it goes, and
		/// stops at the first missing file. A missing ".js" file under a "/vocon" path is ignored.
		/// Missing files are logged only when the check is offline.
		/// </summary>
		private bool IsContentAvailable(string[] fileList, bool online=true)
        {
			bool ok = true;
			string f;
			string course;
			foreach(string file in fileList)
			{
				course = file.Substring(5, 8);
				f = "data" + Path.DirectorySeparatorChar + file.Replace("/", string.Empty + Path.DirectorySeparatorChar);
				bool exists = FIO.FileExists(f);
				if(exists)
				{
					this.availableFiles.Add(file);
					this.ExecuteScript("Content.localFiles.push(\"" + file + "\");");
				}
				else
				{
					if(!online)
					{
						Logging.LogEvent.Log.Warn("File not available (CB-" + course + "-" + this.currentLesson.LessonBase + "): " + file);
					}
					if(file.EndsWith(".js") && file.Contains("/vocon"))
					{
						continue;
					}
					ok = false;
					break;
				}
			}
			return ok;
        }
		/// <summary>
		/// Decides, by connection type, whether the lesson's used files must be downloaded, then
		/// tells the page its content is ready. On normal hardware ".mp4" becomes ".hd.mp4", so
		/// "v.mp4" becomes "v.hd.mp4"; on slow hardware "v.hd.mp4" becomes "v.mp4". Offline,
		/// everything must be local or FormConnection decides between retrying and exiting. On a
		/// mobile connection, missing files need the user's consent in the foreground. On any other
		/// connection, a foreground lesson downloads only when something is missing, while a
		/// downloader always downloads.
		/// </summary>
		private void SetFilesToDownload(string strList)
		{
			bool toDownload = false;
			try
			{
				if(!string.IsNullOrEmpty(strList))
				{
					string[] contentFiles = strList.Split(',');
					if(contentFiles.Length > 0)
					{
						for(int i=0; i<contentFiles.Length; i++)
						{
							if(contentFiles[i].EndsWith(".mp4"))
							{
								if(!Program.SLOWHARDWARE)
								{
									if(!contentFiles[i].EndsWith(".hd.mp4"))
									{
										contentFiles[i] = contentFiles[i].Replace(".mp4", ".hd.mp4");
									}
								}
								else 
								{
									contentFiles[i] = contentFiles[i].Replace(".hd.mp4", ".mp4");
								}
							}
						}
						while(true)
						{
							NetworkStatus netStatus = NetworkInfo.GetNetWorkStatus ();
							if(netStatus == NetworkStatus.Offline)
							{
								if(!this.IsContentAvailable(contentFiles, false) && !this.downloader)
								{
									if(!MainView._this.FormConnection(null))
									{
										this.ExitLesson();
										return;
									}
									continue;
								}
							}
							else if(netStatus == NetworkStatus.Mobile)
							{
								if(!this.IsContentAvailable(contentFiles))
								{
									if(!this.downloader)
									{
										MsgBox.MsgBoxResult msgRes = MsgBox.Show("Warning3GConnectionKey",string.Empty, MsgBox.MsgBoxButton.ContinueCancel);
										if(msgRes == MsgBox.MsgBoxResult.Cancel)
										{
											this.ExitLesson();
											return;
										}
									}
									toDownload = true; // downloader -> No problem using 3G to download files 
								}
								else
								{
									toDownload = this.downloader; // downloader -> No problem using 3G to download files 
								}
							}
							else
							{
								toDownload = true;
								if(!this.downloader)
								{
									toDownload = !this.IsContentAvailable(contentFiles);
								}
							}
							break;
						}
						if(toDownload)
						{
							this.DownloadContentFiles(contentFiles.ToList());
						}
					}
				}
			}
			catch{}
			// When no DownloadContentFiles task was started, nothing else removes the placeholders
			// or releases the background wait, so both happen here.
			if(!toDownload)
			{
				string courseBaseCode = this.GetCourseBaseCode(false);
				string courseBaseAltCode = this.GetCourseBaseCode(true);
				this.RemoveTempDownloadFile(courseBaseCode, this.currentLesson.LessonBase);
				if(!string.IsNullOrEmpty(courseBaseAltCode))
				{
					this.RemoveTempDownloadFile(courseBaseAltCode, this.currentLesson.LessonBase);
				}
				if(this.downloader) this.ewh_backDownLoad.Set();
			}
			// The page is told its content is ready even while downloads continue; files
			// downloaded later are pushed through Content.localFiles.
			this.ExecuteScript("Content.Initialized();");
			if(this.currentLesson.Runtime == 6 || this.currentLesson.Runtime == 11)
			{
				this.ExecuteScript("Flujo.Start11_ContenidoListo();");
			}
			else
			{
				this.ExecuteScript("Flujo.Start3_ContenidoListo();");
			}
		}
		/// <summary>
		/// For each language file, waits while it is missing and the page still reports
		/// Content.downloading as "true". It then switches language and hides the progress dialog.
		/// </summary>
		private void CheckLoadedLangFiles(string lang, string[] fileList)
		{
			Task.Factory.StartNew(() =>
				{
					MainView._this.Progress.SetTextAction("ChangingLanguageKey");
					MainView._this.Progress.Show(false);
					string f;
					foreach(string file in fileList)
					{
						f = "data" + Path.DirectorySeparatorChar + file.Replace("/", string.Empty + Path.DirectorySeparatorChar);
						while(!FIO.FileExists(f) && this.ExecuteScriptRetCode("Content.downloading") == "true")
						{
							Thread.Sleep(10);
						}
					}
					this.ExecuteScript("Flujo.RealizarCambioIdioma('" + lang + "');");
					MainView._this.Progress.Hide();
				});
		}
		/// <summary>
		/// Returns the cached site config for host, refreshed from the network when online. A
		/// missing host or cache query key throws, and the catch returns whatever data was found
		/// before that.
		/// </summary>
		private string GetConfigFile(Dictionary<string, string> query)
		{
			string data = string.Empty;
			try
			{
				string host = query["host"];
				if(string.IsNullOrEmpty(host)) return data;
				string strCommand = host + "?cmd=GetSiteConfig";
				WinDatabase.Table<Response> tableResponse = MainView._this.Mdb.TableResponse;
				Response response = null;
				try
				{
					if(tableResponse.Count > 0)
					{
						response = tableResponse.Where(s => s.GetCommand(strCommand) == strCommand).Single();
					}
				}
				catch{}
				if(response != null)
				{
					data = response.GetResponse();
				}
				if(NetworkInfo.GetNetWorkStatus () != NetworkStatus.Offline)
				{
					string url = "http://content1.learning.example";
					if(!string.IsNullOrEmpty(Program.cncp_server) && Program.REMOTE_COURSESPATH[0].Contains(Program.cncp_server))
					{
						if(Program.cncp_server.StartsWith("http"))
						{
							url = Program.cncp_server;
						}
						else
						{
							url = "http://" + Program.cncp_server;
						}
					}
					url = url + "/cgatesrv.exe/GetSiteConfig?host=" + host + "&cache=" + query["cache"];
					HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(url);
					webRequest.Proxy = MainView.Proxy;
					webRequest.Timeout = 10000; //10 seconds
					webRequest.AllowWriteStreamBuffering = false;
					WebResponse objResponse = webRequest.GetResponse();
					string respText = string.Empty;
					using (StreamReader sr = new StreamReader(objResponse.GetResponseStream(), System.Text.Encoding.UTF8))
					{
						respText = sr.ReadToEnd();
					}
					objResponse.Close();
					if(!string.IsNullOrEmpty(respText))
					{
						data = respText;
						if(response == null)
						{
							response = new Response();
							response.SetCommand(strCommand);
							response.SetResponse(data);
							tableResponse.AddItem(response);
						}
						else
						{
							response.SetResponse(data);
							tableResponse.Updated();
						}
					}
				}
			}
			catch(Exception ex)
			{
				Logging.LogEvent.Log.Error("GetConfigFile error: " + ex.Message);
			}
			return data;
		}
		/// <summary>
		/// Java object registered on the WebView. The page calls its exported methods from script,
		/// and they return to the page straight away.
		/// </summary>
		public class JavascriptGateway : Java.Lang.Object
		{
			LessonPage lessonPage;
			public JavascriptGateway(LessonPage lessonPage)
			{
				this.lessonPage = lessonPage;
			}
			[Export, JavascriptInterface]
			public void jsReturnString(string str)
			{
				// Setting a non-null value ends the poll in ExecuteScriptRetCode.
				this.lessonPage.jsResult = str;
			}
			[Export, JavascriptInterface]
			public void jsCommandString(string str)
			{
				// Commands are handled on a task, so the script call returns at once. Commands
				// containing CAEWAY_API? or LAUNCH_LESSON? go to LmsPage instead of this page.
				Task.Factory.StartNew(() =>
					{
						if(str.Contains("CAEWAY_API?") || str.Contains("LAUNCH_LESSON?"))
						{
							MainView._this.LmsPage.UrlCommand(str);
						}
						else
						{
							this.lessonPage.UrlCommand(str);
						}
					});
			}
			[Export, JavascriptInterface]
			public void setLessonProgress(string finished, string lessonLocation, int score)
			{
			}
		}
		/// <summary>
		/// Null means the pending ExecuteScriptRetCode call has not been answered yet.
		/// </summary>
		private string jsResult;
		private WebView webView;
		private Android.OS.PowerManager.WakeLock wakeLock;
		/// <summary>
		/// Creates one full wake lock the first time it is needed and reuses it. Each call with
		/// true acquires it and each call with false releases it. Android wake locks are
		/// reference-counted by default, so acquires and releases must stay in pairs.
		/// </summary>
		private void LockScreen(bool sLock)
		{
			try
			{
				if(sLock)
				{
					if(this.wakeLock == null)
					{
						PowerManager powMgr = PowerManager.FromContext(MainView._this.ApplicationContext);
						this.wakeLock = powMgr.NewWakeLock(WakeLockFlags.Full, "WakwLock Tag");
					}
					if(this.wakeLock != null)
					{
						this.wakeLock.Acquire();
					}
				}
				else if(this.wakeLock != null)
				{
					this.wakeLock.Release();
				}
			}
			catch{}
		}
	}
}
