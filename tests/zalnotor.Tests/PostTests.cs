/*
 * Drives the app against the stub server and checks what leaves it: posts sent from a lesson, back
 * downloads of lesson files, and documents and links opened from the portal or a lesson. Lesson
 * tests start through MediaTests.StartLesson (login, then lesson 7001 on screen) and send page
 * commands through MediaTests.Send. Portal tests go through app.Lms or Portal.Send. Each step
 * waits on a console line with WaitFor or polls with App.Until, then inspects the server's Posts
 * and Requests, the Data folder or the database tables. Last picks the newest matching post.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Server;
using Xunit;
using zalnotor.DatabaseModels;
using zalnotor.Utils;

namespace zalnotor.Tests
{
	public class PostTests
	{
		// Job 10: sendpost (callback OK; a long text with an emoji at the 2000th character whole), senddoubt, sendaudio
		// and sendemail (with the recording made for it) kept by the server; voice recognition relays the server's
		// answers to ReconocimientoVoz.ajax.
		[Fact]
		public void PostsReachTheServer ()
		{
			using (App app = MediaTests.StartLesson ()) {
				// The callback name given to sendpost is a page function; logging "answer " plus
				// its result turns the callback into a console line WaitFor can match.
				app.Js ("window.answer = function (r) { console.log('answer ' + r); }");
				string url = "http://" + app.Server.Address + "/aula/mycourses/senddoubt.rails";
				MediaTests.Send (app, "sendpost?url=" + Uri.EscapeDataString (url) + "&callback=answer&text=hola");
				app.WaitFor ("answer OK");
				Assert.Equal ("hola", Last (app, "senddoubt.rails").Form ["text"]);
				// 1999 'a' characters plus U+1F600, a surrogate pair in UTF-16, put the emoji at
				// the 2000th character; comparing the whole text shows the pair reached the server
				// unsplit.
				string text = new string ('a', 1999) + "\U0001F600";
				MediaTests.Send (app, "sendpost?url=" + Uri.EscapeDataString (url) + "&callback=answer&text=" + Uri.EscapeDataString (text));
				app.WaitFor ("answer OK");
				Assert.Equal (text, Last (app, "senddoubt.rails").Form ["text"]);
				// No enrolment or activity is passed; the asserts below expect 501 and 7001, the
				// lesson StartLesson launched.
				MediaTests.Send (app, "senddoubt?text=" + Uri.EscapeDataString ("¿Qué tal?"));
				app.WaitFor ("VentanaMensajeTutor.MensajeEnviadoOK");
				Post doubt = Last (app, "senddoubt.rails");
				Assert.Equal ("¿Qué tal?", doubt.Form ["text"]);
				Assert.Equal ("501", doubt.Form ["enrolmentid"]);
				Assert.Equal ("7001", doubt.Form ["activityid"]);

				app.Js ("ReconocimientoVoz.Inicializar('" + app.Server.Address + "', 'en', 'Zalnotor')");
				app.WaitFor ("ReconocimientoVoz Available: 200 true");
				// new Array(10668).join('A') yields 10667 'A' characters, set as recorder 0's
				// base64 before EvaluarPronunciacion reads it.
				app.Js ("_AudioRecorder[0].bufferBase64 = new Array(10668).join('A'); ReconocimientoVoz.EvaluarPronunciacion('hello', 0)");
				app.WaitFor ("ReconocimientoVoz EvaluatePronunciation");
				Assert.Equal ("50", app.Js ("ReconocimientoVoz.ajax.responseText"));

				// The command carries only Audio and Text, so the ActivityId asserted below is
				// added by the app, not taken from the command.
				MediaTests.Send (app, "sendaudio?Audio=QUJD&Text=hi");
				app.WaitFor ("RegistrarSalidaLeccionZalnotorApp");
				Post audio = Last (app, "sendvoicerecording.rails");
				Assert.Equal ("QUJD", audio.Form ["Audio"]);
				Assert.Equal ("90001", audio.Form ["ActivityId"]);

				// The lesson has to finish and the start page come back before Launch can open
				// lesson 7001 again for the recording.
				app.WaitFor ("Flujo.LessonFinished");
				App.Until (() => app.Page.Url.EndsWith ("start.htm"));
				MediaTests.Launch (app);
				MediaTests.Send (app, "startrecordingaudio?recorderId=0");
				System.Threading.Thread.Sleep (500);
				// isEmail=1 marks this recording for sendemail, whose {EMAILAUDIO} placeholder
				// must arrive as the same base64 the page holds.
				MediaTests.Send (app, "stoprecordingaudio?recorderId=0&isEmail=1");
				app.WaitFor ("GrabacionTerminada");
				string recorded = app.Js ("_AudioRecorder[0].bufferBase64");
				Assert.NotEmpty (recorded);
				MediaTests.Send (app, "sendemail?Subject=Hi&Audio={EMAILAUDIO}");
				app.WaitFor ("RegistrarSalidaLeccionZalnotorApp");
				Post email = Last (app, "sendemailexercisehtml.rails");
				Assert.Equal ("Hi", email.Form ["Subject"]);
				Assert.Equal (recorded, email.Form ["Audio"]);
			}
		}

		// A post that fails (server gone) is kept as data/post_*.dat, and sent when the portal updates its lessons
		// online (here at the lesson's exit); the kept file is then gone. One the server refuses stays kept.
		[Fact]
		public void FailedPostIsKeptAndSentLater ()
		{
			using (App app = MediaTests.StartLesson ()) {
				MediaTests.Send (app, "sendpost?url=" + Uri.EscapeDataString ("http://" + app.Server.Address + "/aula/mycourses/none.rails") + "&text=x");
				// App.Until returns the single post_*.dat once it exists; this is the refused
				// post's file, kept aside to tell it from the next one.
				string refused = App.Until (() => Directory.GetFiles (app.Data, "post_*.dat").SingleOrDefault ());
				app.Offline ();
				MediaTests.Send (app, "senddoubt?text=later");
				app.WaitFor ("VentanaMensajeTutor.ErrorEnEnvioMensaje");
				// Single with the refused file excluded requires exactly one new file, the doubt
				// that failed offline.
				string kept = Directory.GetFiles (app.Data, "post_*.dat").Single (f => f != refused);
				Assert.Contains ("senddoubt.rails", File.ReadAllText (kept));

				// Both the stub server and the app's online state come back before the exit,
				// because kept posts go out only on an online lesson update.
				app.Server.Start ();
				app.Online ();
				MediaTests.Send (app, "exit");
				app.WaitFor ("Flujo.LessonFinished");
				Assert.Equal ("later", Last (app, "senddoubt.rails").Form ["text"]);
				Assert.False (File.Exists (kept));
				Assert.True (File.Exists (refused));
			}
		}

		// Job 11: LESSONFILES_DOWNLOAD fetches the lesson's files through the downloader page (Downloads row done,
		// files XOR-stored), LESSONFILES_GETINFO reports them all, LESSONFILES_CLEAR (Yes) deletes folders and rows.
		[Fact]
		public void BackDownloadsFetchReportAndClear ()
		{
			using (App app = new App ()) {
				app.Login ();
				Assert.Contains ("\"OK\"", app.Lms ("cmd=LESSONFILES_DOWNLOAD&curso=12345601&leccion=1&runtime=11&download=true"));
				// Polls until the Downloads row reports both of the lesson's 2 files downloaded.
				App.Until (() => app.Main.Mdb.TableDownloads.Any (d => d.Course == "12345601" && d.Lesson == "1" && d.CountDownloadedFiles == 2 && d.CountFilesToDownload == 2));
				string stored = Path.Combine (app.Data, MediaTests.Tono.Replace ('/', Path.DirectorySeparatorChar));
				byte[] bytes = File.ReadAllBytes (stored);
				// XORing in place with the key derived from the stored path must give back the
				// stub server's original bytes.
				Security.XORBuffer (bytes, Security.GetEncryptKey (stored), 0);
				Assert.Equal (File.ReadAllBytes (Path.Combine (StubServer.DefaultDataFolder, "courses", MediaTests.Tono)), bytes);
				string info = app.Lms ("cmd=LESSONFILES_GETINFO&curso=12345601&leccion=1");
				Assert.Contains ("\"downloading\":false,\"progress\":100", info);

				// Portal.Send returns the signature the answer will carry; the clear waits on the
				// Yes dialog, and only then is the OK answered under that signature.
				string signature = app.Js ("Portal.Send('cmd=LESSONFILES_CLEAR')");
				Assert.Contains (Lang.Text ("DeletingFilesKey"), app.Dialog (Lang.Text ("YesKey")));
				app.WaitFor ("\"result\":\"OK\",\"signature\":\"" + signature + "\"");
				Assert.Empty (Directory.GetDirectories (app.Data, "curso*"));
				Assert.Equal (0, app.Main.Mdb.TableDownloads.Count);
				Assert.Equal (0, app.Main.Mdb.TableCourseBase.Count);
			}
		}

		// A back download left pending asks ResumeDownloadsKey at the next start: Yes downloads the file, No marks it
		// stopped.
		[Theory]
		[InlineData ("YesKey", 200)]
		[InlineData ("NoKey", -1)]
		public async Task PendingDownloadAtStartAsksToResume (string button, int status)
		{
			using (App app = new App ()) {
				// A row with one file at status 0 is left pending; closing the app keeps it for
				// the next start.
				Downloads pending = new Downloads { Course = "12345601", Lesson = "1", Version = 1 };
				pending.DownloadFiles.Add (new DownloadFile (MediaTests.Tono, "1", 0));
				app.Main.Mdb.TableDownloads.AddItem (pending);
				app.Close ();
				// Answering runs on another thread, since the question comes up while the second
				// App is still starting.
				Task<string> asked = Task.Run (() => app.Dialog (Lang.Text (button)));
				using (App again = new App (connect: false, earlier: app)) {
					Assert.Equal (Lang.Text ("ResumeDownloadsKey"), await asked);
					// The inline data pairs Yes with status 200 and No with -1; only 200 leaves
					// the file on disk.
					App.Until (() => again.Main.Mdb.TableDownloads.Single ().DownloadFiles.Single ().Status == status);
					Assert.Equal (status == 200, File.Exists (Path.Combine (again.Data, MediaTests.Tono.Replace ('/', Path.DirectorySeparatorChar))));
				}
			}
		}

		// Job 12: a document from the portal opens PdfViewActivity with Android's progress dialog, the manual's URL
		// resolved by getcoursemanualurl.rails and shown in the document viewer; GET_VCR_URL's link and a lesson's VCR
		// link start the VCR app (an ActionView intent); a lesson's page link opens in PdfViewActivity.
		[Fact]
		public void DocumentsAndLinksOpen ()
		{
			using (App app = new App ()) {
				app.Login ();
				string manual = "http://" + app.Server.Address + "/aula/mycourses/getcoursemanual.rails?course=12345601";
				app.Js ("Portal.Send('cmd=OPEN_BROWSER&title=Manual&url=' + encodeURIComponent('" + manual + "'))");
				app.WaitFor ("activity: PdfViewActivity");
				app.WaitFor ("progress: " + Lang.Text ("Cargando"));
				// The viewer URL wraps the PDF that getcoursemanualurl.rails resolved the manual
				// to, escaped as its url parameter.
				string viewer = "https://docs.google.com/viewer?embedded=true&url=" + Uri.EscapeDataString ("http://" + app.Server.Address + "/courses/docs/12345601.pdf");
				app.WaitFor ("page loaded: " + viewer);
				app.WaitFor ("progress: hidden");
				Assert.Contains ("<h1>12345601.pdf</h1>", Device.ScreenWebView.Request (viewer));
				// A pause and resume of the device must not resolve the manual again or open a
				// dialog: exactly one getcoursemanualurl request and no dialogs after a second.
				Device.Pause ();
				Device.Resume ();
				System.Threading.Thread.Sleep (1000);
				Assert.Single (app.Server.Requests, r => r.Contains ("/aula/mycourses/getcoursemanualurl.rails?course=12345601"));
				Assert.Empty (Device.Dialogs);
				Device.Back ();
				App.Until (() => Device.Current is MainView);

				// The session comes from the page's cached LMS answers.
				app.Js ("Portal.Send('cmd=GET_VCR_URL&enrolment_id=501&session=' + LMS.answers[1].session)");
				app.WaitFor ("dat=examplevcr://vcr.contentserver.example/vcrstart.htm?room=u1001-e501");

				MediaTests.Launch (app);
				string page = "http://" + app.Server.Address + "/external";
				MediaTests.Send (app, "open_browser?title=Page&url=" + Uri.EscapeDataString (page));
				app.WaitFor ("activity: PdfViewActivity");
				app.WaitFor ("page loaded: " + page);
				app.WaitFor ("progress: hidden");
				Device.Back ();
				App.Until (() => Device.Current is MainView);
				// A VCR link opened from a lesson starts the VCR app with its examplevcr scheme
				// instead of PdfViewActivity.
				MediaTests.Send (app, "open_browser?url=" + Uri.EscapeDataString ("http://vcr.learning.example/vcrstart.htm?room=7"));
				app.WaitFor ("dat=examplevcr://vcr.learning.example/vcrstart.htm?room=7");
			}
		}

		/// <summary>
		/// Last with a predicate throws when no post's path ends with the given path, failing the
		/// test.
		/// </summary>
		static Post Last (App app, string path)
		{
			return app.Server.Posts.Last (p => p.Path.EndsWith (path));
		}
	}
}
