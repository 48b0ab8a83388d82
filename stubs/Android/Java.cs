// Stands in for the Java API that Mono.Android binds (Java.Lang, Java.IO, Java.Interop) on machines without the Android SDK.
using System;

namespace Java.Lang
{
	// Base of the bound Java objects; Dispose releases what a subclass holds.
	public class Object : IDisposable
	{
		public virtual void Dispose()
		{
			GC.SuppressFinalize(this);
		}
	}

	public static class JavaSystem
	{
		// Exit calls it; the host or a test may replace it.
		public static Action<int> ExitHandler = Environment.Exit;

		public static void Exit(int status)
		{
			ExitHandler(status);
		}
	}
}

namespace Java.IO
{
	public class File : Java.Lang.Object
	{
		readonly string path;

		public File(string pathname)
		{
			path = pathname;
		}

		public string AbsolutePath
		{
			get { return System.IO.Path.GetFullPath(path); }
		}

		public bool Exists()
		{
			return System.IO.File.Exists(path) || System.IO.Directory.Exists(path);
		}

		// Creates the file when it does not exist; true when it was created.
		public bool CreateNewFile()
		{
			if (Exists())
				return false;
			new System.IO.FileStream(path, System.IO.FileMode.CreateNew).Dispose();
			return true;
		}

		public override string ToString()
		{
			return path;
		}
	}
}

namespace Java.Interop
{
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class ExportAttribute : Attribute
	{
	}
}

namespace Android.Runtime
{
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
	public sealed class GeneratedEnumAttribute : Attribute
	{
	}
}
