// Stands in for the Android API (Android.Net, Android.Net.Wifi) on machines without the Android SDK.
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using Android.App;

namespace Android.Net
{
	public sealed class Uri : Java.Lang.Object
	{
		const string unreserved = "_-!.~'()*";
		readonly string text;

		Uri(string text)
		{
			this.text = text;
		}

		public static Uri Parse(string uriString)
		{
			return new Uri(uriString);
		}

		// Percent-encodes every UTF-8 byte except letters, digits and _-!.~'()*, as Android's Uri.encode does.
		public static string Encode(string s)
		{
			if (s == null)
				return null;
			StringBuilder encoded = new StringBuilder();
			foreach (byte b in Encoding.UTF8.GetBytes(s))
			{
				if ((b >= 'a' && b <= 'z') || (b >= 'A' && b <= 'Z') || (b >= '0' && b <= '9') || unreserved.IndexOf((char)b) >= 0)
					encoded.Append((char)b);
				else
					encoded.Append('%').Append(b.ToString("X2"));
			}
			return encoded.ToString();
		}

		public override string ToString()
		{
			return text;
		}
	}

	public class ConnectivityManager : Java.Lang.Object
	{
		internal ConnectivityManager()
		{
		}

		// The machine's first working network interface, reported with the type Device.Network says; null when there is none.
		public NetworkInfo ActiveNetworkInfo
		{
			get
			{
				NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel && n.OperationalStatus != OperationalStatus.Down);
				return nic == null ? null : new NetworkInfo(nic, Device.Network);
			}
		}
	}

	public class NetworkInfo : Java.Lang.Object
	{
		readonly NetworkInterface nic;

		internal NetworkInfo(NetworkInterface nic, ConnectivityType type)
		{
			this.nic = nic;
			Type = type;
		}

		public bool IsAvailable
		{
			get { return nic.OperationalStatus != OperationalStatus.NotPresent; }
		}

		public bool IsConnected
		{
			get { return nic.OperationalStatus == OperationalStatus.Up || nic.OperationalStatus == OperationalStatus.Unknown; }
		}

		public ConnectivityType Type { get; }
	}

	public enum ConnectivityType
	{
		Mobile = 0,
		Wifi = 1,
		MobileMms = 2,
		MobileSupl = 3,
		MobileDun = 4,
		MobileHipri = 5,
		Wimax = 6,
		Ethernet = 9
	}
}

namespace Android.Net.Wifi
{
	public class WifiManager : Java.Lang.Object
	{
		internal WifiManager()
		{
		}

		public WifiInfo ConnectionInfo
		{
			get { return new WifiInfo(); }
		}
	}

	public class WifiInfo : Java.Lang.Object
	{
		internal WifiInfo()
		{
		}

		// Android 6 and later report this address to apps.
		public string MacAddress
		{
			get { return "02:00:00:00:00:00"; }
		}
	}
}
