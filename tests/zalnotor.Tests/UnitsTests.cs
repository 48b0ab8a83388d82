/*
 * Checks helpers that run without an App: field and query-string parsing, time strings, XOR keys
 * and encoding, MD5 hashes, the version-file and JSON parsers, the XML table database, zlib
 * unpacking, the FIFO stream, the audio device and the MP3 to WAV converter. Most tests call
 * static methods and compare their results with worked values. Tests that change a static
 * (Lang.defaultCulture, Android.App.Device.Folder) restore it in finally. Tests that write files
 * use a fresh name under the temp path and delete it afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;
using zalnotor.DatabaseModels;
using zalnotor.Media.Audio;
using zalnotor.Media.Audio.WaveLib;
using zalnotor.Utils;

namespace zalnotor.Tests
{
	// The rules under the jobs that need no running app.
	public class UnitsTests
	{
		/// <summary>
		/// Fields are counted from zero and trimmed, an empty field gives "", an index past the
		/// last field gives "", and the separator may be longer than one character.
		/// </summary>
		[Theory]
		[InlineData ("a, b ,,c", 1, ",", "b")]
		[InlineData ("a, b ,,c", 2, ",", "")]
		[InlineData ("a, b ,,c", 3, ",", "c")]
		[InlineData ("a, b ,,c", 4, ",", "")]
		[InlineData ("x||y", 1, "||", "y")]
		public void GetParamTakesTheTrimmedNthField (string line, int n, string separator, string field)
		{
			Assert.Equal (field, Text.GetParam (line, n, separator));
		}

		[Fact]
		public void GetIntParamIsZeroUnlessANumber ()
		{
			// Field 1 is " 22 ", which gives 22 once trimmed; field 2 ("x") and field 3 (past the
			// end) both give 0.
			Assert.Equal (22, Text.GetIntParam ("1, 22 ,x", 1, ","));
			Assert.Equal (0, Text.GetIntParam ("1, 22 ,x", 2, ","));
			Assert.Equal (0, Text.GetIntParam ("1, 22 ,x", 3, ","));
		}

		[Fact]
		public void ParseQueryStringUnescapesAndBlanksNull ()
		{
			// The leading ? is ignored, the later a=2 replaces a=1, the text "null" becomes "", +
			// becomes a space, %2B, %26 and %3D are unescaped, a key with no = is dropped, and
			// null input gives an empty dictionary.
			Dictionary<string, string> values = Text.ParseQueryString ("?a=1&b=null&c=x+y%2Bz&d=%26%3D&a=2&e");
			Assert.Equal ("2", values ["a"]);
			Assert.Equal ("", values ["b"]);
			Assert.Equal ("x y+z", values ["c"]);
			Assert.Equal ("&=", values ["d"]);
			Assert.False (values.ContainsKey ("e"));
			Assert.Empty (Text.ParseQueryString (null));
		}

		/// <summary>
		/// Hours are not wrapped at 24: 450001 = 125·3600 + 1, and 3725 = 3600 + 2·60 + 5.
		/// </summary>
		[Theory]
		[InlineData (0, "00:00:00")]
		[InlineData (3725, "01:02:05")]
		[InlineData (450001, "125:00:01")]
		public void TimeConvertsBothWays (long seconds, string text)
		{
			Assert.Equal (text, Time.NumToStr (seconds));
			Assert.Equal (seconds, Time.StrToNum (text));
		}

		/// <summary>
		/// Empty, null, too few parts and non-numeric parts all give 0 instead of throwing.
		/// </summary>
		[Theory]
		[InlineData ("")]
		[InlineData (null)]
		[InlineData ("12")]
		[InlineData ("aa:bb:cc")]
		public void TimeOfABadStringIsZero (string text)
		{
			Assert.Equal (0, Time.StrToNum (text));
		}

		// Downloads XOR what each network read gives (up to 4096 bytes) with the running offset: that must equal one pass,
		// and so must a read of part of a stored file.
		[Fact]
		public void XorInChunksWithOffsetIsOnePass ()
		{
			// Reads of 1003 bytes into a 4096-byte buffer give nine full chunks and a last one of
			// 973; XORBuffer with an offset and count must change only those n bytes, keyed from
			// that file position.
			byte[] plain = Enumerable.Range (0, 10000).Select (i => (byte)(i * 31 + i / 7)).ToArray ();
			byte[] key = Security.GetEncryptKey ("/x/Runtime.JS");
			byte[] whole = (byte[])plain.Clone ();
			Security.XORBuffer (whole, key, 0);
			byte[] chunked = new byte[plain.Length];
			for (int offset = 0; offset < plain.Length; offset += 1003) {
				int n = Math.Min (1003, plain.Length - offset);
				byte[] chunk = new byte[4096];
				Array.Copy (plain, offset, chunk, 0, n);
				Security.XORBuffer (chunk, key, offset, n);
				Array.Copy (chunk, 0, chunked, offset, n);
			}
			Assert.NotEqual (plain, whole);
			Assert.Equal (whole, chunked);
			// XOR with the same key and offset is its own inverse, so a second pass restores
			// plain.
			Security.XORBuffer (whole, key, 0);
			Assert.Equal (plain, whole);
			string file = Path.GetTempFileName ();
			Security.WriteEncryptedBytes (file, plain);
			// A read starting at byte 1003 must decode with the key lined up to that position, not
			// to the start of the file.
			Assert.Equal (plain.Skip (1003).Take (500), Security.ReadEncryptedBytes (file, 1003, 500));
			File.Delete (file);
		}

		[Fact]
		public void KeyIsByFileNameWhateverItsFolderOrCase ()
		{
			// The key is 16 bytes and depends on the file name alone: folder and letter case do
			// not change it, while a different name does.
			byte[] key = Security.GetEncryptKey ("runtime.js");
			Assert.Equal (16, key.Length);
			Assert.Equal (key, Security.GetEncryptKey (Path.Combine ("/data", "Runtimes", "RUNTIME.JS")));
			Assert.NotEqual (key, Security.GetEncryptKey ("runtime.jss"));
		}

		// Cached LMS answers carry a hash salted with the device, so a copied or edited database is refused.
		[Fact]
		public void HashIsMd5SaltedWithTheDevice ()
		{
			// Plain MD5 of "abc" in lowercase hex.
			Assert.Equal ("900150983cd24fb0d6963f7d28e17f72", Security.ComputeMD5 ("abc"));
			string hash = Security.GetHashMD5 ("abc");
			// The salted hash is the MD5 of the machine string, a "|" and the text, so the same
			// text gives another hash on another device.
			Assert.Equal (Security.ComputeMD5 (Security.strMachine + "|abc"), hash);
			Assert.Equal (32, hash.Length);
			Assert.NotEqual (hash, Security.GetHashMD5 ("abd"));
		}

		[Fact]
		public void VersionFileKeepsNamedFilesWithAPositiveVersion ()
		{
			// Lines are "name,version": b.js (0), the nameless line and c.js (not a number) are
			// dropped, and spaces round d.js and 7 are trimmed.
			Dictionary<string, int> versions = MainView.GetVersionFile ("a.js,3\r\nb.js,0\n,5\nc.js,x\n d.js , 7\n");
			Assert.Equal (new [] { "a.js", "d.js" }, versions.Keys.OrderBy (k => k));
			Assert.Equal (3, versions ["a.js"]);
			Assert.Equal (7, versions ["d.js"]);
		}

		/// <summary>
		/// Lookup goes from the exact culture to its neutral one (es-MX to es), then to English
		/// (ja-JP gives "About"); a key missing everywhere comes back as the key itself.
		/// </summary>
		[Theory]
		[InlineData ("es-ES", "AboutKey", "Acerca de")]
		[InlineData ("es-MX", "AboutKey", "Acerca de")]
		[InlineData ("zh-CN", "AboutKey", "关于")]
		[InlineData ("ja-JP", "AboutKey", "About")]
		[InlineData ("fr-FR", "NoSuchKey", "NoSuchKey")]
		public void LangTextByCultureNeutralThenEnglish (string culture, string key, string text)
		{
			CultureInfo current = Lang.defaultCulture;
			Lang.defaultCulture = new CultureInfo (culture);
			try {
				Assert.Equal (text, Lang.Text (key));
			} finally {
				Lang.defaultCulture = current;
			}
		}

		[Fact]
		public void JsonDecodesLiteralsWithBareKeys ()
		{
			Hashtable table = (Hashtable)JSON.JsonDecode ("{result: \"OK\", site: {n: 12, d: -1.5, e: {}}, list: [1, \"a\", true, false, null, []], \"q k\": \"a\\\"b\\n\\u0041\"}");
			Assert.Equal ("OK", table ["result"]);
			Hashtable site = (Hashtable)table ["site"];
			Assert.Equal (12L, site ["n"]);
			Assert.Equal (-1.5, site ["d"]);
			Assert.Empty ((Hashtable)site ["e"]);
			Assert.Equal (new object[] { 1L, "a", true, false, null, new ArrayList () }, ((ArrayList)table ["list"]).ToArray ());
			Assert.Equal ("a\"b\nA", table ["q k"]);
		}

		// LmsPage stores answers encoded with false and finds signature:"XXX" in them.
		[Theory]
		[InlineData ("{signature: \"XXX\"}", false, "{signature:\"XXX\"}")]
		[InlineData ("{a: [1, \"x\\\"y\", true, null, {b: -1.5}]}", false, "{a:[1,\"x\\\"y\",true,null,{b:-1.5}]}")]
		[InlineData ("{a: [1, {b: 2}]}", true, "{\"a\": [1, {\"b\": 2}]}")]
		[InlineData ("{\"q k\": \"\\u0041\\n\"}", false, "{\"q k\":\"A\\n\"}")]
		public void JsonEncodesBackInTheSameStyle (string literal, bool quoteKeys, string encoded)
		{
			Assert.Equal (encoded, JSON.JsonEncode (JSON.JsonDecode (literal), quoteKeys));
		}

		/// <summary>
		/// A missing value, an unclosed object, array or string, text after the end, a missing
		/// colon, an unknown escape and a bare word each give null rather than an exception.
		/// </summary>
		[Theory]
		[InlineData ("{a: }")]
		[InlineData ("{a: 1")]
		[InlineData ("[1, 2")]
		[InlineData ("{a: 1} x")]
		[InlineData ("{a 1}")]
		[InlineData ("\"open")]
		[InlineData ("{a: \"\\q\"}")]
		[InlineData ("nope")]
		public void JsonOfABadInputIsNull (string literal)
		{
			Assert.Null (JSON.JsonDecode (literal));
		}

		[Fact]
		public void DatabaseRoundTripAndDamagedTable ()
		{
			string folder = Path.Combine (Path.GetTempPath (), "zalnotor-tests", Guid.NewGuid ().ToString ("n"));
			try {
				MasterDB db = MasterDB.OpenOrCreateDB ("DB", folder);
				CourseBase course = new CourseBase { Code = "12345601" };
				course.ContentFiles.Add (new ContentFile { Path = "curso.paq/curso.xml", Crc = "11" });
				course.Libraries.Add (new Library { Name = "audio.paq", Crc = "22" });
				db.TableCourseBase.AddItem (course);
				Downloads download = new Downloads { Course = "12345602", Lesson = "1", Version = 2 };
				download.DownloadFiles.Add (new DownloadFile ("curso12345602/1.paq/pagina1.htm", "5", 200));
				download.DownloadFiles.Add (new DownloadFile ("curso12345602/1.paq/pagina2.htm", "6", -1));
				db.TableDownloads.AddItem (download);
				Response response = new Response ();
				response.SetCommand ("www.zalnotor.net?cmd=login&user=alumno");
				response.SetResponse ("LMS.Return({result:\"OK\"});\r\n");
				db.TableResponse.AddItem (response);
				db.Save (false);

				// Reopening reads the tables back from the XML files, so the checks cover the
				// saved form, not the objects in memory.
				db = MasterDB.OpenOrCreateDB ("DB", folder);
				course = db.TableCourseBase.Single ();
				Assert.Equal ("12345601", course.Code);
				Assert.Equal ("11", course.ContentFiles.Single (f => f.Path == "curso.paq/curso.xml").Crc);
				Assert.Equal ("22", course.Libraries.Single (l => l.Name == "audio.paq").Crc);
				download = db.TableDownloads.Single ();
				Assert.Equal (new [] { 200, -1 }, download.DownloadFiles.Select (f => f.Status));
				// Of the two files, only the one marked -1 counts as still to download.
				Assert.Equal (1, download.CountFilesToDownload);
				response = db.TableResponse.Single ();
				Assert.Equal ("LMS.Return({result:\"OK\"});\r\n", response.GetResponse ());
				// The stored hash is the salted MD5 of the response, and one added space no longer
				// matches it, so an edited response can be told apart.
				Assert.Equal (Security.GetHashMD5 (response.GetResponse ()), response.Hash);
				Assert.NotEqual (Security.GetHashMD5 (response.GetResponse () + " "), response.Hash);

				course.ContentFiles [0].Crc = "12";
				db.TableCourseBase.Updated ();
				db.TableCourseBase.AddItem (new CourseBase { Code = "12345602" });
				db.Save (false);
				db = MasterDB.OpenOrCreateDB ("DB", folder);
				Assert.Equal ("12", db.TableCourseBase.Single (c => c.Code == "12345601").ContentFiles [0].Crc);
				// Ids are given in the order the courses were added, starting at 1.
				Assert.Equal (new long[] { 1, 2 }, db.TableCourseBase.Select (c => c.Id));

				// A cut-off XML table makes opening the database throw instead of yielding an
				// empty table.
				File.WriteAllText (db.GetTableFile ("Lesson"), "<ArrayOfLesson><Lesson>");
				Assert.ThrowsAny<Exception> (() => MasterDB.OpenOrCreateDB ("DB", folder));
			} finally {
				Directory.Delete (folder, true);
			}
		}

		// The library index comes zlib-packed from the content server.
		[Fact]
		public void UnPackInflatesZlib ()
		{
			byte[] index = Enumerable.Range (0, 100000).Select (i => (byte)(i % 251 ^ i / 1000)).ToArray ();
			MemoryStream packed = new MemoryStream ();
			// leaveOpen is true so the packed stream can still be rewound and read after the zlib
			// stream is disposed.
			using (ZLibStream zlib = new ZLibStream (packed, CompressionLevel.Optimal, true))
				zlib.Write (index, 0, index.Length);
			packed.Position = 0;
			MemoryStream unpacked = Compress.UnPack (packed);
			// The result is rewound to 0 and can be read at once.
			Assert.Equal (0, unpacked.Position);
			Assert.Equal (index, unpacked.ToArray ());
		}

		[Fact]
		public void FifoKeepsOrderAcrossWrapAndGrowth ()
		{
			byte[] data = Enumerable.Range (0, 9000).Select (i => (byte)(i * 13)).ToArray ();
			FifoStream fifo = new FifoStream ();
			byte[] read = new byte[9000];
			fifo.Write (data, 0, 3000);
			// 3000 written, 2000 read, leaving 1000 held before the next writes.
			Assert.Equal (2000, fifo.Read (read, 0, 2000));
			fifo.Write (data, 3000, 3000);
			fifo.Write (data, 6000, 3000);
			// 1000 + 3000 + 3000 = 7000 held, more than the first write, so the buffer has had to
			// wrap and grow while keeping order.
			Assert.Equal (7000, fifo.Length);
			// Asking for 8000 returns only the 7000 held, which finish the 9000-byte copy.
			Assert.Equal (7000, fifo.Read (read, 2000, 8000));
			Assert.Equal (data, read);
			Assert.Equal (0, fifo.Read (read, 0, 10));
			fifo.Write (data, 0, 100);
			// Flush throws away the 100 bytes still held.
			fifo.Flush ();
			Assert.Equal (0, fifo.Length);
			Assert.Equal (0, fifo.Read (read, 0, 10));
		}

		// AudioDevice plays at the channels it is opened with, and Close returns once its thread has left the callback
		// that fills the pinned buffer.
		[Fact]
		public void AudioDevicePlaysItsFormatAndClosesAfterItsCallback ()
		{
			string folder = Android.App.Device.Folder;
			// speaker.wav is written under Device.Folder, so a fresh temp folder keeps it apart
			// from other runs.
			Android.App.Device.Folder = Path.Combine (Path.GetTempPath (), "zalnotor-tests", Guid.NewGuid ().ToString ("n"));
			try {
				bool busy = false;
				// The callback marks itself busy for 300 ms, long enough for Close to be called
				// while it is still running.
				AudioDevice device = new AudioDevice (-1, false, 22050, 16, 2, (data, size, id) => {
					busy = true;
					System.Threading.Thread.Sleep (300);
					busy = false;
				});
				device.Open (4096, 3, 0);
				// Waits until the callback has been entered, so Close is reached in the middle of
				// it.
				App.Until (() => busy);
				device.Close ();
				Assert.False (busy, "Close returned while the callback was running");
				byte[] speaker = File.ReadAllBytes (Path.Combine (Android.App.Device.Folder, "speaker.wav"));
				// Byte 22 of a WAV header holds the channel count.
				Assert.Equal (2, BitConverter.ToInt16 (speaker, 22));
			} finally {
				Directory.Delete (Android.App.Device.Folder, true);
				Android.App.Device.Folder = folder;
			}
		}

		// AudioPlayer skips a 46-byte header and plays the rest at the device's channels and rate (campana.mp3: 0.648 s, mono, 32 kHz).
		[Theory]
		[InlineData (1, 22050)]
		[InlineData (2, 44100)]
		public void Mp3ToWavGivesPcmAtTheAskedFormat (int channels, int rate)
		{
			string mp3 = Path.Combine (Server.StubServer.DefaultDataFolder, "courses", "curso12345601", "audio.paq", "campana.mp3");
			byte[] wav;
			using (Stream input = File.OpenRead (mp3))
				wav = ((MemoryStream)AudioConverter.Mp3ToWav (input, channels, rate)).ToArray ();
			BinaryReader header = new BinaryReader (new MemoryStream (wav));
			Assert.Equal ("RIFF", Encoding.ASCII.GetString (header.ReadBytes (4)));
			Assert.Equal (wav.Length - 8, header.ReadInt32 ());
			Assert.Equal ("WAVEfmt ", Encoding.ASCII.GetString (header.ReadBytes (8)));
			// The fmt chunk is 18 bytes, which makes the header 12 + 8 + 18 + 8 = 46 bytes.
			Assert.Equal (18, header.ReadInt32 ());
			Assert.Equal (1, header.ReadInt16 ());
			Assert.Equal (channels, header.ReadInt16 ());
			Assert.Equal (rate, header.ReadInt32 ());
			// The byte rate is rate × channels × 2 bytes per sample, e.g. 44100 × 2 × 2 = 176400.
			Assert.Equal (rate * channels * 2, header.ReadInt32 ());
			Assert.Equal (channels * 2, header.ReadInt16 ());
			Assert.Equal (16, header.ReadInt16 ());
			// The two-byte extra-size field of the 18-byte fmt chunk is skipped.
			header.ReadInt16 ();
			Assert.Equal ("data", Encoding.ASCII.GetString (header.ReadBytes (4)));
			Assert.Equal (wav.Length - 46, header.ReadInt32 ());
			// The data size over the byte rate gives the length in seconds, which has to stay near
			// the source's length whatever format was asked for.
			double seconds = (wav.Length - 46) / (double)(rate * channels * 2);
			Assert.InRange (seconds, 0.63, 0.66);
			// At least one 16-bit sample above 3000 in size shows the output is not silence.
			Assert.Contains (Enumerable.Range (0, (wav.Length - 46) / 2), i => Math.Abs (BitConverter.ToInt16 (wav, 46 + 2 * i)) > 3000);
		}
	}
}
