// The host's part, which Android plays on a device: it launches the app's launcher activity in the Android stand-in
// and then does what a user would, one command a line from standard input (see README).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Android.App;

static class Program
{
	static readonly List<string> shown = new List<string> ();

	static int Main ()
	{
		Device.Output = line => {
			lock (shown) {
				shown.Add (line);
				Monitor.PulseAll (shown);
			}
			Console.WriteLine (line);
		};
		Java.Lang.JavaSystem.ExitHandler = code => {
			Console.WriteLine ("app exited (" + code + ")");
			Environment.Exit (code);
		};
		Device.Launch (typeof (zalnotor.Resource).Assembly);

		string line;
		while ((line = Console.ReadLine ()) != null) {
			line = line.Trim ();
			if (line.Length == 0 || line.StartsWith ("#"))
				continue;
			int space = line.IndexOf (' ');
			string verb = space < 0 ? line : line.Substring (0, space);
			string arg = space < 0 ? String.Empty : line.Substring (space + 1).Trim ();
			Console.WriteLine ("> " + line);
			switch (verb) {
			case "js":
			case "url":
				Android.Webkit.WebView page = Device.ScreenWebView;
				if (page == null)
					Console.WriteLine ("no page is on screen");
				else
					Console.WriteLine ("= " + (verb == "js" ? page.Evaluate (arg) : page.Request (arg)));
				break;
			case "press":
				if (!Device.Press (arg))
					Console.WriteLine ("no dialog is open");
				break;
			case "back":
				Device.Back ();
				break;
			case "pause":
				Device.Pause ();
				break;
			case "resume":
				Device.Resume ();
				break;
			case "sleep":
				Thread.Sleep (int.Parse (arg));
				break;
			case "wait":
				if (!WaitFor (arg, 60000))
					Console.WriteLine ("not shown within 60 s: " + arg);
				break;
			case "quit":
				return 0;
			default:
				Console.WriteLine ("commands: js <script>, url <url>, press <button>, back, pause, resume, sleep <ms>, wait <text>, quit");
				break;
			}
		}
		// End of input: give a session that is closing (back key, exit) the time to save and end.
		Thread.Sleep (10000);
		return 0;
	}

	// Waits until a line shown since the last wait contains the text.
	static int seen = 0;
	static bool WaitFor (string text, int timeout)
	{
		Stopwatch watch = Stopwatch.StartNew ();
		lock (shown) {
			while (true) {
				for (; seen < shown.Count; seen++) {
					if (shown [seen].Contains (text)) {
						seen++;
						return true;
					}
				}
				int left = timeout - (int)watch.ElapsedMilliseconds;
				if (left <= 0)
					return false;
				Monitor.Wait (shown, left);
			}
		}
	}
}
