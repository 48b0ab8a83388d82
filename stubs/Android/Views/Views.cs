// Stands in for the Android API (Android.Views, Android.Widget, input method) on machines without the Android SDK.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Webkit;

namespace Android.Views
{
	public class View : Java.Lang.Object
	{
		internal ViewGroup.LayoutParams LayoutParameters;
		internal Window AttachedWindow;
		internal Color Background;

		public View(Context context)
		{
		}

		public event EventHandler<LayoutChangeEventArgs> LayoutChange;

		public int Id { get; set; }

		public ViewGroup Parent { get; internal set; }

		public bool Focusable { get; set; }

		public bool FocusableInTouchMode { get; set; }

		public bool HapticFeedbackEnabled { get; set; } = true;

		public bool Clickable { get; set; }

		// Laid out to fill its parent unless its layout params give a height; the window is the screen.
		public int Height
		{
			get
			{
				if (Parent == null)
					return AttachedWindow != null ? Device.ScreenHeight : 0;
				if (LayoutParameters != null && LayoutParameters.Height >= 0)
					return LayoutParameters.Height;
				return Parent.Height;
			}
		}

		// The token of the window the view is attached to, null when it is not attached.
		public IBinder WindowToken
		{
			get
			{
				View root = this;
				while (root.Parent != null)
					root = root.Parent;
				return root.AttachedWindow != null ? root.AttachedWindow.Token : null;
			}
		}

		public void SetBackgroundColor(Color color)
		{
			Background = color;
		}

		// The screen has no system bars and no soft keyboard: the whole screen is visible.
		public void GetWindowVisibleDisplayFrame(Rect outRect)
		{
			outRect.Set(0, 0, Device.ScreenWidth, Device.ScreenHeight);
		}

		internal void OnLayout()
		{
			LayoutChange?.Invoke(this, new LayoutChangeEventArgs());
		}

		// The view and, for a ViewGroup, its descendants in child order.
		internal virtual IEnumerable<View> Tree()
		{
			yield return this;
		}

		public class LayoutChangeEventArgs : EventArgs
		{
		}
	}

	public class ViewGroup : View
	{
		readonly List<View> children = new List<View>();

		public ViewGroup(Context context) : base(context)
		{
		}

		public int ChildCount
		{
			get { lock (children) return children.Count; }
		}

		public View GetChildAt(int index)
		{
			lock (children) return index >= 0 && index < children.Count ? children[index] : null;
		}

		public void AddView(View child)
		{
			AddView(child, new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent));
		}

		public void AddView(View child, LayoutParams @params)
		{
			if (child.Parent != null)
				throw new InvalidOperationException("The specified child already has a parent. You must call removeView() on the child's parent first.");
			lock (children) children.Add(child);
			child.Parent = this;
			child.LayoutParameters = @params;
			child.OnLayout();
		}

		public void RemoveView(View view)
		{
			lock (children)
			{
				if (!children.Remove(view))
					return;
			}
			view.Parent = null;
		}

		internal void RemoveAllViews()
		{
			foreach (View child in Children())
				RemoveView(child);
		}

		View[] Children()
		{
			lock (children) return children.ToArray();
		}

		internal override IEnumerable<View> Tree()
		{
			yield return this;
			foreach (View child in Children())
				foreach (View view in child.Tree())
					yield return view;
		}

		public class LayoutParams : Java.Lang.Object
		{
			public const int MatchParent = -1;

			public LayoutParams(int width, int height)
			{
				Width = width;
				Height = height;
			}

			public int Width { get; set; }

			public int Height { get; set; }
		}
	}

	// An activity's window: its content view group, the root of what SetContentView inflates.
	public sealed class Window
	{
		internal readonly IBinder Token = new Android.OS.Binder();

		internal Window()
		{
			DecorView = new ViewGroup(null) { AttachedWindow = this };
		}

		public ViewGroup DecorView { get; }
	}

	public enum Keycode
	{
		Back = 4
	}

	public class KeyEvent : Java.Lang.Object
	{
		public KeyEvent(Keycode keyCode)
		{
			KeyCode = keyCode;
		}

		public Keycode KeyCode { get; }
	}

	// Builds the views of <app folder>/Resources/layout/<name>.axml, the name found through the app's Resource class.
	static class LayoutInflater
	{
		static readonly XNamespace android = "http://schemas.android.com/apk/res/android";

		internal static View Inflate(Context context, int layoutId)
		{
			Type resource = context.App.GetTypes().First(t => t.Name == "Resource" && !t.IsNested);
			string name = NameOf(resource.GetNestedType("Layout"), layoutId);
			XElement root = XDocument.Load(Path.Combine(context.AppFolder, "Resources", "layout", name + ".axml")).Root;
			return Build(context, root, resource.GetNestedType("Id"));
		}

		static string NameOf(Type ids, int id)
		{
			return ids.GetFields(BindingFlags.Public | BindingFlags.Static).First(f => (int)f.GetValue(null) == id).Name;
		}

		static View Build(Context context, XElement element, Type ids)
		{
			string tag = element.Name.LocalName;
			View view;
			if (tag == "WebView" || tag == "android.webkit.WebView")
				view = new WebView(context);
			else if (element.HasElements || tag.EndsWith("Layout"))
				view = new ViewGroup(context);
			else
				view = new View(context);
			string id = (string)element.Attribute(android + "id");
			if (id != null)
				view.Id = (int)ids.GetField(id.Substring(id.IndexOf('/') + 1)).GetValue(null);
			ViewGroup group = view as ViewGroup;
			if (group != null)
			{
				foreach (XElement child in element.Elements())
					group.AddView(Build(context, child, ids), new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
			}
			return view;
		}
	}
}

namespace Android.Views.InputMethods
{
	// The device has no soft keyboard, and page views have no text fields taking input.
	public class InputMethodManager : Java.Lang.Object
	{
		internal InputMethodManager()
		{
		}

		public bool IsAcceptingText
		{
			get { return false; }
		}

		// Returns whether a keyboard was shown and is now hidden.
		public bool HideSoftInputFromWindow(IBinder windowToken, int flags)
		{
			return false;
		}
	}
}

namespace Android.Widget
{
	using Android.Views;

	public class ImageView : View
	{
		internal ScaleType Scale = ScaleType.FitCenter;
		internal int ResourceId;

		public ImageView(Context context) : base(context)
		{
		}

		public void SetScaleType(ScaleType scaleType)
		{
			Scale = scaleType;
		}

		public void SetImageResource(int resId)
		{
			ResourceId = resId;
		}

		public enum ScaleType
		{
			Center,
			FitCenter
		}
	}
}
