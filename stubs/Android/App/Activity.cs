// Stands in for the Android API (Android.App activities, application and activity manager) on machines without the Android SDK.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public bool MainLauncher { get; set; }
		public string Icon { get; set; }
		public ConfigChanges ConfigurationChanges { get; set; }
	}

	public class Application : Context
	{
		readonly Assembly app;

		internal Application(Assembly app)
		{
			this.app = app;
		}

		// The running app's context; Device.Launch sets it before the first activity is created.
		public static Context Context { get; internal set; }

		internal override Assembly App
		{
			get { return app; }
		}
	}

	public class Activity : Context
	{
		internal enum Lifecycle { New, Created, Started, Resumed, Paused, Destroyed }

		readonly Window window = new Window();

		internal Lifecycle State { get; private set; }

		public Intent Intent { get; set; }

		public Window Window
		{
			get { return window; }
		}

		internal override Assembly App
		{
			get { return GetType().Assembly; }
		}

		/// <summary>
		/// An override that never calls base.OnCreate leaves State at New here, and nothing checks
		/// for it; Android throws SuperNotCalledException when a subclass skips the base call.
		/// </summary>
		protected internal virtual void OnCreate(Bundle savedInstanceState)
		{
			State = Lifecycle.Created;
		}

		protected internal virtual void OnStart()
		{
			State = Lifecycle.Started;
		}

		protected internal virtual void OnResume()
		{
			State = Lifecycle.Resumed;
		}

		protected internal virtual void OnPause()
		{
			State = Lifecycle.Paused;
		}

		protected internal virtual void OnDestroy()
		{
			State = Lifecycle.Destroyed;
		}

		// Called by the system when memory runs low; an activity has nothing to release by default.
		public virtual void OnLowMemory()
		{
		}

		public virtual bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			if (keyCode != Keycode.Back)
				return false;
			// OnBackPressed runs on key down here, while Android's Activity, for current target
			// versions, starts tracking the back key on key down and calls OnBackPressed on key
			// up.
			OnBackPressed();
			return true;
		}

		public virtual void OnBackPressed()
		{
			Finish();
		}

		public void Finish()
		{
			Device.Post(() => Device.Finish(this));
		}

		public void RunOnUiThread(Action action)
		{
			Device.Post(action);
		}

		public void SetContentView(int layoutResID)
		{
			window.DecorView.RemoveAllViews();
			window.DecorView.AddView(LayoutInflater.Inflate(this, layoutResID), new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
		}

		public View FindViewById(int id)
		{
			return window.DecorView.Tree().FirstOrDefault(v => v.Id == id);
		}

		public T FindViewById<T>(int id) where T : View
		{
			return (T)FindViewById(id);
		}
	}

	public class ActivityManager : Java.Lang.Object
	{
		internal ActivityManager()
		{
		}

		// Total and available memory of the machine, from /proc/meminfo.
		public void GetMemoryInfo(MemoryInfo outInfo)
		{
			Dictionary<string, long> values = new Dictionary<string, long>();
			foreach (string line in File.ReadLines("/proc/meminfo"))
			{
				string[] parts = line.Split(':');
				values[parts[0]] = long.Parse(parts[1].Trim().Split(' ')[0]) * 1024;
			}
			outInfo.TotalMem = values["MemTotal"];
			outInfo.AvailMem = values["MemAvailable"];
		}

		public class MemoryInfo : Java.Lang.Object
		{
			public long TotalMem { get; internal set; }
			public long AvailMem { get; internal set; }
		}
	}
}
