using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using zalnotor.DatabaseModels;
using zalnotor.Utils;

namespace zalnotor.Tests
{
	public class PortalTests
	{
		// Job 2: the first start shows the connection page with the proxy and content server fields; the servers
		// entered there are saved, so a second start on the same device checks that content server and goes
		// straight to the portal.
		[Fact]
		public void ConnectionPageSettingsAreSavedForTheNextStart ()
		{
			using (App app = new App (connect: false)) {
				app.WaitFor ("connection.htm");
				string page = File.ReadAllText (Path.Combine (app.Data, "connection.htm"));
				Assert.Contains ("id=\"proxy_server\"", page);
				Assert.Contains ("id=\"cncp_server\"", page);
				app.Page.Request ("cmd://retry?proxy_server=" + app.Server.Address + "&cncp_server=" + app.Server.Address);
				app.WaitForPortal ();
				app.Close ();
				int before = app.Server.Requests.Count;
				using (App again = new App (connect: false, earlier: app)) {
					Assert.False (again.Shown ("connection.htm"));
					Assert.Contains ("GET /check", app.Server.Requests.Skip (before));
				}
			}
		}

		// Job 2: an empty content server field can't reach the contents, so the page comes back showing what was
		// entered; its exit ends the app.
		[Fact]
		public void ConnectionPageComesBackOnAnEmptyServerAndExitEndsTheApp ()
		{
			using (App app = new App (connect: false)) {
				app.WaitFor ("connection.htm");
				app.Page.Request ("cmd://retry?proxy_server=" + app.Server.Address + "&cncp_server=");
				app.WaitFor ("connection.htm");
				Assert.Contains ("id=\"proxy_server\" type=\"text\" value=\"" + app.Server.Address + "\"", File.ReadAllText (Path.Combine (app.Data, "connection.htm")));
				Assert.False (app.Shown ("start.htm"));
				Assert.Equal (0, Ended (() => app.Page.Request ("cmd://exit")));
			}
		}

		// Job 3: the portal's commands are answered by the LMS under the page's signature and cached with the
		// signature taken out; SAVEDATASTORAGE keeps the page's value as a setting.
		[Fact]
		public void PortalAnswersComeFromTheLmsAndAreCached ()
		{
			using (App app = new App ()) {
				app.Login ();
				foreach (string cmd in new[] { "LOGIN", "LOAD_DATA", "LIST_ENROLMENTS", "GET_ENROLMENT_CONTENT" }) {
					Assert.Contains (app.Server.Requests, r => r.Contains ("/api/caeway.rails?cmd=" + cmd + "&"));
					Response cached = app.Main.Mdb.TableResponse.Single (r => r.Command.Contains ("?cmd=" + cmd.ToLower () + "&"));
					Assert.Contains ("signature:\"XXX\"", cached.GetResponse ());
					Assert.Equal (Security.GetHashMD5 (cached.GetResponse ()), cached.Hash);
				}
				app.Js ("SetItemDataStorage('color', 'azul claro')");
				App.Until (() => Settings.Load ("color") == "azul claro");
			}
		}

		// Job 3: a refusal of the LMS (a wrong password, a command it does not know) reaches the page and is not
		// cached.
		[Theory]
		[InlineData ("cmd=LOGIN&user=alumno&password=alumno321&server=www.zalnotor.net", "INVALID_LOGIN")]
		[InlineData ("cmd=UNKNOWN", "UNKNOWN_COMMAND")]
		public void LmsRefusalsReachThePageAndAreNotCached (string query, string error)
		{
			using (App app = new App ()) {
				string answer = app.Lms (query);
				Assert.Contains ("\"KO\"", answer);
				Assert.Contains (error, answer);
				Assert.Contains (app.Server.Requests, r => r.Contains ("/api/caeway.rails?" + query + "&"));
				Assert.Empty (app.Main.Mdb.TableResponse);
			}
		}

		// Job 4: with the server gone, a restart shows the portal offline and serves the cached answers under the
		// current signatures.
		[Fact]
		public void OfflinePortalServesTheCachedAnswers ()
		{
			using (App app = new App ()) {
				app.Login ();
				string session = app.Main.Account.Session;
				app.Close ();
				app.Offline ();
				using (App offline = new App (connect: false, earlier: app)) {
					App.Until (() => offline.Js ("window.CAEWAY_APP") == "offline");
					string login = offline.Lms ("cmd=LOGIN&user=alumno&password=alumno123&server=www.zalnotor.net");
					Assert.Contains ("\"session\":\"" + session + "\"", login);
					Assert.Contains ("\"id\":7001", offline.Lms ("cmd=GET_ENROLMENT_CONTENT&enrolment_id=501&enrolmentid=501&session=" + session));
					Assert.DoesNotContain ("XXX", offline.Js ("JSON.stringify(LMS.answers)"));
				}
			}
		}

		// Job 4: a cached answer changed since it was stored (an expired enrolment made current) is still served
		// offline, but its hash no longer matches, so no lesson is launched offline.
		[Fact]
		public void OfflineChangedAnswerLaunchesNoLesson ()
		{
			using (App app = new App ()) {
				app.Login ();
				string session = app.Main.Account.Session;
				app.Offline ();
				Response enrolments = app.Main.Mdb.TableResponse.Single (r => r.Command.Contains ("cmd=list_enrolments"));
				enrolments.Text = enrolments.Text.Replace ("endtime: 1688083200000", "endtime: 4102358400000");
				Assert.Contains ("\"endtime\":4102358400000}]", app.Lms ("cmd=LIST_ENROLMENTS&session=" + session));
				app.Js ("Portal.Launch('enrolment=502&course_activity=7003', {internalurl: 'lesson.htm?CURSO=2001&LECCION=1&CURSOBASE=12345601&LECCIONBASE=1&CAERUNTIME=11', lesson_location: ''})");
				Assert.Equal (Lang.Text ("NoContentKey"), app.Dialog ("1"));
			}
		}

		// Job 13: the back key on the portal's login view ends the session: the database (account, cached answers)
		// is saved and the process ends.
		[Fact]
		public void BackKeyOnTheLoginViewSavesTheDatabaseAndEnds ()
		{
			using (App app = new App ()) {
				app.Lms ("cmd=LOGIN&user=alumno&password=alumno123&server=www.zalnotor.net");
				Assert.Equal (0, Ended (Android.App.Device.Back));
				MasterDB saved = MasterDB.OpenOrCreateDB ("DB", Path.Combine (Program.GetDirectoryDatabase (), "Zalnotor-DB"));
				Account account = saved.TableAccount.Single ();
				Assert.Equal ("1001", account.UserId);
				Assert.Equal ("García, Ana", account.UserFullName);
				Assert.Contains ("signature:\"XXX\"", saved.TableResponse.Single (r => r.Command.Contains ("cmd=login")).GetResponse ());
			}
		}

		// Does what ends the app by itself and returns the exit code it ended with.
		internal static int Ended (Action action)
		{
			int code = -1;
			ManualResetEventSlim ended = new ManualResetEventSlim ();
			Action<int> exit = Java.Lang.JavaSystem.ExitHandler;
			Java.Lang.JavaSystem.ExitHandler = c => {
				code = c;
				exit (c);
				ended.Set ();
			};
			action ();
			Assert.True (ended.Wait (30000), "the app did not end");
			return code;
		}
	}
}
