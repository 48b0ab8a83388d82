using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Android.App;
using Server;
using Xunit;
using zalnotor.DatabaseModels;
using zalnotor.Utils;

namespace zalnotor.Tests
{
	public class LessonTests
	{
		static readonly string served = Path.Combine (StubServer.DefaultDataFolder, "courses");

		// Job 5, online: the lesson's state is asked of the LMS (tabletcourse.rails) and the lesson page is put on
		// screen with the lesson's data.
		[Fact]
		public void OnlineLaunchTakesTheLessonFromTheLms ()
		{
			using (App app = new App ()) {
				app.Login ();
				app.Launch ("enrolment=501&course_activity=7001");
				Assert.Contains (app.Server.Requests, r => r.StartsWith ("GET ") && r.Contains ("/aula/mycourses/tabletcourse.rails?") && r.Contains ("activityid=7001"));
				Assert.True (app.Main.RunningLesson);
				Assert.EndsWith ("launcher.htm", app.Page.Url);
				Assert.Equal ("12345601 1 2001 runtimes/runtime11/", app.Js ("[SynolorHtmlCourse.course_base, SynolorHtmlCourse.lesson_base, SynolorHtmlCourse.course, SynolorHtmlCourse.runtime_path].join(' ')"));
				Lesson lesson = Row (app, 7001);
				Assert.Equal (90001, lesson.EnrolmentActivityId);
				Assert.True (lesson.IsSynchronized);
			}
		}

		// Job 5, offline: the enrolment's dates are checked against the cached enrolments; an expired one is refused
		// with ExpiredEnrolmentKey's text and nothing is launched.
		[Fact]
		public void OfflineLaunchOfAnExpiredEnrolmentIsRefused ()
		{
			using (App app = new App ()) {
				app.Login ();
				app.Offline ();
				app.Js ("Portal.Launch('enrolment=502&course_activity=7003')");
				Assert.Equal (Lang.Text ("ExpiredEnrolmentKey"), app.Dialog ("1"));
				app.WaitFor ("Contenedor.PantallaCarga false");
				Assert.False (app.Main.RunningLesson);
				Assert.EndsWith ("start.htm", app.Page.Url);
				Assert.DoesNotContain (app.Main.Mdb.TableLesson, l => l.CourseActivityId == 7003);
			}
		}

		// Job 5, external LMS: a LOGIN to a server that is not an LMS of ours opens its own pages over https; their lessons are
		// checked with the licence server (whose stand-in always refuses), and each refusal is told with its own text.
		[Fact]
		public void ExternalLmsLaunchIsCheckedWithTheLicenceServer ()
		{
			using (App app = new App ()) {
				string external = "lms.external.example/external";
				app.Js ("Portal.Send('cmd=LOGIN&user=alumno&password=alumno123&server=" + external + "')");
				app.WaitFor ("page loaded: https://" + external);
				app.Js ("ExternalLms.Launch(2)");
				Assert.Equal (Lang.Text ("CheckUserBadLicenseKey").Replace ("{ADDRESS}", "'" + external + "'"), app.Dialog ("1"));
				app.Js ("ExternalLms.Launch(3)");
				Assert.Equal (Lang.Text ("CheckUserNoCreditKey") + "\r\n\r\n" + Lang.Text ("CheckUserCreditKey").Replace ("XYZ", "0"), app.Dialog ("1"));
				Assert.False (app.Main.RunningLesson);
				Assert.Contains (app.Server.Requests, r => r.Contains ("/cgatesrv.exe/CheckUser?") && r.Contains ("curso=2004&") && r.Contains ("user_id=ext-77"));
			}
		}

		// Job 6: the runtime and course files are stored XOR-encoded, the library index as lib.idx with the server's
		// name,crc lines; WViewClient serves them decoded; the lesson's own flow (initializecontent, downloadtext,
		// flujostartok) reaches its ready state, each file fetched once; changelang gives the lesson its language's
		// text, and ends for a language with no files or a file that is not there.
		[Fact]
		public void LessonContentIsStoredEncodedAndServedDecoded ()
		{
			using (App app = new App ()) {
				app.Login ();
				app.Launch ("enrolment=501&course_activity=7002");
				foreach (string file in new[] { "runtimes/runtime13/caecourse.js", "curso12345602/1.paq/caemanifest.xml" }) {
					string stored = Path.Combine (app.Data, file);
					Assert.NotEqual (File.ReadAllBytes (Path.Combine (served, file)), File.ReadAllBytes (stored));
					Assert.Equal (File.ReadAllText (Path.Combine (served, file)), Decoded (stored));
				}
				string[] library = Directory.GetFiles (Path.Combine (served, "curso12345602", "1.paq"))
					.Select (f => Path.GetFileName (f) + "," + Crc (File.ReadAllBytes (f))).OrderBy (l => l).ToArray ();
				Assert.Equal (library, Decoded (Path.Combine (app.Data, "curso12345602", "1.paq", "lib.idx")).Split ('\n', StringSplitOptions.RemoveEmptyEntries).OrderBy (l => l));
				Assert.Equal (File.ReadAllText (Path.Combine (served, "curso12345602", "1.paq", "caemanifest.xml")), app.Page.Request ("file://" + Path.Combine (app.Data, "curso12345602", "1.paq", "caemanifest.xml")));
				Assert.Equal ("Numbers 2 1", app.Js ("[Flujo.titulo, Flujo.pantallas.length, Flujo.tabletAppVersion].join(' ')"));
				Assert.StartsWith ("company=Example Academy", app.Js ("Flujo.config"));
				Assert.Equal ("true", app.Js ("Content.localFiles.indexOf('curso12345602/1.paq/caemanifest.xml') >= 0"));
				App.Until (() => app.Shown ("MostrarIconoDescargando false"));
				app.Js ("MobileGateway.Send('changelang?lang=es')");
				app.WaitFor ("Flujo.RealizarCambioIdioma es: ");
				Assert.Equal (File.ReadAllText (Path.Combine (served, "curso12345602", "1.paq", "ayuda.es.txt")), app.Js ("Flujo.textoIdioma"));
				Assert.Single (app.Server.Requests, r => r.Contains ("ayuda.es.txt"));
				app.Js ("MobileGateway.Send('changelang?lang=fr')");
				app.WaitFor ("Flujo.RealizarCambioIdioma fr: no text", 10000);
				app.WaitFor ("progress: hidden", 10000);
				File.Delete (Path.Combine (app.Data, "curso12345602", "1.paq", "ayuda.en.txt"));
				app.Js ("MobileGateway.Send('changelang?lang=en')");
				app.WaitFor ("progress: hidden", 10000);
				App.Until (() => app.Shown ("Flujo.RealizarCambioIdioma en: "));
			}
		}

		// Job 6: a downloadtext file whose path climbs out of the course with ".." is answered KO, and nothing is
		// fetched for it.
		[Fact]
		public void DownloadTextRefusesAPathOutOfTheCourse ()
		{
			using (App app = new App ()) {
				app.Login ();
				app.Launch ("enrolment=501&course_activity=7001");
				app.Js ("window.Fuera = {}; MobileGateway.Send('downloadtext?curso=12345601&file=curso.paq:..:..:runtimes:runtime11:caecourse.js&jsobject=Fuera')");
				Assert.Equal ("KO", App.Until (() => app.Js ("Fuera.response || null") is var r && r != "null" ? r : null));
				Assert.Equal ("", app.Js ("Fuera.data"));
				Assert.Single (app.Server.Requests, r => r.EndsWith ("runtime11/caecourse.js"));
			}
		}

		// Job 9: the page's progress goes into the Lesson row on updatelessonprogress; leaving the lesson (exit
		// command or back key) tells the portal, sends the progress to the LMS and marks the row synchronized.
		[Theory]
		[InlineData (false)]
		[InlineData (true)]
		public void ProgressIsSentToTheLmsWhenTheLessonIsLeft (bool backKey)
		{
			using (App app = new App ()) {
				app.Login ();
				app.Launch ("enrolment=501&course_activity=7001");
				Lesson lesson = Row (app, 7001);
				app.Js ("Flujo.Avanzar()");
				App.Until (() => !lesson.IsSynchronized);
				Assert.Equal ("2 completed 10000", lesson.LessonLocation + " " + lesson.LessonStatus + " " + lesson.ScoreRaw);
				if (backKey)
					Device.Back ();
				else
					app.Js ("MobileGateway.Send('exit')");
				app.WaitFor ("Flujo.RegistrarSalidaLeccionZalnotorApp true 100 2");
				app.WaitFor ("Flujo.LessonFinished");
				LessonState state = app.Server.Lesson (501, 7001);
				Assert.Equal ("2 completed 10000", state.Location + " " + state.Status + " " + state.ScoreRaw);
				Assert.Contains (app.Server.Posts, p => p.Path.EndsWith ("/tabletcourse.rails") && p.Form ["activityid"] == "7001");
				Assert.True (lesson.IsSynchronized);
				App.Until (() => !app.Main.RunningLesson);
				Assert.EndsWith ("start.htm", app.Page.Url);
			}
		}

		// Job 9, offline: leaving the lesson keeps its progress in the Lesson row, unsynchronized, and the LMS gets
		// nothing.
		[Fact]
		public void ProgressMadeOfflineIsKeptUnsynchronized ()
		{
			using (App app = new App ()) {
				app.Login ();
				app.Launch ("enrolment=501&course_activity=7001");
				App.Until (() => app.Shown ("MostrarIconoDescargando false"));
				app.Offline ();
				app.Js ("Flujo.Avanzar()");
				app.Js ("MobileGateway.Send('exit')");
				app.WaitFor ("Flujo.RegistrarSalidaLeccionZalnotorApp true 100 2");
				app.WaitFor ("Flujo.LessonFinished");
				Lesson lesson = Row (app, 7001);
				Assert.Equal ("2 completed 10000", lesson.LessonLocation + " " + lesson.LessonStatus + " " + lesson.ScoreRaw);
				Assert.False (lesson.IsSynchronized);
				Assert.Equal ("", app.Server.Lesson (501, 7001).Location);
				Assert.DoesNotContain (app.Server.Posts, p => p.Path.EndsWith ("/tabletcourse.rails"));
			}
		}

		// Job 9: a pause keeps the page's progress in the Lesson row and leaves the lesson running, so after the
		// resume it goes on and is left with that progress, which the next launch starts from; on a Spanish device the
		// portal gets the score as a JavaScript number.
		[Fact]
		public void PauseKeepsTheProgressAndTheLessonGoesOnAfterResume ()
		{
			CultureInfo.DefaultThreadCurrentCulture = new CultureInfo ("es-ES");
			try {
				using (App app = new App ()) {
					app.Login ();
					app.Launch ("enrolment=501&course_activity=7001");
					app.Js ("SynolorHtmlCourse.lesson_location = \"8 'b'\"; SynolorHtmlCourse.score = 42.5");
					Device.Pause ();
					Lesson lesson = Row (app, 7001);
					Assert.Equal ("8 'b' 4250", lesson.LessonLocation + " " + lesson.ScoreRaw);
					Assert.False (lesson.IsSynchronized);
					Device.Resume ();
					Assert.True (app.Main.RunningLesson);
					Assert.EndsWith ("launcher.htm", app.Page.Url);
					app.Js ("MobileGateway.Send('exit')");
					app.WaitFor ("Flujo.RegistrarSalidaLeccionZalnotorApp false 42.5 8 'b'");
					app.WaitFor ("Flujo.LessonFinished");
					LessonState state = app.Server.Lesson (501, 7001);
					Assert.Equal ("8 'b' 4250", state.Location + " " + state.ScoreRaw);
					App.Until (() => !app.Main.RunningLesson);
					app.Launch ("enrolment=501&course_activity=7001");
					Assert.True (app.Shown ("lesson ready at screen 8 of 2"));
				}
			} finally {
				CultureInfo.DefaultThreadCurrentCulture = null;
			}
		}

		// Runtime 11's runtime.idx names a file never downloaded (crc -1); once the lesson's content is
		// stored, an offline launch after a restart still starts the lesson.
		[Fact]
		public void OfflineLaunchStartsWithARuntimeFileNeverDownloaded ()
		{
			using (App first = new App ()) {
				first.Login ();
				first.Launch ("enrolment=501&course_activity=7001");
				App.Until (() => first.Shown ("MostrarIconoDescargando false"));
				Assert.Contains ("vocon/vocon.js,-1", Decoded (Path.Combine (first.Data, "runtimes", "runtime11", "runtime.idx")));
				first.Close ();
				first.Offline ();
				using (App app = new App (connect: false, earlier: first)) {
					app.Login ();
					app.Launch ("enrolment=501&course_activity=7001");
					Assert.True (app.Main.RunningLesson);
					Assert.Equal ("Greetings", app.Js ("Flujo.titulo"));
				}
			}
		}

		static Lesson Row (App app, long courseActivity)
		{
			return App.Until (() => app.Main.Mdb.TableLesson.SingleOrDefault (l => l.CourseActivityId == courseActivity));
		}

		static string Decoded (string file)
		{
			byte[] bytes = File.ReadAllBytes (file);
			Security.XORBuffer (bytes, Security.GetEncryptKey (file), 0);
			return Encoding.UTF8.GetString (bytes);
		}

		// The CRC-32 of the data, as gzip's trailer carries it.
		static uint Crc (byte[] data)
		{
			MemoryStream packed = new MemoryStream ();
			using (GZipStream gzip = new GZipStream (packed, CompressionLevel.Fastest, true))
				gzip.Write (data, 0, data.Length);
			return BitConverter.ToUInt32 (packed.ToArray (), (int)packed.Length - 8);
		}
	}
}
