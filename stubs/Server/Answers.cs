// Stands in for the LMS server (caeway API, tabletcourse, CheckUser, voice recognition) and the content server's files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;

namespace Server
{
	public sealed class LessonState
	{
		public string Location { get; internal set; }
		public string Status { get; internal set; }
		public int ScoreRaw { get; internal set; }
		public string TotalTime { get; internal set; }
	}

	internal sealed class LmsData
	{
		[JsonPropertyName ("review_months")]
		public int ReviewMonths { get; set; }
		[JsonPropertyName ("vcr_url")]
		public string VcrUrl { get; set; }
		[JsonPropertyName ("manual_url")]
		public string ManualUrl { get; set; }
		public List<UserData> Users { get; set; }
		public Dictionary<string, string> CheckUser { get; set; }
		public Dictionary<string, string> SiteConfigs { get; set; }
	}

	internal sealed class UserData
	{
		public string Login { get; set; }
		public string Password { get; set; }
		public long Id { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
		public List<EnrolmentData> Enrolments { get; set; }
	}

	internal sealed class EnrolmentData
	{
		public long Id { get; set; }
		public string Title { get; set; }
		public long StartTime { get; set; }
		public long EndTime { get; set; }
		public List<ActivityData> Activities { get; set; }
		public List<DocumentData> Documents { get; set; }
	}

	internal sealed class ActivityData
	{
		public long Id { get; set; }
		public long EnrolmentActivityId { get; set; }
		public string Title { get; set; }
		[JsonPropertyName ("mastery_score")]
		public int MasteryScore { get; set; }
		public string Curso { get; set; }
		public string Leccion { get; set; }
		public string CursoBase { get; set; }
		public string LeccionBase { get; set; }
		public string CaeRuntime { get; set; }
		public string LessonLocation { get; set; }
		public string LessonStatus { get; set; }
		public int ScoreRaw { get; set; }
		public string TotalTime { get; set; }

		internal string QueryString {
			get { return "CURSO=" + Curso + "&LECCION=" + Leccion + "&CURSOBASE=" + CursoBase + "&LECCIONBASE=" + LeccionBase + "&CAERUNTIME=" + CaeRuntime; }
		}
	}

	internal sealed class DocumentData
	{
		public long Id { get; set; }
		public string Title { get; set; }
		public string Url { get; set; }
	}

	// An object literal written the way the LMS writes its answers: {key: value, key: value}.
	internal sealed class JsObject : List<KeyValuePair<string, object>>
	{
		internal void Add (string key, object value)
		{
			Add (new KeyValuePair<string, object> (key, value));
		}

		internal static string Write (object value)
		{
			if (value == null)
				return "null";
			if (value is string)
				return Quote ((string)value);
			if (value is bool)
				return (bool)value ? "true" : "false";
			if (value is JsObject)
				return "{" + string.Join (", ", ((JsObject)value).Select (kv => kv.Key + ": " + Write (kv.Value))) + "}";
			if (value is IEnumerable)
				return "[" + string.Join (", ", ((IEnumerable)value).Cast<object> ().Select (Write)) + "]";
			return Convert.ToString (value, CultureInfo.InvariantCulture);
		}

		static string Quote (string text)
		{
			var sb = new StringBuilder ("\"");
			foreach (char c in text) {
				switch (c) {
				case '"':
					sb.Append ("\\\"");
					break;
				case '\\':
					sb.Append ("\\\\");
					break;
				case '\n':
					sb.Append ("\\n");
					break;
				case '\r':
					sb.Append ("\\r");
					break;
				case '\t':
					sb.Append ("\\t");
					break;
				default:
					if (c < ' ')
						sb.Append ("\\u").Append (((int)c).ToString ("x4"));
					else
						sb.Append (c);
					break;
				}
			}
			return sb.Append ('"').ToString ();
		}
	}

	public sealed partial class StubServer
	{
		readonly object gate = new object ();
		readonly Dictionary<string, UserData> sessions = new Dictionary<string, UserData> ();
		string dataFolder;
		LmsData lms;

		// The data's "{ADDRESS}" stands for this server's own "127.0.0.1:<port>".
		void LoadData (string folder)
		{
			dataFolder = Path.GetFullPath (folder);
			string json = File.ReadAllText (Path.Combine (dataFolder, "lms.json")).Replace ("{ADDRESS}", Address);
			lms = JsonSerializer.Deserialize<LmsData> (json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
		}

		// The lesson state kept for an activity of an enrolment, or null when there is no such activity.
		public LessonState Lesson (long enrolmentId, long activityId)
		{
			lock (gate) {
				ActivityData a = lms.Users.SelectMany (u => u.Enrolments).Where (e => e.Id == enrolmentId)
					.SelectMany (e => e.Activities).FirstOrDefault (x => x.Id == activityId);
				if (a == null)
					return null;
				return new LessonState { Location = a.LessonLocation, Status = a.LessonStatus, ScoreRaw = a.ScoreRaw, TotalTime = a.TotalTime };
			}
		}

		Response Answer (Request r)
		{
			string path = r.Path.ToLowerInvariant ();
			lock (gate) {
				if (path == "/check")
					return Response.Text ("CNCP OK");
				if (r.Path.StartsWith ("/courses/", StringComparison.Ordinal))
					return Content (r.Path.Substring ("/courses/".Length));
				if (r.Path.StartsWith ("/config/", StringComparison.Ordinal))
					return DataFile ("config", r.Path.Substring ("/config/".Length));
				if (path == "/api/caeway.rails")
					return Lms (r);
				if (path == "/aula/mycourses/tabletcourse.rails")
					return TabletCourse (r);
				if (path == "/aula/mycourses/senddoubt.rails" || path == "/aula/mycourses/sendemailexercisehtml.rails" || path == "/aula/mycourses/sendvoicerecording.rails")
					return r.Method == "POST" ? Response.Text ("OK") : Response.NotFound ();
				if (path == "/aula/mycourses/getcoursemanualurl.rails")
					return ManualUrl (r);
				if (path == "/cgatesrv.exe/checkuser")
					return CheckUser (r);
				if (path == "/cgatesrv.exe/getsiteconfig")
					return SiteConfig (r);
				if (path.StartsWith ("/voicerecog.asmx/", StringComparison.Ordinal))
					return VoiceRecog (path.Substring ("/voicerecog.asmx/".Length), r);
				if (path == "/viewer")
					return Viewer (r);
				if (path == "/external" || path == "/external/")
					return ExternalPage ();
				return Response.NotFound ();
			}
		}

		// Content: files of data/courses, and the computed index of a library folder curso<8>/<lib>/.
		Response Content (string relative)
		{
			string[] parts = relative.Split ('/');
			if (parts.Length == 3 && parts [0].Length == 13 && parts [0].StartsWith ("curso", StringComparison.Ordinal) && parts [1].Trim ('.').Length > 0 && (parts [2] == "libidx" || parts [2] == "libidx.crc")) {
				string library = Path.Combine (dataFolder, "courses", parts [0], parts [1]);
				if (!Directory.Exists (library))
					return Response.NotFound ();
				byte[] index = LibraryIndex (library);
				if (parts [2] == "libidx.crc")
					return Binary (BitConverter.GetBytes (Crc32 (index)));
				using (var packed = new MemoryStream ()) {
					using (var zlib = new ZLibStream (packed, CompressionLevel.Optimal, true))
						zlib.Write (index, 0, index.Length);
					return Binary (packed.ToArray ());
				}
			}
			return DataFile ("courses", relative);
		}

		// Int32 count, then per file: UInt32 CRC-32, Int16 name length, ISO-8859-1 name (relative, lower case, '/').
		static byte[] LibraryIndex (string library)
		{
			var files = Directory.GetFiles (library, "*", SearchOption.AllDirectories)
				.Select (f => Path.GetRelativePath (library, f).Replace (Path.DirectorySeparatorChar, '/').ToLowerInvariant ())
				.Where (n => n != "libidx" && n != "libidx.crc")
				.OrderBy (n => n, StringComparer.Ordinal).ToList ();
			Encoding latin1 = Encoding.Latin1;
			using (var ms = new MemoryStream ()) {
				using (var w = new BinaryWriter (ms)) {
					w.Write (files.Count);
					foreach (string name in files) {
						byte[] nameBytes = latin1.GetBytes (name);
						w.Write (Crc32 (File.ReadAllBytes (Path.Combine (library, name.Replace ('/', Path.DirectorySeparatorChar)))));
						w.Write ((short)nameBytes.Length);
						w.Write (nameBytes);
					}
				}
				return ms.ToArray ();
			}
		}

		static uint[] crcTable;

		internal static uint Crc32 (byte[] data)
		{
			if (crcTable == null) {
				var table = new uint[256];
				for (uint n = 0; n < 256; n++) {
					uint c = n;
					for (int k = 0; k < 8; k++)
						c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
					table [n] = c;
				}
				crcTable = table;
			}
			uint crc = 0xFFFFFFFFu;
			foreach (byte b in data)
				crc = crcTable [(crc ^ b) & 0xFF] ^ (crc >> 8);
			return crc ^ 0xFFFFFFFFu;
		}

		// A file of data/<folder>, only from inside that folder.
		Response DataFile (string folder, string relative)
		{
			string root = Path.Combine (dataFolder, folder) + Path.DirectorySeparatorChar;
			string file = Path.GetFullPath (Path.Combine (root, relative));
			if (!file.StartsWith (root, StringComparison.Ordinal) || !File.Exists (file))
				return Response.NotFound ();
			return new Response { Status = 200, ContentType = MimeType (file), Body = File.ReadAllBytes (file) };
		}

		static Response Binary (byte[] bytes)
		{
			return new Response { Status = 200, ContentType = "application/octet-stream", Body = bytes };
		}

		static string MimeType (string file)
		{
			switch (Path.GetExtension (file).ToLowerInvariant ()) {
			case ".js":
				return "application/javascript; charset=utf-8";
			case ".htm":
			case ".html":
				return "text/html; charset=utf-8";
			case ".xml":
				return "text/xml; charset=utf-8";
			case ".txt":
			case ".idx":
				return "text/plain; charset=utf-8";
			case ".wav":
				return "audio/wav";
			case ".mp3":
				return "audio/mpeg";
			case ".pdf":
				return "application/pdf";
			default:
				return "application/octet-stream";
			}
		}

		// LMS API: LMS.Return({…}) answers carrying the request's signature; result "KO" for refusals.
		Response Lms (Request r)
		{
			string cmd = r ["cmd"].ToUpperInvariant ();
			string signature = r ["signature"];
			if (cmd == "LOGIN") {
				UserData login = lms.Users.FirstOrDefault (u => u.Login == r ["user"]);
				if (login == null || login.Password != r ["password"])
					return Refuse ("INVALID_LOGIN", signature);
				string session = Guid.NewGuid ().ToString ("N");
				sessions [session] = login;
				return Return (new JsObject {
					{ "result", "OK" },
					{ "site", Site () },
					{ "user", UserObject (login) },
					{ "session", session }
				}, signature);
			}
			UserData user;
			sessions.TryGetValue (r ["session"], out user);
			switch (cmd) {
			case "LOAD_DATA":
				if (user == null)
					return Refuse ("INVALID_SESSION", signature);
				return Return (new JsObject { { "result", "OK" }, { "site", Site () }, { "user", UserObject (user) } }, signature);
			case "LIST_ENROLMENTS":
				if (user == null)
					return Refuse ("INVALID_SESSION", signature);
				return Return (new JsObject {
					{ "result", "OK" },
					{ "enrolments", user.Enrolments.Select (e => new JsObject {
							{ "id", e.Id },
							{ "title", e.Title },
							{ "starttime", e.StartTime },
							{ "endtime", e.EndTime }
						}).ToList () }
				}, signature);
			case "GET_ENROLMENT_CONTENT":
				if (user == null)
					return Refuse ("INVALID_SESSION", signature);
				string id = r ["enrolment_id"].Length > 0 ? r ["enrolment_id"] : r ["enrolmentid"];
				EnrolmentData enrolment = user.Enrolments.FirstOrDefault (e => e.Id.ToString (CultureInfo.InvariantCulture) == id);
				if (enrolment == null)
					return Refuse ("INVALID_ENROLMENT", signature);
				var content = new List<JsObject> ();
				foreach (ActivityData a in enrolment.Activities) {
					content.Add (new JsObject {
						{ "type", "sco" },
						{ "id", a.Id },
						{ "title", a.Title },
						{ "mastery_score", a.MasteryScore },
						{ "internalurl", "lesson.htm?" + a.QueryString },
						{ "lesson_location", a.LessonLocation },
						{ "completion_status", CompletionStatus (a) },
						{ "score", a.ScoreRaw / 100 }
					});
				}
				foreach (DocumentData d in enrolment.Documents ?? new List<DocumentData> ())
					content.Add (new JsObject { { "type", "document" }, { "id", d.Id }, { "title", d.Title }, { "url", d.Url } });
				return Return (new JsObject { { "result", "OK" }, { "enrolment_id", enrolment.Id }, { "content", content } }, signature);
			case "GET_VCR_URL":
				if (user == null)
					return Response.Text (string.Empty, 403);
				string room = "u" + user.Id + (r ["enrolment_id"].Length > 0 ? "-e" + r ["enrolment_id"] : string.Empty);
				return Response.Text (lms.VcrUrl + Uri.EscapeDataString (room));
			default:
				return Refuse ("UNKNOWN_COMMAND", signature);
			}
		}

		JsObject Site ()
		{
			return new JsObject {
				{ "host", Address },
				{ "server_date", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds () },
				{ "review_months", lms.ReviewMonths },
				{ "cae_content_provider_path", Address }
			};
		}

		static JsObject UserObject (UserData u)
		{
			return new JsObject { { "id", u.Id }, { "firstname", u.FirstName }, { "lastname", u.LastName } };
		}

		// The status the LMS reports: a completed lesson passed or failed by its mastery score.
		static string CompletionStatus (ActivityData a)
		{
			if (a.LessonStatus != "completed")
				return a.LessonStatus;
			return a.ScoreRaw / 100 >= a.MasteryScore ? "passed" : "failed";
		}

		static Response Return (JsObject answer, string signature)
		{
			answer.Add ("signature", signature);
			return Response.Text ("LMS.Return(" + JsObject.Write (answer) + ");");
		}

		static Response Refuse (string error, string signature)
		{
			return Return (new JsObject { { "result", "KO" }, { "error", error } }, signature);
		}

		ActivityData FindActivity (Request r)
		{
			UserData user;
			if (!sessions.TryGetValue (r ["session"], out user))
				return null;
			EnrolmentData enrolment = user.Enrolments.FirstOrDefault (e => e.Id.ToString (CultureInfo.InvariantCulture) == r ["enrolmentid"]);
			if (enrolment == null)
				return null;
			return enrolment.Activities.FirstOrDefault (a => a.Id.ToString (CultureInfo.InvariantCulture) == r ["activityid"]);
		}

		// GET: the lesson state as <response><param …/></response>; POST: stores the progress sent.
		Response TabletCourse (Request r)
		{
			ActivityData a = FindActivity (r);
			if (a == null)
				return Response.Text ("ERROR");
			if (r.Method == "POST") {
				a.LessonLocation = r ["cmi_core_lesson_location"];
				a.LessonStatus = r ["cmi_core_lesson_status"];
				int score;
				if (int.TryParse (r ["cmi_core_score_raw"], NumberStyles.Integer, CultureInfo.InvariantCulture, out score))
					a.ScoreRaw = score;
				a.TotalTime = AddTime (a.TotalTime, r ["cmi_core_session_time"]);
				return Response.Text ("OK");
			}
			var xml = new XElement ("response",
				Param ("enrolmentactivityid", a.EnrolmentActivityId.ToString (CultureInfo.InvariantCulture)),
				Param ("courseactivityid", a.Id.ToString (CultureInfo.InvariantCulture)),
				Param ("lessonlocation", a.LessonLocation),
				Param ("lessonstatus", a.LessonStatus),
				Param ("totaltime", a.TotalTime),
				Param ("scoreraw", a.ScoreRaw.ToString (CultureInfo.InvariantCulture)),
				Param ("querystring", a.QueryString));
			return Response.Text (xml.ToString (SaveOptions.DisableFormatting));
		}

		static XElement Param (string name, string value)
		{
			return new XElement ("param", new XAttribute ("name", name), new XAttribute ("value", value ?? string.Empty));
		}

		// Adds two "hh:mm:ss" times.
		static string AddTime (string total, string session)
		{
			long seconds = Seconds (total) + Seconds (session);
			return string.Format (CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}", seconds / 3600, (seconds / 60) % 60, seconds % 60);
		}

		static long Seconds (string time)
		{
			long seconds = 0;
			foreach (string part in (time ?? string.Empty).Split (':')) {
				long n;
				long.TryParse (part, NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
				seconds = seconds * 60 + n;
			}
			return seconds;
		}

		Response ManualUrl (Request r)
		{
			string course = r ["course"];
			if (course.Length == 0 || !File.Exists (Path.Combine (dataFolder, "courses", "docs", course + ".pdf")))
				return Response.NotFound ();
			return Response.Text (lms.ManualUrl + course + ".pdf");
		}

		// The licence check for a lesson of the external LMS: the answer kept for its course, else "bad license".
		Response CheckUser (Request r)
		{
			string result;
			// The licence server is not rebuilt: its stand-in always refuses, so the app's licence check stays in force.
			if (!lms.CheckUser.TryGetValue (r ["curso"], out result) || result.StartsWith ("ok"))
				result = "bad license";
			string jsObject = r ["jsobject"].Length > 0 ? r ["jsobject"] : "ZALNOTOR_APP";
			return Response.Text (jsObject + ".Result='" + result + "';");
		}

		Response SiteConfig (Request r)
		{
			string config;
			if (!lms.SiteConfigs.TryGetValue (r ["host"], out config))
				return Response.NotFound ();
			return Response.Text (config);
		}

		// Voice recognition is not rebuilt: Available says yes, EvaluatePronunciation scores the recorded length
		// against the text's length (0.1 s of 16-bit 16 kHz audio per letter), ChooseOption takes the first option.
		static Response VoiceRecog (string method, Request r)
		{
			switch (method) {
			case "available":
				return Response.Text ("true");
			case "evaluatepronunciation":
				string text = r ["text"].Trim ();
				long audioBytes = r ["audio"].Length * 3L / 4;
				long expected = Math.Max (1, text.Length) * 3200L;
				return Response.Text ((100 * Math.Min (audioBytes, expected) / expected).ToString (CultureInfo.InvariantCulture));
			case "chooseoption":
				return Response.Text (r ["options"].Split ('|') [0]);
			default:
				return Response.NotFound ();
			}
		}

		Response ExternalPage ()
		{
			string page = File.ReadAllText (Path.Combine (dataFolder, "external", "index.htm")).Replace ("{ADDRESS}", Address);
			return new Response { Status = 200, ContentType = "text/html; charset=utf-8", Body = Encoding.UTF8.GetBytes (page) };
		}
	}
}
