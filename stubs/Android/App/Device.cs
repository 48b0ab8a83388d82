// Stands in for the Android device on machines without the Android SDK: the host's side (folder, UI thread, activities, dialogs).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.Content;
using Android.Net;
using Android.Util;
using Android.Views;
using Android.Webkit;

namespace Android.App
{
	public static class Device
	{
		// WViewClient lower-cases the file:// paths it serves, so the folder path must be lower case.
		public static string Folder { get; set; } = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ANDROID_DEVICE_DIR"))
			? Path.Combine(Path.GetTempPath(), "android-device") : Environment.GetEnvironmentVariable("ANDROID_DEVICE_DIR");

		// Everything the stand-in prints goes here.
		public static Action<string> Output = Console.WriteLine;

		// The type of the active network that ConnectivityManager reports.
		public static ConnectivityType Network = ConnectivityType.Wifi;

		// Music stream volume, 0 to AudioManager's maximum (15).
		public static int Volume = 15;

		internal const int ScreenWidth = 800;
		internal const int ScreenHeight = 1280;

		static readonly List<Activity> activities = new List<Activity>();
		static readonly List<Dialog> dialogs = new List<Dialog>();
		static readonly List<Intent> viewIntents = new List<Intent>();
		static BlockingCollection<Action> queue;
		static Thread uiThread;

		static Device()
		{
			StartUiThread();
		}

		public static Activity Current
		{
			get { lock (activities) return activities.LastOrDefault(); }
		}

		// The WebView on screen: the last one in the top activity's content tree.
		public static WebView ScreenWebView
		{
			get
			{
				Activity activity = Current;
				return activity == null ? null : activity.Window.DecorView.Tree().OfType<WebView>().LastOrDefault();
			}
		}

		public static IReadOnlyList<AlertDialog> Dialogs
		{
			get { lock (dialogs) return dialogs.OfType<AlertDialog>().ToArray(); }
		}

		public static IReadOnlyList<Intent> ViewIntents
		{
			get { lock (viewIntents) return viewIntents.ToArray(); }
		}

		// Starts the app's activity marked [Activity(MainLauncher = true)] and returns it once it is resumed.
		public static Activity Launch(Assembly app)
		{
			Directory.CreateDirectory(Path.Combine(Folder, "files"));
			Directory.CreateDirectory(Path.Combine(Folder, "home", "Documents"));
			Environment.SetEnvironmentVariable("HOME", Path.Combine(Folder, "home"));
			Application.Context = new Application(app);
			Type type = app.GetTypes().First(t => t.IsSubclassOf(typeof(Activity)) && t.GetCustomAttribute<ActivityAttribute>() != null && t.GetCustomAttribute<ActivityAttribute>().MainLauncher);
			Activity activity = null;
			Run(() => activity = Create(type, new Intent(Application.Context, type)));
			Run(() => Begin(activity));
			return activity;
		}

		// Presses a button, by its text or 1-based index, of the oldest open dialog; the handler runs on the caller's thread.
		public static bool Press(string button)
		{
			AlertDialog dialog = Dialogs.FirstOrDefault();
			return dialog != null && dialog.Press(button);
		}

		// The back key goes to the newest open dialog (closed when cancelable), else to the top activity.
		public static void Back()
		{
			Run(() =>
			{
				Dialog dialog;
				lock (dialogs) dialog = dialogs.LastOrDefault();
				if (dialog != null)
				{
					if (dialog.Cancelable)
						dialog.Dismiss();
					return;
				}
				Activity activity = Current;
				if (activity != null)
					activity.OnKeyDown(Keycode.Back, new KeyEvent(Keycode.Back));
			});
		}

		public static void Pause()
		{
			Run(() =>
			{
				Activity activity = Current;
				if (activity != null && activity.State == Activity.Lifecycle.Resumed)
					activity.OnPause();
			});
		}

		public static void Resume()
		{
			Run(() =>
			{
				Activity activity = Current;
				// Coming back from the background starts the activity again, then resumes it.
				if (activity != null && activity.State == Activity.Lifecycle.Paused)
				{
					activity.OnStart();
					activity.OnResume();
				}
			});
		}

		// Drops the activities, dialogs and intents and starts a new UI thread, so that a new Launch starts clean.
		public static void Reset()
		{
			lock (activities) activities.Clear();
			lock (dialogs) dialogs.Clear();
			lock (viewIntents) viewIntents.Clear();
			queue.CompleteAdding();
			StartUiThread();
		}

		static void StartUiThread()
		{
			BlockingCollection<Action> actions = new BlockingCollection<Action>();
			Thread thread = new Thread(() =>
			{
				foreach (Action action in actions.GetConsumingEnumerable())
				{
					try
					{
						action();
					}
					catch (Exception e)
					{
						Log.Print("exception on the UI thread: " + e);
					}
				}
			});
			thread.Name = "UI thread";
			thread.IsBackground = true;
			queue = actions;
			uiThread = thread;
			thread.Start();
		}

		// RunOnUiThread: inline on the UI thread, else queued.
		internal static void Post(Action action)
		{
			if (Thread.CurrentThread == uiThread)
				action();
			else
				queue.Add(action);
		}

		internal static void Enqueue(Action action)
		{
			queue.Add(action);
		}

		// Runs the action on the UI thread and waits for it.
		internal static void Run(Action action)
		{
			if (Thread.CurrentThread == uiThread)
			{
				action();
				return;
			}
			using (ManualResetEventSlim done = new ManualResetEventSlim())
			{
				queue.Add(() =>
				{
					try
					{
						action();
					}
					finally
					{
						done.Set();
					}
				});
				done.Wait();
			}
		}

		internal static void StartActivity(Intent intent)
		{
			if (intent.Component == null)
			{
				lock (viewIntents) viewIntents.Add(intent);
				Log.Print("intent: " + intent + " (no app installed)");
				return;
			}
			Enqueue(() =>
			{
				Activity top = Current;
				if (top != null && top.State == Activity.Lifecycle.Resumed)
					top.OnPause();
				Begin(Create(intent.Component, intent));
			});
		}

		static Activity Create(Type type, Intent intent)
		{
			Activity activity = (Activity)Activator.CreateInstance(type, true);
			activity.Intent = intent;
			lock (activities) activities.Add(activity);
			Log.Print("activity: " + type.Name);
			return activity;
		}

		static void Begin(Activity activity)
		{
			activity.OnCreate(null);
			activity.OnStart();
			activity.OnResume();
		}

		// On the UI thread: OnPause, OnDestroy, then the activity below is resumed.
		internal static void Finish(Activity activity)
		{
			lock (activities)
			{
				if (!activities.Contains(activity))
					return;
			}
			if (activity.State == Activity.Lifecycle.Resumed)
				activity.OnPause();
			activity.OnDestroy();
			lock (activities) activities.Remove(activity);
			Activity below = Current;
			if (below != null && below.State == Activity.Lifecycle.Paused)
				below.OnResume();
		}

		internal static void Open(Dialog dialog)
		{
			lock (dialogs) dialogs.Add(dialog);
		}

		internal static void Close(Dialog dialog)
		{
			lock (dialogs) dialogs.Remove(dialog);
		}
	}
}

namespace Android.Util
{
	internal static class Log
	{
		static readonly object gate = new object();

		internal static void Print(string text)
		{
			lock (gate) Android.App.Device.Output?.Invoke(text);
		}
	}
}
