// Stands in for the Android API (Android.Media) on machines without the Android SDK: the speaker and microphone are WAV files in the device folder.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Android.App;

namespace Android.Media
{
	public enum Stream
	{
		Music = 3
	}

	public enum ChannelOut
	{
		Mono = 4,
		Stereo = 12
	}

	public enum ChannelIn
	{
		Mono = 16,
		Stereo = 12
	}

	public enum Encoding
	{
		Pcm16bit = 2,
		Pcm8bit = 3
	}

	public enum AudioTrackMode
	{
		Stream = 1
	}

	public enum AudioSource
	{
		Mic = 1
	}

	public enum AudioTrackState
	{
		Uninitialized = 0,
		Initialized = 1
	}

	public enum State
	{
		Uninitialized = 0,
		Initialized = 1
	}

	public class AudioManager : Java.Lang.Object
	{
		internal const int MaxVolume = 15;

		internal AudioManager()
		{
		}

		public int GetStreamVolume(Stream streamType)
		{
			// The stream type is ignored and every stream reports Device.Volume clamped to 0..15,
			// whereas Android keeps a separate volume per stream.
			return Math.Max(0, Math.Min(MaxVolume, Device.Volume));
		}

		public int GetStreamMaxVolume(Stream streamType)
		{
			// Fixed at 15 here, while on Android the maximum depends on the device and the stream.
			return MaxVolume;
		}
	}

	// Writes what it plays to <device>/speaker.wav (a new file for each track), 16-bit PCM, its header valid after every
	// write; Write takes as long as the samples last once the track plays.
	public class AudioTrack : Java.Lang.Object
	{
		readonly object gate = new object();
		readonly FileStream file;
		readonly int bytesPerSecond;
		readonly Stopwatch clock = new Stopwatch();
		long played;

		/// <summary>
		/// Stream type, encoding, buffer size and mode are neither checked nor used, and the file
		/// is always 16-bit PCM, unlike Android, which rejects invalid arguments.
		/// </summary>
		public AudioTrack(Stream streamType, int sampleRateInHz, ChannelOut channelConfig, Encoding audioFormat, int bufferSizeInBytes, AudioTrackMode mode)
		{
			int channels = channelConfig == ChannelOut.Stereo ? 2 : 1;
			bytesPerSecond = sampleRateInHz * channels * 2;
			Directory.CreateDirectory(Device.Folder);
			file = new FileStream(Path.Combine(Device.Folder, "speaker.wav"), FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
			Wav.WriteHeader(file, sampleRateInHz, channels);
			State = AudioTrackState.Initialized;
		}

		public AudioTrackState State { get; private set; }

		public static int GetMinBufferSize(int sampleRateInHz, ChannelOut channelConfig, Encoding audioFormat)
		{
			// Android's minimum depends on the device and the encoding; here it is always 40 ms,
			// so 44100 Hz stereo gives 44100*2*2/25 = 7056 bytes.
			return Wav.BufferSize(sampleRateInHz, channelConfig == ChannelOut.Stereo ? 2 : 1);
		}

		public void Play()
		{
			lock (gate)
			{
				played = 0;
				clock.Restart();
			}
		}

		public void Stop()
		{
			lock (gate) clock.Stop();
		}

		public void Flush()
		{
			lock (gate)
			{
				// Writes buffered bytes to the file, whereas Android's flush discards audio
				// written but not yet played.
				if (State == AudioTrackState.Initialized)
					file.Flush();
			}
		}

		public int Write(byte[] audioData, int offsetInBytes, int sizeInBytes)
		{
			long wait;
			lock (gate)
			{
				if (State != AudioTrackState.Initialized)
					return -3;
				file.Write(audioData, offsetInBytes, sizeInBytes);
				Wav.UpdateSizes(file);
				if (!clock.IsRunning)
					return sizeInBytes;
				played += sizeInBytes;
				wait = played * 1000 / bytesPerSecond - clock.ElapsedMilliseconds;
			}
			if (wait > 0)
				Thread.Sleep((int)wait);
			return sizeInBytes;
		}

		public void Release()
		{
			lock (gate)
			{
				if (State == AudioTrackState.Uninitialized)
					return;
				State = AudioTrackState.Uninitialized;
				clock.Stop();
				file.Dispose();
			}
		}

		public override void Dispose()
		{
			Release();
			base.Dispose();
		}
	}

	// Reads the PCM data of <device>/microphone.wav when there is one, silence when there is none or it is used up;
	// Read takes as long as the samples last.
	public class AudioRecord : Java.Lang.Object
	{
		readonly object gate = new object();
		readonly int bytesPerSecond;
		readonly Stopwatch clock = new Stopwatch();
		System.IO.Stream microphone;
		long delivered;

		public AudioRecord(AudioSource audioSource, int sampleRateInHz, ChannelIn channelConfig, Encoding audioFormat, int bufferSizeInBytes)
		{
			bytesPerSecond = sampleRateInHz * (channelConfig == ChannelIn.Stereo ? 2 : 1) * 2;
			State = State.Initialized;
		}

		public State State { get; private set; }

		public static int GetMinBufferSize(int sampleRateInHz, ChannelIn channelConfig, Encoding audioFormat)
		{
			return Wav.BufferSize(sampleRateInHz, channelConfig == ChannelIn.Stereo ? 2 : 1);
		}

		public void StartRecording()
		{
			lock (gate)
			{
				if (State != State.Initialized)
					return;
				string path = Path.Combine(Device.Folder, "microphone.wav");
				microphone = File.Exists(path) ? Wav.OpenData(path) : null;
				delivered = 0;
				clock.Restart();
			}
		}

		public void Stop()
		{
			lock (gate)
			{
				clock.Stop();
				if (microphone != null)
					microphone.Dispose();
				microphone = null;
			}
		}

		public int Read(byte[] audioData, int offsetInBytes, int sizeInBytes)
		{
			long wait;
			lock (gate)
			{
				if (State != State.Initialized || !clock.IsRunning)
					return -3;
				int read = 0;
				while (microphone != null && read < sizeInBytes)
				{
					int n = microphone.Read(audioData, offsetInBytes + read, sizeInBytes - read);
					if (n == 0)
						break;
					read += n;
				}
				Array.Clear(audioData, offsetInBytes + read, sizeInBytes - read);
				delivered += sizeInBytes;
				wait = delivered * 1000 / bytesPerSecond - clock.ElapsedMilliseconds;
			}
			if (wait > 0)
				Thread.Sleep((int)wait);
			return sizeInBytes;
		}

		public void Release()
		{
			Stop();
			State = State.Uninitialized;
		}

		public override void Dispose()
		{
			Release();
			base.Dispose();
		}
	}

	static class Wav
	{
		// 40 ms of samples.
		internal static int BufferSize(int rate, int channels)
		{
			return rate * channels * 2 / 25;
		}

		internal static void WriteHeader(FileStream file, int rate, int channels)
		{
			BinaryWriter w = new BinaryWriter(file, System.Text.Encoding.ASCII, true);
			w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
			w.Write(36);
			w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
			w.Write(16);
			w.Write((short)1);
			w.Write((short)channels);
			w.Write(rate);
			w.Write(rate * channels * 2);
			w.Write((short)(channels * 2));
			w.Write((short)16);
			w.Write(System.Text.Encoding.ASCII.GetBytes("data"));
			w.Write(0);
			w.Flush();
			file.Flush();
		}

		// Sets the RIFF and data sizes from the file length, then goes back to its end.
		internal static void UpdateSizes(FileStream file)
		{
			long length = file.Length;
			file.Position = 4;
			file.Write(BitConverter.GetBytes((int)(length - 8)), 0, 4);
			file.Position = 40;
			file.Write(BitConverter.GetBytes((int)(length - 44)), 0, 4);
			file.Position = length;
			file.Flush();
		}

		// The file positioned at the start of its data chunk's samples.
		internal static System.IO.Stream OpenData(string path)
		{
			FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			BinaryReader r = new BinaryReader(file, System.Text.Encoding.ASCII, true);
			file.Position = 12;
			while (file.Position + 8 <= file.Length)
			{
				string id = System.Text.Encoding.ASCII.GetString(r.ReadBytes(4));
				int size = r.ReadInt32();
				if (id == "data")
					return file;
				file.Position += size + (size & 1);
			}
			return file;
		}
	}
}
