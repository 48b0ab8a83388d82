using System;
using System.IO;
using System.Linq;
using Android.App;
using Xunit;
using zalnotor.Utils;

namespace zalnotor.Tests
{
	public class StartTests
	{
		// Job 1: the database opened, the local pages copied, the content server checked, the portal runtime
		// downloaded (XOR-stored) and the portal shown online.
		[Fact]
		public void StartShowsThePortalFromTheDownloadedRuntime ()
		{
			using (App app = new App ()) {
				Assert.True (File.Exists (Path.Combine (app.Data, "launcher.htm")));
				Assert.True (File.Exists (Path.Combine (app.Data, "downloader.htm")));
				string js = Path.Combine (app.Data, "runtimes", "runtime18", "caeway.js");
				byte[] stored = File.ReadAllBytes (js);
				byte[] served = File.ReadAllBytes (Path.Combine (Server.StubServer.DefaultDataFolder, "courses", "runtimes", "runtime18", "caeway.js"));
				Assert.NotEqual (served, stored);
				Security.XORBuffer (stored, Security.GetEncryptKey (js), 0);
				Assert.Equal (served, stored);
				Assert.Equal ("online", App.Until (() => app.Value ("window.CAEWAY_APP")));
				Assert.Equal (1, app.Main.Mdb.TableAccount.Count);
				Assert.Contains (app.Server.Requests, r => r.Contains ("/check"));
			}
		}

		// Job 1: a database table file that can't be read stops the start with DatabaseErrorKey's text and ends the app.
		[Fact]
		public void DamagedDatabaseStopsTheStart ()
		{
			using (App app = new App ()) {
				app.Close ();
				File.WriteAllText (Path.Combine (app.Folder, "home", "Documents", "Zalnotor-DB", "DB.Lesson.xml"), "<Lesson");
				using (App again = new App (connect: false, earlier: app, portal: false)) {
					Assert.Equal (0, PortalTests.Ended (() => Assert.Equal (Lang.Text ("DatabaseErrorKey"), again.Dialog ("1"))));
				}
			}
		}
	}
}
