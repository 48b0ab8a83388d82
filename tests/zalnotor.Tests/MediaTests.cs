using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace zalnotor.Tests
{
	public class MediaTests
	{
		internal const string Tono = "curso12345601/audio.paq/tono.wav";
		const string Campana = "curso12345601/audio.paq/campana.mp3";
		const int Buffer = 4096;
		const int Quiet = 13230, Loud = 6615;
		static readonly byte[] tono = File.ReadAllBytes (Path.Combine (Server.StubServer.DefaultDataFolder, "courses", Tono));

		// Job 7: a course WAV and the MP3 (stored and over http) play through AudioPlayer to the speaker, from the
		// start or a position, with currentTime updates and SoundEnded; stopaudio cuts the sound short.
		[Fact]
		public void LessonAudioReachesTheSpeaker ()
		{
			using (App app = StartLesson ()) {
				Send (app, "playaudio?file=" + Tono);
				app.WaitFor ("SoundEnded");
				Assert.True (long.Parse (app.Js ("Flujo.audioPlayer.currentTime")) >= 500);
				byte[] speaker = Speaker (app);
				int at = Find (speaker, tono, 46, Buffer);
				Assert.True (at > 0, "the WAV did not reach the speaker");
				Assert.True (Matching (speaker, at, tono, 46) >= 10 * Buffer);

				Send (app, "playaudio?file=" + Campana);
				app.WaitFor ("SoundEnded");
				Loaded (app, "http://" + app.Server.Address + "/courses/" + Campana);
				Send (app, "playaudiofrompos?pos=0");
				app.WaitFor ("SoundEnded");
				speaker = Speaker (app);
				int start = at + 10 * Buffer;
				while (speaker [start] == 0)
					start++;
				int end = start + speaker.AsSpan (start).IndexOf (new byte[2048]);
				double seconds = (end - start) / 44100.0;
				Assert.InRange (seconds, 0.45, 0.66);
				Assert.True (Find (speaker, speaker, start, end - start, end) > 0, "the MP3 over http did not sound as the stored one");

				Loaded (app, Tono);
				Send (app, "playaudiofrompos?pos=300");
				app.WaitFor ("SoundEnded");
				Assert.True (long.Parse (app.Js ("Flujo.audioPlayer.currentTime")) >= 800);
				int from = (300 * 44100 / 1000 + 47) & ~1;
				speaker = Speaker (app);
				at = Find (speaker, tono, from, 7 * Buffer, end);
				Assert.True (at > 0 && speaker.AsSpan (at - Buffer, Buffer).IndexOfAnyExcept ((byte)0) < 0, "playaudiofrompos did not start at its position");

				app.Js ("Flujo.audioPlayer.currentTime = 0");
				Send (app, "playaudio?file=" + Tono);
				App.Until (() => long.Parse (app.Js ("Flujo.audioPlayer.currentTime")) > 200);
				Send (app, "stopaudio");
				System.Threading.Thread.Sleep (1200);
				Assert.InRange (long.Parse (app.Js ("Flujo.audioPlayer.currentTime")), 200, 800);
				speaker = Speaker (app);
				at = Find (speaker, tono, 46, Buffer, end);
				Assert.InRange (Matching (speaker, at, tono, 46), Buffer, 8 * Buffer);
			}
		}

		// Job 8: the microphone's silence, tone, silence recorded, trimmed at both ends to 20000 bytes around the sound
		// (one byte, the high one, of each 4), given to the page as base64, and played back to its end.
		[Fact]
		public void RecordingIsTrimmedAndPlaysBack ()
		{
			using (App app = StartLesson ()) {
				byte[] mic = Microphone (app);
				Send (app, "startrecordingaudio?recorderId=0");
				System.Threading.Thread.Sleep (1800);
				Send (app, "stoprecordingaudio?recorderId=0");
				app.WaitFor ("GrabacionTerminada");
				byte[] trimmed = Convert.FromBase64String (app.Js ("_AudioRecorder[0].bufferBase64"));
				int lead = 20000 / 4, tone = Loud * 2 / 4;
				Assert.InRange (trimmed.Length, 2 * lead + tone - 2, 2 * lead + tone + 2);
				Assert.All (trimmed.Take (lead - 2), b => Assert.Equal ((byte)0, b));
				Assert.All (trimmed.Skip (lead + 2).Take (tone - 4), b => Assert.Contains (b, new byte[] { 0x2e, 0xd1 }));
				Assert.All (trimmed.Skip (lead + tone + 2), b => Assert.Equal ((byte)0, b));

				Send (app, "playrecordedaudio?recorderId=0");
				app.WaitFor ("AudioRecorder_ReproduccionTerminada");
				Assert.True (Find (Speaker (app), mic, 44 + Quiet * 2, 2 * Buffer) >= 0, "the recording did not play");
			}
		}

		// Audio that cannot play ends at once, so the page is not left waiting: a missing course file (after which the
		// file played before it sounds again), and a recording played back before any was made.
		[Fact]
		public void AudioThatCannotPlayEndsAtOnce ()
		{
			using (App app = StartLesson ()) {
				Send (app, "playaudio?file=" + Tono);
				app.WaitFor ("SoundEnded");
				Send (app, "playaudio?file=curso12345601/audio.paq/missing.wav");
				app.WaitFor ("SoundEnded", 5000);
				Send (app, "playaudio?file=" + Tono);
				app.WaitFor ("SoundEnded");
				byte[] speaker = Speaker (app);
				Assert.True (Find (speaker, tono, 46, Buffer, Find (speaker, tono, 46, Buffer) + Buffer) > 0, "the file played before the missing one was silent");
				Send (app, "playrecordedaudio?recorderId=1");
				app.WaitFor ("AudioRecorder_ReproduccionTerminada", 5000);
			}
		}

		internal static App StartLesson ()
		{
			App app = new App ();
			app.Login ();
			Launch (app);
			app.WaitFor ("MostrarIconoDescargando false");
			return app;
		}

		// Lesson 7001 launched, and its page on screen (the app swaps the pages after the lesson has started).
		internal static void Launch (App app)
		{
			app.Launch ("enrolment=501&course_activity=7001");
			App.Until (() => app.Page.Url.EndsWith ("launcher.htm"));
		}

		internal static void Send (App app, string command)
		{
			app.Js ("MobileGateway.Send('" + command + "')");
		}

		// loadaudio, then until the player holds the file (it loads in the background).
		static void Loaded (App app, string file)
		{
			Send (app, "loadaudio?file=" + file);
			object player = typeof (LessonPage).GetField ("audioPlayer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue (app.Main.LessonPage);
			App.Until (() => ((AudioPlayer)player).AudioFile == file);
		}

		static byte[] Speaker (App app)
		{
			using (FileStream file = new FileStream (Path.Combine (app.Folder, "speaker.wav"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
				MemoryStream data = new MemoryStream ();
				file.CopyTo (data);
				return data.ToArray ();
			}
		}

		// Where count bytes of part from offset occur in data (from its start index), or -1.
		static int Find (byte[] data, byte[] part, int offset, int count, int start = 0)
		{
			int at = data.AsSpan (start).IndexOf (part.AsSpan (offset, count));
			return at < 0 ? -1 : start + at;
		}

		static int Matching (byte[] data, int at, byte[] part, int offset)
		{
			return data.AsSpan (at).CommonPrefixLength (part.AsSpan (offset));
		}

		// Writes <device>/microphone.wav (16-bit mono 22050 Hz): silence, a square tone of amplitude 12000, silence.
		static byte[] Microphone (App app)
		{
			short[] samples = new short[2 * Quiet + Loud];
			for (int i = 0; i < Loud; i++)
				samples [Quiet + i] = (short)(i / 10 % 2 == 0 ? 12000 : -12000);
			byte[] data = new byte[44 + samples.Length * 2];
			using (BinaryWriter w = new BinaryWriter (new MemoryStream (data))) {
				w.Write ("RIFF".ToCharArray ());
				w.Write (data.Length - 8);
				w.Write ("WAVEfmt ".ToCharArray ());
				w.Write (16);
				w.Write ((short)1);
				w.Write ((short)1);
				w.Write (22050);
				w.Write (44100);
				w.Write ((short)2);
				w.Write ((short)16);
				w.Write ("data".ToCharArray ());
				w.Write (samples.Length * 2);
				foreach (short s in samples)
					w.Write (s);
			}
			File.WriteAllBytes (Path.Combine (app.Folder, "microphone.wav"), data);
			return data;
		}
	}
}
