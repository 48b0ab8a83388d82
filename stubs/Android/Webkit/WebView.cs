// Stands in for the Android API (Android.Webkit WebView) on machines without the Android SDK: pages load through the client, scripts run in Jint.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Util;
using Android.Views;
using Jint.Native;
using Jint.Runtime;

namespace Android.Webkit
{
	public class WebView : View
	{
		static bool debugging;
		readonly WebSettings settings = new WebSettings();
		readonly Dictionary<string, Java.Lang.Object> interfaces = new Dictionary<string, Java.Lang.Object>();
		readonly List<string> history = new List<string>();
		WebViewClient client = new WebViewClient();
		internal WebChromeClient ChromeClient;
		JsPage page;

		public WebView(Context context) : base(context)
		{
		}

		public WebSettings Settings
		{
			get { return settings; }
		}

		// The url of the page loaded last.
		public string Url { get; private set; }

		// With debugging enabled, script errors are printed with their JavaScript stack.
		internal static bool Debugging
		{
			get { return debugging; }
		}

		internal JsPage Page
		{
			get { return page ?? (page = new JsPage(this, "about:blank", interfaces)); }
		}

		public static void SetWebContentsDebuggingEnabled(bool enabled)
		{
			debugging = enabled;
		}

		public void SetWebViewClient(WebViewClient client)
		{
			this.client = client ?? new WebViewClient();
		}

		public void SetWebChromeClient(WebChromeClient client)
		{
			ChromeClient = client;
		}

		// The object is a global of the pages loaded from now on.
		public void AddJavascriptInterface(Java.Lang.Object obj, string name)
		{
			interfaces[name] = obj;
		}

		// Asynchronous as on Android: the page loads later on the UI thread. A javascript: url runs in the current page now.
		public void LoadUrl(string url)
		{
			if (url.StartsWith("javascript:"))
				Page.Execute(url.Substring(11), Url);
			else
				Device.Enqueue(() => Load(url, true));
		}

		public void EvaluateJavascript(string script, IValueCallback resultCallback)
		{
			JsValue result = Page.Execute(script, Url);
			if (resultCallback != null)
				resultCallback.OnReceiveValue(Page.Json(result));
		}

		public void GoBack()
		{
			if (history.Count < 2)
				return;
			history.RemoveAt(history.Count - 1);
			string url = history[history.Count - 1];
			Device.Enqueue(() => Load(url, false));
		}

		// Host side: runs the script in the page on the UI thread, waits, and returns its result as a JavaScript string
		// ("undefined" for no value), or null after a script error.
		public string Evaluate(string script)
		{
			string result = null;
			Device.Run(() =>
			{
				JsValue value = Page.Execute(script, Url);
				result = value == null ? null : TypeConverter.ToString(value);
			});
			return result;
		}

		// Host side: the page requests the url. As on a WebView's network thread, the WebViewClient is asked on the
		// calling thread. Returns the body as UTF-8 text, or null when nothing answered.
		public string Request(string url)
		{
			try
			{
				return Text(Fetch(url));
			}
			catch (FetchException)
			{
				return null;
			}
		}

		void Load(string url, bool record)
		{
			WebResourceResponse response;
			try
			{
				response = Fetch(url);
			}
			catch (FetchException e)
			{
				client.OnReceivedError(this, e.Error, e.Message, url);
				return;
			}
			string text = Text(response);
			Url = url;
			if (record)
				history.Add(url);
			page = new JsPage(this, url, interfaces);
			if (settings.JavaScriptEnabled && (response.MimeType ?? string.Empty).Contains("html"))
				page.RunScripts(text);
			Log.Print("page loaded: " + url);
			client.OnPageFinished(this, url);
		}

		static string Text(WebResourceResponse response)
		{
			if (response.Data == null)
				return string.Empty;
			using (StreamReader reader = new StreamReader(response.Data, System.Text.Encoding.UTF8))
				return reader.ReadToEnd();
		}

		WebResourceResponse Fetch(string url)
		{
			WebResourceResponse response = client.ShouldInterceptRequest(this, url);
			if (response != null)
				return response;
			if (url.StartsWith("http://") || url.StartsWith("https://"))
				return Download(url);
			if (url.StartsWith("file://") && settings.AllowFileAccess)
			{
				string path = new System.Uri(url).LocalPath;
				if (!File.Exists(path))
					throw new FetchException(ClientError.FileNotFound, "net::ERR_FILE_NOT_FOUND");
				return new WebResourceResponse(path.EndsWith(".htm") || path.EndsWith(".html") ? "text/html" : "text/plain", "utf-8", File.OpenRead(path));
			}
			throw new FetchException(ClientError.UnsupportedScheme, "net::ERR_UNKNOWN_URL_SCHEME");
		}

		// Through the proxy the app sets as WebRequest.DefaultWebProxy; any HTTP answer counts, as on Android.
		WebResourceResponse Download(string url)
		{
#pragma warning disable SYSLIB0014
			IWebProxy proxy = WebRequest.DefaultWebProxy;
#pragma warning restore SYSLIB0014
			// These machines reach no https site: through the proxy, an https address is asked of the proxy as a plain
			// request, which the server stand-in answers (its document viewer among them).
			if (proxy != null && url.StartsWith("https://") && !proxy.IsBypassed(new System.Uri(url)))
				url = "http://" + url.Substring("https://".Length);
			try
			{
				using (HttpClientHandler handler = new HttpClientHandler { Proxy = proxy, UseProxy = proxy != null })
				using (HttpClient http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) })
				{
					http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", settings.UserAgentString);
					using (HttpResponseMessage answer = http.GetAsync(url).GetAwaiter().GetResult())
					{
						byte[] body = answer.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
						string type = answer.Content.Headers.ContentType == null ? "text/html" : answer.Content.Headers.ContentType.MediaType;
						return new WebResourceResponse(type, "utf-8", new MemoryStream(body));
					}
				}
			}
			catch (HttpRequestException e)
			{
				throw new FetchException(e.HttpRequestError == HttpRequestError.NameResolutionError ? ClientError.HostLookup : ClientError.Connect, e.Message);
			}
			catch (TaskCanceledException e)
			{
				throw new FetchException(ClientError.Timeout, e.Message);
			}
		}

		sealed class FetchException : Exception
		{
			internal readonly ClientError Error;

			internal FetchException(ClientError error, string message) : base(message)
			{
				Error = error;
			}
		}
	}
}
