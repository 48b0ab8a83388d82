// Stands in for the Android API (Android.OS, Android.Telephony) on machines without the Android SDK.
using System;
using System.IO;
using System.Linq;
using Android.Content;

namespace Android.OS
{
	public class Bundle : Java.Lang.Object
	{
	}

	public interface IBinder
	{
	}

	public class Binder : Java.Lang.Object, IBinder
	{
	}

	public static class Build
	{
		public static class VERSION
		{
			// The stand-in is an Android 9 device.
			public static BuildVersionCodes SdkInt
			{
				get { return BuildVersionCodes.P; }
			}
		}
	}

	public enum BuildVersionCodes
	{
		Jellybean = 16,
		JellybeanMr1 = 17,
		JellybeanMr2 = 18,
		Kitkat = 19,
		P = 28
	}

	// The policy is kept per thread; the stand-in reports no violations.
	public static class StrictMode
	{
		[ThreadStatic]
		internal static ThreadPolicy Policy;

		public static void SetThreadPolicy(ThreadPolicy policy)
		{
			Policy = policy;
		}

		public sealed class ThreadPolicy : Java.Lang.Object
		{
			internal readonly bool PermitsAll;

			ThreadPolicy(bool permitsAll)
			{
				PermitsAll = permitsAll;
			}

			public sealed class Builder
			{
				bool permitAll;

				public Builder PermitAll()
				{
					permitAll = true;
					return this;
				}

				public ThreadPolicy Build()
				{
					return new ThreadPolicy(permitAll);
				}
			}
		}
	}

	// File system statistics of the drive that holds the path.
	public class StatFs : Java.Lang.Object
	{
		const int blockSize = 4096;
		readonly DriveInfo drive;

		public StatFs(string path)
		{
			string full = Path.GetFullPath(path).TrimEnd('/') + "/";
			drive = DriveInfo.GetDrives().Where(d => full.StartsWith(d.RootDirectory.FullName.TrimEnd('/') + "/")).OrderByDescending(d => d.RootDirectory.FullName.Length).First();
		}

		public long TotalBytes
		{
			get { return drive.TotalSize; }
		}

		public long AvailableBytes
		{
			get { return drive.AvailableFreeSpace; }
		}

		public int BlockSize
		{
			get { return blockSize; }
		}

		public int BlockCount
		{
			get { return (int)(TotalBytes / blockSize); }
		}

		public int AvailableBlocks
		{
			get { return (int)(AvailableBytes / blockSize); }
		}
	}

	public class PowerManager : Java.Lang.Object
	{
		internal PowerManager()
		{
		}

		public static PowerManager FromContext(Context context)
		{
			return (PowerManager)context.GetSystemService(Context.PowerService);
		}

		public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag)
		{
			return new WakeLock(tag);
		}

		// Reference counted, as Android's wake locks are by default.
		public class WakeLock : Java.Lang.Object
		{
			readonly string tag;
			int count;

			internal WakeLock(string tag)
			{
				this.tag = tag;
			}

			public void Acquire()
			{
				lock (this) count++;
			}

			public void Release()
			{
				lock (this)
				{
					if (count == 0)
						throw new InvalidOperationException("WakeLock under-locked " + tag);
					count--;
				}
			}
		}
	}

	public enum WakeLockFlags
	{
		Full = 26
	}
}

namespace Android.Telephony
{
	// The device is a tablet without a phone radio.
	public class TelephonyManager : Java.Lang.Object
	{
		internal TelephonyManager()
		{
		}

		public PhoneType PhoneType
		{
			get { return PhoneType.None; }
		}
	}

	public enum PhoneType
	{
		None = 0
	}
}
