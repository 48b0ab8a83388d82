using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Webkit;
using Server;
using Xunit;
using zalnotor.Utils;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace zalnotor.Tests
{
	// Runs the app as examples/Host does: MainView launched in the Android stand-in, on a device folder of its own,
	// against stubs/Server on a free loopback port, pointed at it through the connection page's own settings.
	sealed class App : IDisposable
	{
		static readonly string[] runtimePaths = (string[])Program.REMOTE_RUNTIMEPATH.Clone ();
		static readonly string[] coursesPaths = (string[])Program.REMOTE_COURSESPATH.Clone ();

		readonly List<string> shown = new List<string> ();
		readonly ManualResetEventSlim exited = new ManualResetEventSlim ();
		readonly bool ownFolder;
		int mark;

		internal StubServer Server { get; private set; }
		internal string Folder { get; private set; }
		internal int ExitCode { get; private set; }

		internal string Data {
			get { return Path.Combine (Folder, "files", "data"); }
		}

		// A first start (connect: the connection page is answered with the server's address as content server and
		// proxy), or, with earlier, a start on the device folder and server of an earlier run; both wait for the portal
		// unless told not to.
		internal App (bool connect = true, App earlier = null, bool portal = true)
		{
			Server = earlier == null ? new StubServer (StubServer.DefaultDataFolder) : earlier.Server;
			ownFolder = earlier == null;
			Folder = earlier == null ? Path.Combine (Path.GetTempPath (), "zalnotor-tests", Guid.NewGuid ().ToString ("n")) : earlier.Folder;
			if (earlier == null)
				Server.Start ();
			Device.Reset ();
			Device.Folder = Folder;
			Device.Network = Android.Net.ConnectivityType.Wifi;
			Device.Output = line => {
				lock (shown) {
					shown.Add (line);
					Monitor.PulseAll (shown);
				}
			};
			Java.Lang.JavaSystem.ExitHandler = code => {
				ExitCode = code;
				exited.Set ();
			};
			typeof (Settings).GetField ("dict", BindingFlags.NonPublic | BindingFlags.Static).SetValue (null, new Dictionary<string, object> ());
			Program.cncp_server = null;
			Program.proxy_server = Program.proxy_user = Program.proxy_password = String.Empty;
			runtimePaths.CopyTo (Program.REMOTE_RUNTIMEPATH, 0);
			coursesPaths.CopyTo (Program.REMOTE_COURSESPATH, 0);
			Program.REMOTE_ACTIVE = 0;
			Program.lms_zalnotor = true;
			MainView.Proxy = null;
			Online ();
			Device.Launch (typeof (MainView).Assembly);
			if (connect) {
				WaitFor ("connection.htm");
				Page.Request ("cmd://retry?proxy_server=" + Server.Address + "&cncp_server=" + Server.Address);
			}
			if ((connect || earlier != null) && portal)
				WaitForPortal ();
		}

		internal MainView Main {
			get { return MainView._this; }
		}

		internal WebView Page {
			get { return Until (() => Device.ScreenWebView); }
		}

		internal string Js (string script)
		{
			return Page.Evaluate (script);
		}

		// The script's value, null while it is undefined or null.
		internal string Value (string script)
		{
			string value = Js (script);
			return value == "undefined" || value == "null" ? null : value;
		}

		// The portal's command (the page's own runtime sends it to LMS_AndroidGateway) and its LMS.Return answer.
		internal string Lms (string query)
		{
			string signature = Js ("Portal.Send('" + query + "')");
			return Until (() => Value ("JSON.stringify(LMS.answers[" + signature + "])"));
		}

		internal void Login ()
		{
			Assert.Contains ("\"OK\"", Lms ("cmd=LOGIN&user=alumno&password=alumno123&server=www.zalnotor.net"));
			string session = Js ("LMS.last.session");
			Lms ("cmd=LOAD_DATA&session=" + session);
			Lms ("cmd=LIST_ENROLMENTS&session=" + session);
			Lms ("cmd=GET_ENROLMENT_CONTENT&enrolment_id=501&enrolmentid=501&session=" + session);
		}

		// Launches a lesson from the portal and waits until its content is ready.
		internal void Launch (string query)
		{
			Js ("Portal.Launch('" + query + "')");
			WaitFor ("ContenidoListo");
		}

		internal void WaitForPortal ()
		{
			WaitFor ("start.htm");
			Until (() => Device.ScreenWebView != null && Device.ScreenWebView.Url.EndsWith ("start.htm"));
		}

		// The app finds the network through the content server's connection check, cached for 10 s.
		internal void Offline ()
		{
			Server.Stop ();
			NetworkInfo.lastStatTicks = 0;
		}

		internal void Online ()
		{
			NetworkInfo.networkStatus = NetworkStatus.Offline;
			NetworkInfo.lastStatTicks = 0;
		}

		// True when a line shown since the last wait contains the text.
		internal bool WaitFor (string text, int timeout = 60000)
		{
			Stopwatch watch = Stopwatch.StartNew ();
			lock (shown) {
				while (true) {
					for (; mark < shown.Count; mark++) {
						if (shown [mark].Contains (text)) {
							mark++;
							return true;
						}
					}
					int left = timeout - (int)watch.ElapsedMilliseconds;
					Assert.True (left > 0, "not shown: " + text + "\n" + String.Join ("\n", shown.Skip (Math.Max (0, shown.Count - 30))));
					Monitor.Wait (shown, left);
				}
			}
		}

		internal bool Shown (string text)
		{
			lock (shown)
				return shown.Any (l => l.Contains (text));
		}

		internal static T Until<T> (Func<T> value, int timeout = 60000)
		{
			Stopwatch watch = Stopwatch.StartNew ();
			while (true) {
				T v = value ();
				if (v != null && !v.Equals (default (T)))
					return v;
				Assert.True (watch.ElapsedMilliseconds < timeout, "timed out");
				Thread.Sleep (50);
			}
		}

		// The dialog the app shows: the button is pressed as a user would.
		internal string Dialog (string button)
		{
			AlertDialog dialog = Until (() => Device.Dialogs.FirstOrDefault ());
			string message = dialog.Message;
			Assert.True (Device.Press (button));
			return message;
		}

		// Ends the session as the app does (CloseApp): the database is saved and the process would end.
		internal void Close ()
		{
			if (!exited.IsSet)
				Main.ExitApplication ();
			Assert.True (exited.Wait (30000), "the app did not end");
		}

		public void Dispose ()
		{
			try {
				if (!exited.IsSet && MainView._this != null)
					Close ();
			} catch {
			}
			Device.Reset ();
			if (ownFolder) {
				Server.Dispose ();
				try {
					Directory.Delete (Folder, true);
				} catch {
				}
			}
		}
	}
}
