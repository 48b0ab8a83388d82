/*
 * Checks behaviour that needs a running App: the localized local pages and the htm error log,
 * level filtering and rolling of that log, how WViewClient maps request URLs onto the data folder,
 * which runtime files ContentDownloader still lists, and download statuses with back-download
 * group cancelling. Each test builds its own App in a using block, so the App's folder and work
 * end with the test. A test that changes the static Lang.defaultCulture puts it back in finally so
 * later tests see the earlier culture. Files the tests plant are XOR-encoded with Security's key
 * for their own name, so the code under test has to decode them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Android.Webkit;
using Xunit;
using zalnotor.DatabaseModels;
using zalnotor.Logging;
using zalnotor.Utils;

namespace zalnotor.Tests
{
	// Job 14 and the rules under the jobs that need the app started (its data folder, log and downloads).
	public class RulesTests
	{
		// Job 14: the pages show the language table's texts for the device's culture (es-MX falls back to es), and
		// the app's errors go to its htm log, escaped, below the level it logs (Warn) left out.
		[Fact]
		public void LogFileAndLanguageTable ()
		{
			// The culture is switched before the App is built because connection.htm is already on
			// disk when it is read just after construction.
			CultureInfo culture = Lang.defaultCulture;
			Lang.defaultCulture = new CultureInfo ("es-MX");
			try {
				using (App app = new App ()) {
					string page = File.ReadAllText (Path.Combine (app.Data, "connection.htm"));
					// Both strings are Spanish texts, so they show the es table was used when the
					// page was written.
					Assert.Contains ("Reintentar", page);
					Assert.Contains ("Configurar proxy", page);
					// The command text holds markup and an ampersand, so the log line asserted
					// below proves <, > and & are written as entities and cannot break the log's
					// HTML.
					app.Page.Request ("cmd://<b>x&y</b>");
					string log = Path.Combine (app.Folder, "files", "Zalnotor_log.htm");
					// Waits until the log exists and holds the command's line, then returns its
					// text, so the check does not race the write.
					string text = App.Until (() => File.Exists (log) && File.ReadAllText (log).Contains ("Command [") ? File.ReadAllText (log) : null);
					Assert.Contains ("<font color=\"red\">[Error] Command [&lt;b&gt;x&amp;y&lt;/b&gt;] error: ", text);
					Assert.DoesNotContain ("Init.", text);
				}
			} finally {
				// Runs even when an assertion throws, because the culture is shared by every test.
				Lang.defaultCulture = culture;
			}
		}

		[Fact]
		public void LogFiltersByLevelAndRollsAtTwoMegabytes ()
		{
			// Waiting for connection.htm lets start-up finish before the test writes to the log
			// and reads it.
			using (App app = new App (connect: false)) {
				app.WaitFor ("connection.htm");
				// The live log and the rolled one share the LogEvent.LogFile prefix.
				string log = LogEvent.LogFile + "_log.htm";
				string old = LogEvent.LogFile + "_oldlog.htm";
				LogEvent.Log.Info ("quiet");
				// A warning is written in chocolate, with the exception's message in parentheses
				// after its own text.
				LogEvent.Log.Warn ("first", new Exception ("why"));
				Assert.DoesNotContain ("quiet", File.ReadAllText (log));
				Assert.Contains ("<font color=\"chocolate\">[Warn] first (why)<br/></font>", File.ReadAllText (log));
				Assert.False (File.Exists (old));
				// Padding the log with 2,048,000 bytes puts it past the roll size, so the next
				// entry moves the earlier content, "first" included, to the old log and starts the
				// live log anew.
				File.AppendAllText (log, new string ('x', 2048000));
				// The newline inside the message becomes <br/> in the htm log, as asserted below.
				LogEvent.Log.Error ("second\nline");
				Assert.Contains ("first", File.ReadAllText (old));
				string text = File.ReadAllText (log);
				Assert.DoesNotContain ("first", text);
				Assert.Contains ("[Error] second<br/>line", text);
			}
		}

		// WViewClient serves the data folder decoded, except the local pages, which are stored plain; requests served
		// at the same time each get their own file.
		[Fact]
		public void ServedPathsStayInTheDataFolder ()
		{
			using (App app = new App (connect: false)) {
				app.WaitFor ("connection.htm");
				// Bytes that vary across the buffer, so a wrong key or key offset changes the
				// served output.
				byte[] plain = Enumerable.Range (0, 10000).Select (i => (byte)(i * 7 + i / 300)).ToArray ();
				Directory.CreateDirectory (Path.Combine (app.Data, "sub"));
				foreach (string name in new [] { "lib.js", "other.htm" }) {
					byte[] stored = (byte[])plain.Clone ();
					// Each copy is encoded with the key for its own name, as the served files are
					// decoded by that name.
					Security.XORBuffer (stored, Security.GetEncryptKey (name), 0);
					File.WriteAllBytes (Path.Combine (app.Data, "sub", name), stored);
				}
				// Two files outside the data folder; the requests below reach for them with ..
				// segments and must get nothing back.
				File.WriteAllText (Path.Combine (app.Folder, "secret.txt"), "secret");
				Directory.CreateDirectory (Path.Combine (app.Folder, "files2"));
				File.WriteAllText (Path.Combine (app.Folder, "files2", "secret.txt"), "secret");
				WViewClient client = new WViewClient ();
				// Even a refused request gets a response whose MIME type follows the extension, so
				// the helper checks the type and returns the body.
				Func<string, string, byte[]> serve = (url, mime) => {
					WebResourceResponse response = client.ShouldInterceptRequest (app.Page, url);
					Assert.Equal (mime, response.MimeType);
					return ((MemoryStream)response.Data).ToArray ();
				};

				// Case differs from the disk (Sub/LIB.js against sub/lib.js), and the query and
				// fragment are dropped before the lookup.
				Assert.Equal (plain, serve ("http://app_content/data/Sub/LIB.js?v=1#top", "application/x-javascript"));
				// The ms-appdata local scheme maps to the same folder; everything after #, "?b"
				// included, is dropped.
				Assert.Equal (plain, serve ("ms-appdata:///local/data/sub/other.htm#a?b", "text/html"));
				Assert.Equal (plain, serve ("file://" + Path.Combine (app.Data, "sub", "lib.js"), "application/x-javascript"));
				// Even n asks for lib.js and odd n for other.htm, 100 of each at the same time;
				// each body must equal plain in full.
				System.Threading.Tasks.Parallel.For (0, 200, n => Assert.Equal (plain, serve ("http://app_content/data/sub/" + (n % 2 == 0 ? "lib.js" : "other.htm"), n % 2 == 0 ? "application/x-javascript" : "text/html")));
				// The local pages are compared byte for byte with the files on disk.
				foreach (string name in new [] { "start.htm", "launcher.htm", "downloader.htm", "connection.htm" })
					Assert.Equal (File.ReadAllBytes (Path.Combine (app.Data, name)), serve ("http://app_content/data/" + name, "text/html"));
				Assert.Empty (serve ("http://app_content/../secret.txt", "text/plain"));
				Assert.Empty (serve ("http://app_content/data/../../files2/secret.txt", "text/plain"));
				Assert.Empty (serve ("http://app_content/data/none.png", "image/png"));
				Assert.Empty (serve ("cmd://nothing", "text/plain"));
				// Null is returned for a host other than app_content, so WebView loads that URL
				// itself.
				Assert.Null (client.ShouldInterceptRequest (app.Page, "http://127.0.0.1:1/x.js"));
			}
		}

		[Fact]
		public void RuntimeFilesToDownload ()
		{
			using (App app = new App (connect: false)) {
				app.WaitFor ("connection.htm");
				string folder = Path.Combine (app.Data, "runtimes", "runtime97");
				Directory.CreateDirectory (Path.Combine (folder, "lib"));
				// Lines are "path,crc"; both \r\n and \n endings occur, and the trailing empty
				// line adds nothing.
				byte[] idx = Encoding.UTF8.GetBytes ("skip.js,-1\r\nlib/same.js,100\nchanged.js,200\nmissing.js,300\nunknown.js,400\nnocrc.js\n\n");
				Security.XORBuffer (idx, Security.GetEncryptKey ("runtime.idx"), 0);
				File.WriteAllBytes (Path.Combine (folder, "runtime.idx"), idx);
				File.WriteAllText (Path.Combine (folder, "lib", "same.js"), "");
				File.WriteAllText (Path.Combine (folder, "changed.js"), "");
				// Version 97 matches the runtime97 folder made above.
				Runtime runtime = new Runtime { Version = 97 };
				runtime.RuntimeFiles.Add (new RuntimeFile { Path = "lib/same.js", Crc = "100" });
				runtime.RuntimeFiles.Add (new RuntimeFile { Path = "changed.js", Crc = "199" });
				runtime.RuntimeFiles.Add (new RuntimeFile { Path = "missing.js", Crc = "300" });
				runtime.RuntimeFiles.Add (new RuntimeFile { Path = "skip.js", Crc = "1" });
				Assert.Equal (new [] { "changed.js,200", "missing.js,300", "unknown.js,400", "nocrc.js,0" },
					ContentDownloader.GetRuntimeFilesToDownload ("runtime.idx", runtime));
			}
		}

		// Downloads mark files 200 or 490 (a missing file, a path with ".."); back downloads of a cancelled group or
		// subgroup are skipped (-1) until the group is reset, and the files downloaded are recorded by course.
		[Fact]
		public void DownloadStatusesAndCancelledGroups ()
		{
			using (App app = new App ()) {
				const string tono = "curso12345601/audio.paq/tono.wav";
				DownloadFiles files = new DownloadFiles ();
				// The missing file and the path with .. end as 490, and tono.wav as 200, though
				// the .. path resolves to it.
				files.Add ("curso12345601/audio.paq/none.wav", "1");
				files.Add ("curso12345601/../curso12345601/audio.paq/tono.wav", "1");
				files.Add (tono, "1");
				Assert.Null (files.GetFirstDownloadedFile (true));
				Assert.False (files.IsAnyError);
				files.Start ();
				// Waits until every file has finished, whether it succeeded or failed.
				App.Until (() => files.DownloadingFiles.All (f => f.Status != 0));
				Assert.Equal (new [] { 490, 490, 200 }, files.DownloadingFiles.Select (f => f.Status));
				Assert.True (files.IsAnyError);
				Assert.Equal (tono, files.GetFirstDownloadedFile ().File);
				Assert.Equal ("curso12345601/audio.paq/none.wav", files.GetFirstDownloadedFile (true).File);
				// Both files the two calls returned are gone from DownloadingFiles, leaving one of
				// the three.
				Assert.Single (files.DownloadingFiles);

				BackDownloader back = new BackDownloader ();
				back.Cancel ("12345601");
				back.Cancel ("12345601-2");
				back.Cancel ("12345602-3");
				// 12345601-1 is skipped through its cancelled group, 12345602-3 through its
				// cancelled subgroup, and only 12345602-4 downloads.
				DownloadFile[] run = new [] { "12345601-1", "12345602-3", "12345602-4" }.Select (subgroup => {
					DownloadFile file = new DownloadFile (tono, "77", 0);
					back.DownloadFile (file, subgroup);
					return file;
				}).ToArray ();
				Assert.Equal (new [] { -1, -1, 200 }, run.Select (f => f.Status));
				// Resetting group 12345601 clears it and its subgroup -2 but leaves 12345602-3
				// cancelled.
				back.CancelResetGroup ("12345601");
				Assert.False (back.IsCanceledGroup ("12345601-1"));
				Assert.False (back.IsCanceledGroup ("12345601-2"));
				Assert.True (back.IsCanceledGroup ("12345602-3"));
				// The back download is recorded under course 12345601 with its path taken relative
				// to the curso folder and with the CRC it was given.
				CourseBase course = app.Main.Mdb.TableCourseBase.Single (c => c.Code == "12345601");
				Assert.Equal ("77", course.ContentFiles.Single (f => f.Path == "audio.paq/tono.wav").Crc);
			}
		}
	}
}
