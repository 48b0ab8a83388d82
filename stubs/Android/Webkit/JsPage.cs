// Stands in for the Android API (the page side of Android.Webkit.WebView) on machines without the Android SDK: one Jint engine a page.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.App;
using Android.Util;
using Jint;
using Jint.Native;
using Jint.Native.Json;
using Jint.Native.Object;
using Jint.Runtime;
using Jint.Runtime.Interop;

namespace Android.Webkit
{
	// Globals: window (the global object itself), console.log, a minimal document (createElement, head/body.appendChild
	// loading an element's src, running it for a script, then its onload or onerror), setTimeout, and the WebView's
	// JavaScript interfaces, of which only the [JavascriptInterface] methods are visible.
	sealed class JsPage
	{
		/// <summary>
		/// Scripts are found by pattern rather than parsed, and each one runs whatever its type
		/// attribute says, whereas a browser runs only JavaScript types.
		/// </summary>
		static readonly Regex scripts = new Regex(@"<script\b([^>]*)>(.*?)</script\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		static readonly Regex source = new Regex(@"\bsrc\s*=\s*([""']?)([^""'\s>]*)\1", RegexOptions.IgnoreCase);
		static readonly Regex scheme = new Regex(@"^[a-zA-Z][a-zA-Z0-9+.-]*:");
		readonly WebView view;
		readonly string url;
		readonly Engine engine;
		int timers;

		internal JsPage(WebView view, string url, IDictionary<string, Java.Lang.Object> interfaces)
		{
			this.view = view;
			this.url = url;
			engine = new Engine(options => options.SetTypeResolver(new TypeResolver { MemberFilter = member => member.IsDefined(typeof(JavascriptInterfaceAttribute)) }));
			engine.SetValue("window", engine.Global);
			JsObject console = new JsObject(engine);
			console.Set("log", Function("log", args =>
			{
				Log.Print("console: " + string.Join(" ", args.Select(a => TypeConverter.ToString(a))));
				return JsValue.Undefined;
			}));
			engine.SetValue("console", console);
			JsObject document = new JsObject(engine);
			document.Set("createElement", Function("createElement", args =>
			{
				JsObject element = new JsObject(engine);
				element.Set("tagName", TypeConverter.ToString(Arg(args, 0)).ToUpperInvariant());
				return element;
			}));
			document.Set("head", Node());
			document.Set("body", Node());
			engine.SetValue("document", document);
			engine.SetValue("setTimeout", Function("setTimeout", args => SetTimeout(Arg(args, 0), TypeConverter.ToNumber(Arg(args, 1)))));
			foreach (KeyValuePair<string, Java.Lang.Object> item in interfaces)
				engine.SetValue(item.Key, item.Value);
		}

		// Runs the page's <script> elements in order; a src is requested relative to the page url.
		internal void RunScripts(string html)
		{
			foreach (Match script in scripts.Matches(html))
			{
				Match src = source.Match(script.Groups[1].Value);
				if (!src.Success)
				{
					Execute(script.Groups[2].Value, url);
					continue;
				}
				// async and defer are ignored here: each src is fetched and run before the next
				// script, unlike a browser.
				string target = Resolve(WebUtility.HtmlDecode(src.Groups[2].Value));
				string code = view.Request(target);
				if (code == null)
					Log.Print("script error: cannot load " + target + " (" + url + ")");
				else
					Execute(code, target);
			}
		}

		// The completion value of the script, null after an error, which is printed.
		internal JsValue Execute(string code, string origin)
		{
			return Guard(() => engine.Evaluate(code, origin ?? url), origin ?? url);
		}

		internal string Json(JsValue value)
		{
			if (value == null || value.IsUndefined())
				return "null";
			JsValue json = new JsonSerializer(engine).Serialize(value);
			return json.IsUndefined() ? "null" : json.ToString();
		}

		JsValue Guard(Func<JsValue> run, string origin)
		{
			try
			{
				return run();
			}
			catch (Exception e)
			{
				JavaScriptException js = e as JavaScriptException;
				Log.Print("script error: " + e.Message + (e.Message.Contains(origin) ? string.Empty : " (" + origin + ")") + (js != null && WebView.Debugging ? "\n" + js.JavaScriptStackTrace : string.Empty));
				return null;
			}
		}

		JsObject Node()
		{
			JsObject node = new JsObject(engine);
			node.Set("appendChild", Function("appendChild", args =>
			{
				Append(Arg(args, 0));
				return Arg(args, 0);
			}));
			return node;
		}

		// Loads the element's src later on the UI thread, as a browser does.
		void Append(JsValue node)
		{
			// Nothing is added to a tree, and an appended script without a src does nothing here,
			// while a browser runs its inline text.
			ObjectInstance element = node as ObjectInstance;
			if (element == null || element.Get("src").IsUndefined() || element.Get("src").IsNull())
				return;
			string target = Resolve(TypeConverter.ToString(element.Get("src")));
			bool isScript = TypeConverter.ToString(element.Get("tagName")) == "SCRIPT";
			Device.Enqueue(() =>
			{
				if (view.Page != this)
					return;
				string code = view.Request(target);
				if (code != null && isScript)
					Execute(code, target);
				JsValue handler = element.Get(code != null ? "onload" : "onerror");
				if (handler.IsCallable())
					Guard(() => engine.Invoke(handler, element, new object[0]), target);
			});
		}

		/// <summary>
		/// Arguments after the delay are not passed to the handler as they are in browsers, and
		/// there is no clearTimeout, so the returned id cancels nothing.
		/// </summary>
		JsValue SetTimeout(JsValue handler, double delay)
		{
			Task.Delay(double.IsNaN(delay) || delay < 0 ? 0 : (int)delay).ContinueWith(t => Device.Enqueue(() =>
			{
				if (view.Page != this)
					return;
				if (handler.IsCallable())
					Guard(() => engine.Invoke(handler), url);
				else
					Execute(TypeConverter.ToString(handler), url);
			}));
			return ++timers;
		}

		string Resolve(string src)
		{
			System.Uri resolved;
			if (scheme.IsMatch(src) || !System.Uri.TryCreate(new System.Uri(url), src, out resolved))
				return src;
			return resolved.AbsoluteUri;
		}

		ClrFunction Function(string name, Func<JsValue[], JsValue> body)
		{
			return new ClrFunction(engine, name, (thisObject, arguments) => body(arguments));
		}

		static JsValue Arg(JsValue[] args, int index)
		{
			return index < args.Length ? args[index] : JsValue.Undefined;
		}
	}
}
