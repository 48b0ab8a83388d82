// Stands in for the Android API (Android.Content context, intents, assets) on machines without the Android SDK.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.Media;
using Android.Net;
using Android.Net.Wifi;
using Android.OS;
using Android.Telephony;
using Android.Views.InputMethods;

namespace Android.Content
{
	public abstract class Context : Java.Lang.Object
	{
		public const string TelephonyService = "phone";
		public const string ActivityService = "activity";
		public const string InputMethodService = "input_method";
		public const string AudioService = "audio";
		public const string PowerService = "power";
		public const string ConnectivityService = "connectivity";
		public const string WifiService = "wifi";

		// The app's assembly; its folder holds Assets/, Resources/ and Properties/AndroidManifest.xml.
		internal abstract Assembly App { get; }

		internal string AppFolder
		{
			get { return Path.GetDirectoryName(App.Location); }
		}

		public AssetManager Assets
		{
			get { return new AssetManager(Path.Combine(AppFolder, "Assets")); }
		}

		public Context ApplicationContext
		{
			get { return Application.Context; }
		}

		public PackageManager PackageManager
		{
			get { return new PackageManager(AppFolder); }
		}

		public string PackageName
		{
			get { return PackageManager.Manifest().PackageName; }
		}

		public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
		{
			// The mode is ignored, and each call builds a new object over the file, while Android
			// hands out one shared instance per name.
			return new SharedPreferences(Path.Combine(Device.Folder, "shared_prefs", name + ".xml"));
		}

		public Java.Lang.Object GetSystemService(string name)
		{
			switch (name)
			{
				case TelephonyService:
					return new TelephonyManager();
				case ActivityService:
					return new ActivityManager();
				case InputMethodService:
					return new InputMethodManager();
				case AudioService:
					return new AudioManager();
				case PowerService:
					return new PowerManager();
				case ConnectivityService:
					return new ConnectivityManager();
				case WifiService:
					return new WifiManager();
			}
			return null;
		}

		public Java.IO.File GetExternalFilesDir(string type)
		{
			// Android places this folder under Android/data, in the package's own folder on
			// external storage; here it is always created under the device folder.
			string folder = Path.Combine(Device.Folder, "files", type ?? string.Empty);
			Directory.CreateDirectory(folder);
			return new Java.IO.File(folder.TrimEnd(Path.DirectorySeparatorChar));
		}

		public Java.IO.File[] GetExternalFilesDirs(string type)
		{
			return new[] { GetExternalFilesDir(type) };
		}

		public void StartActivity(Intent intent)
		{
			// An intent without a component is only recorded here; Android resolves it by action
			// and data and throws ActivityNotFoundException when nothing handles it.
			Device.StartActivity(intent);
		}
	}

	public enum FileCreationMode
	{
		Private = 0
	}

	public class Intent : Java.Lang.Object
	{
		public const string ActionMain = "android.intent.action.MAIN";
		public const string ActionView = "android.intent.action.VIEW";
		public const string CategoryLauncher = "android.intent.category.LAUNCHER";

		readonly Dictionary<string, string> extras = new Dictionary<string, string>();

		public Intent(Context packageContext, Type type)
		{
			Component = type;
		}

		public Intent(string action, Android.Net.Uri uri)
		{
			Action = action;
			Data = uri;
		}

		public string Action { get; }

		public Android.Net.Uri Data { get; }

		internal Type Component { get; }

		public Intent PutExtra(string name, string value)
		{
			extras[name] = value;
			return this;
		}

		public string GetStringExtra(string name)
		{
			string value;
			return extras.TryGetValue(name, out value) ? value : null;
		}

		public override string ToString()
		{
			return Component != null ? "Intent { cmp=" + Component.Name + " }" : "Intent { act=" + Action + " dat=" + Data + " }";
		}
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class IntentFilterAttribute : Attribute
	{
		public IntentFilterAttribute(string[] actions)
		{
			Actions = actions;
		}

		public string[] Actions { get; }

		public string[] Categories { get; set; }
	}

	public class DialogClickEventArgs : EventArgs
	{
		public DialogClickEventArgs(int which)
		{
			Which = which;
		}

		// -1 positive, -2 negative, -3 neutral button.
		public int Which { get; }
	}
}

namespace Android.Content.Res
{
	public class AssetManager : Java.Lang.Object
	{
		readonly string folder;

		internal AssetManager(string folder)
		{
			this.folder = folder;
		}

		public System.IO.Stream Open(string fileName)
		{
			return File.OpenRead(Path.Combine(folder, fileName));
		}
	}
}
