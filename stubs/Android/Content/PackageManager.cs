// Stands in for the Android API (Android.Content.PM) on machines without the Android SDK: it knows only the running app.
using System;
using System.IO;
using System.Xml.Linq;

namespace Android.Content.PM
{
	public class PackageManager : Java.Lang.Object
	{
		static readonly XNamespace android = "http://schemas.android.com/apk/res/android";
		readonly string appFolder;

		internal PackageManager(string appFolder)
		{
			this.appFolder = appFolder;
		}

		/// <summary>
		/// The flags are ignored here; Android uses them to choose which extra fields of
		/// PackageInfo it fills.
		/// </summary>
		public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
		{
			PackageInfo info = Manifest();
			if (packageName != info.PackageName)
				throw new NameNotFoundException(packageName);
			return info;
		}

		// Package name, versionCode and versionName of <app folder>/Properties/AndroidManifest.xml.
		internal PackageInfo Manifest()
		{
			XElement manifest = XDocument.Load(Path.Combine(appFolder, "Properties", "AndroidManifest.xml")).Root;
			return new PackageInfo
			{
				PackageName = (string)manifest.Attribute("package"),
				VersionCode = (int?)manifest.Attribute(android + "versionCode") ?? 0,
				VersionName = (string)manifest.Attribute(android + "versionName")
			};
		}

		public class NameNotFoundException : Exception
		{
			public NameNotFoundException(string name) : base(name)
			{
			}
		}
	}

	public class PackageInfo : Java.Lang.Object
	{
		public string PackageName { get; internal set; }
		public int VersionCode { get; internal set; }
		public string VersionName { get; internal set; }
	}

	public enum PackageInfoFlags
	{
		Configurations = 16384
	}

	[Flags]
	public enum ConfigChanges
	{
		Keyboard = 16,
		KeyboardHidden = 32,
		Orientation = 128,
		ScreenSize = 1024
	}
}
