// Stands in for the Android API (Android.Webkit clients, settings, responses) on machines without the Android SDK.
using System;
using Android.Runtime;
using Android.Util;

namespace Android.Webkit
{
	public class WebViewClient : Java.Lang.Object
	{
		// Every request of a page (the page itself, its scripts, its elements' src) is asked here first; null lets the
		// WebView load it itself.
		public virtual WebResourceResponse ShouldInterceptRequest(WebView view, string url)
		{
			return null;
		}

		// Called when a page and its scripts have run; nothing more to do by default.
		public virtual void OnPageFinished(WebView view, string url)
		{
		}

		// A WebView shows an error page by default; the stand-in prints it.
		public virtual void OnReceivedError(WebView view, [GeneratedEnum] ClientError errorCode, string description, string failingUrl)
		{
			Log.Print("page error: " + failingUrl + ": (" + errorCode + ") " + description);
		}
	}

	// The browser UI a page may ask for (title, alerts, progress); the stand-in shows none of it.
	public class WebChromeClient : Java.Lang.Object
	{
	}

	public class WebResourceResponse : Java.Lang.Object
	{
		public WebResourceResponse(string mimeType, string encoding, System.IO.Stream data)
		{
			MimeType = mimeType;
			Encoding = encoding;
			Data = data;
		}

		public string MimeType { get; set; }

		public string Encoding { get; set; }

		public System.IO.Stream Data { get; set; }
	}

	public interface IValueCallback
	{
		// The value as JSON, as Android gives it.
		void OnReceiveValue(string value);
	}

	// Only methods with this attribute are reachable from the page's scripts.
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class JavascriptInterfaceAttribute : Attribute
	{
	}

	public enum CacheModes
	{
		Default = -1,
		NoCache = 2
	}

	public enum ClientError
	{
		Unknown = -1,
		HostLookup = -2,
		Connect = -6,
		Timeout = -8,
		UnsupportedScheme = -10,
		FileNotFound = -14
	}

	public class WebSettings : Java.Lang.Object
	{
		internal WebSettings()
		{
		}

		public string UserAgentString { get; set; } = "Mozilla/5.0 (Linux; Android 9; Device) AppleWebKit/537.36 (KHTML, like Gecko) Version/4.0 Chrome/74.0.3729.157 Safari/537.36";

		public bool JavaScriptEnabled { get; set; }

		public bool DomStorageEnabled { get; set; }

		public bool DatabaseEnabled { get; set; }

		public bool AllowContentAccess { get; set; } = true;

		public bool AllowFileAccess { get; set; } = true;

		public bool AllowUniversalAccessFromFileURLs { get; set; }

		public bool MediaPlaybackRequiresUserGesture { get; set; } = true;

		public CacheModes CacheMode { get; set; } = CacheModes.Default;

		public bool LoadWithOverviewMode { get; set; }

		public bool UseWideViewPort { get; set; }

		public bool BuiltInZoomControls { get; set; }

		public bool DisplayZoomControls { get; set; } = true;

		internal bool SupportZoom = true;

		public void SetSupportZoom(bool support)
		{
			SupportZoom = support;
		}
	}
}
