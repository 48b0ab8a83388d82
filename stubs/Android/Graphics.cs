// Stands in for the Android API (Android.Graphics) on machines without the Android SDK.
namespace Android.Graphics
{
	public struct Color
	{
		public Color(int r, int g, int b, int a)
		{
			R = (byte)r;
			G = (byte)g;
			B = (byte)b;
			A = (byte)a;
		}

		public byte A { get; }
		public byte R { get; }
		public byte G { get; }
		public byte B { get; }

		public static Color White
		{
			get { return new Color(255, 255, 255, 255); }
		}

		public static Color Argb(int alpha, int red, int green, int blue)
		{
			return new Color(red, green, blue, alpha);
		}
	}

	public class Rect : Java.Lang.Object
	{
		public int Left;
		public int Top;
		public int Right;
		public int Bottom;

		public int Height()
		{
			return Bottom - Top;
		}

		/// <summary>
		/// Internal in this stub, unlike Android, where Rect.Set is public to apps.
		/// </summary>
		internal void Set(int left, int top, int right, int bottom)
		{
			Left = left;
			Top = top;
			Right = right;
			Bottom = bottom;
		}
	}
}
