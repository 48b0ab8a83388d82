namespace zalnotor {
	using System;
	using System.IO;
	using System.Net;
	using System.Threading.Tasks;
	using zalnotor.Logging;
	using zalnotor.Media.Audio;
	using zalnotor.Media.Audio.WaveLib;
	using zalnotor.Utils;
	
	/// <summary>
	/// Plays WAV bytes through one shared WavePlayer; positions and durations are byte counts
	/// scaled by BYTESPERSEC, so 44100 bytes count as one second.
	/// </summary>
	internal class AudioPlayer : IDisposable {
		private const int BYTESPERSEC = 44100;
		private WavePlayer player;
		private long playerStartPos;
		private long duration;
		private int length;
		private bool playing;
		private byte[] audioBytes;
		private string audioFile = string.Empty;
		private object lockthis = new object();
		
		internal AudioPlayer() {
			this.playing = false;
			this.playerStartPos = 0;
			try {
				this.player = new WavePlayer(false);
			} catch {
			}
		}
		
		internal event EventHandler AudioPlayerEnded;
		
		internal bool IsPlaying {
			get { return this.playing; }
		}
		
		public void Dispose() {
			if (this.player != null) {
				this.Stop();
				try {
					this.player.Dispose();
				} catch {
				}
				this.player = null;
			}
			;
			GC.SuppressFinalize(this);
		}
		
		internal string AudioFile {
			get { return this.audioFile; }
			// Loading runs on a background task, so the getter keeps the previous file until the
			// new bytes are ready.
			set { Task.Factory.StartNew(() => this.GetAudioBytes(value)); }
		}
		
		private void GetAudioBytes(string file) {
			try {
				lock (this.lockthis) {
					// A file that is already loaded is not read again; on any failure audioFile is
					// set to empty, so a later call retries.
					if (this.audioFile == file)// no cambiar: si da error volver atrás
						return;
					this.audioBytes = null;
					this.audioFile = string.Empty;
					bool mp3 = file.ToLower().EndsWith(".mp3");
					if (file.StartsWith("http://") || file.StartsWith("https://")) {
						byte[] data;
						using (var wc = new WebClient())
							data = wc.DownloadData(file);
						if (data != null) {
							if (mp3) {
								var ms = new MemoryStream(data);
								// MP3 is converted to WAV, mono at the player's rate, before
								// playing; other remote data is played as it arrives.
								var wavStream = (MemoryStream)AudioConverter.Mp3ToWav(ms, 1, WavePlayer.FRECUENCIA);
								ms.Dispose();
								this.audioBytes = wavStream.ToArray();
								wavStream.Dispose();
							} else {
								this.audioBytes = data;
							}
						}
					} else {
						// Slashes in a local file name become directory separators under the app
						// data "data" folder.
						string storageFile = Path.Combine(Program.GetDirectoryAppData(true), "data" + Path.DirectorySeparatorChar + file.Replace("/", string.Empty + Path.DirectorySeparatorChar));
						byte[] fileBytes = Security.ReadEncryptedBytes(storageFile);
						if (mp3) {
							var ms = new MemoryStream(fileBytes);
							var wavStream = (MemoryStream)AudioConverter.Mp3ToWav(ms, 1, WavePlayer.FRECUENCIA);
							ms.Dispose();
							this.audioBytes = wavStream.ToArray();
							wavStream.Dispose();
						} else {
							this.audioBytes = fileBytes;
						}
					}
					if (this.audioBytes != null)
						this.audioFile = file;
					else
						this.audioFile = string.Empty;
				}
			} catch {
			}
		}

		internal long AudioInitPos {get; set;}
		
		// Para poder reproducir a la vez distintas grabaciones se crean los elementos conforme se empieza a reproducir
		// Lo que significa que puede sonar un pequeño click retardado al principio
		internal void Start(string file) {
			if (this.player != null) {
				this.Stop();
				Task.Factory.StartNew(() => {
					// Runs GetAudioBytes synchronously inside this task, so audioBytes is ready
					// before the offsets are computed.
					this.GetAudioBytes(file);// Un array de lenght 0 dará error
					if (this.audioBytes != null) {
						try {
							this.playerStartPos = this.player.Position;
						} catch {
						}
						try {
							// AudioInitPos is in milliseconds; for example 500 ms gives 500 *
							// 44100 / 1000 = 22050 bytes.
							int posAB = (int)(this.AudioInitPos * BYTESPERSEC / 1000);
							// Skips 46 bytes past posAB and rounds up to an even offset, so
							// playback starts on a 2-byte boundary; for example posAB 22050 gives
							// (22050 + 47) & ~1 = 22096.
							int adjustOffset = (posAB + 46 +1) & ~1;
							// The length is also kept even; a buffer shorter than the offset gives
							// a negative length, which lands in the catch below.
							this.length = (this.audioBytes.Length - adjustOffset - 1) & ~1;
							this.duration = (long)length * 1000 / BYTESPERSEC;
							if (this.player != null) {
								this.player.AddAudio(this.audioBytes, adjustOffset, this.length);// se mezcla
								this.playing = true;
							}
							return;
						} catch (Exception ex) {
							LogEvent.Log.Debug("Audio playing. Error: " + ex.Message);
						}
					}
					// Raised whenever playback could not start, so listeners are not left waiting.
					if (this.AudioPlayerEnded != null)
						this.AudioPlayerEnded(null, null);
				});
			}
		}
		
		// En la app sólo para reproducir audio de usuario
		internal void Start(byte[] aBytes) {
			if (this.player != null) {
				this.Stop();// cancela el audio anterior
				// Buffers of 1024 bytes or fewer are treated as empty and only raise the ended
				// event.
				if (aBytes != null && aBytes.Length > 1024) {
					try {
						this.playerStartPos = this.player.Position;
					} catch {
					}
					try {
						this.length = aBytes.Length;
						this.duration = (long)this.length * 1000 / BYTESPERSEC;
						if (this.player != null) {
							this.player.AddAudio(aBytes, 0, aBytes.Length);
							this.playing = true;
						}
						return;
					} catch (Exception ex) {
						LogEvent.Log.Debug("Audio playing. Error: " + ex.Message);
					}
				}
				if (this.AudioPlayerEnded != null)
					this.AudioPlayerEnded(null, null);
			}
		}
		
		internal void Stop() {
			try {
				this.playing = false;
				this.duration = 0;
				this.length = 0;
				if (this.player != null)
					this.player.ClearAudio();// Para y libera el handle
			} catch {
			}
			;
		}

		internal long CurrentPosition {
			get {
				try {
					if (this.player != null && this.playing) {
						// Progress is measured from the player position saved at start, because
						// the player position keeps running across clips.
						long cp = this.player.Position-this.playerStartPos;
						// The last 4 bytes are treated as the end, so playing stops and the ended
						// event fires once.
						if (cp + 4 > this.length) {
							this.playing = false;
							cp = this.length;
							if (this.AudioPlayerEnded != null)
								this.AudioPlayerEnded(null, null);
						}
						// Returns milliseconds offset by AudioInitPos; for example cp 88200 with
						// init 500 gives 2000 + 500 = 2500.
						return cp * 1000 / BYTESPERSEC + this.AudioInitPos;
					} else if (this.AudioPlayerEnded != null && this.playing)
						this.AudioPlayerEnded(null, null);
					this.playing = false;
				} catch {
				}
				return 0;
			}
		}
		
		internal long Duration {
			get { return this.duration; }
		}
	}
}
