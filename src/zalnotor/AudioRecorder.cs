/*
 * Records audio by arming a 50 ms timer that moves whatever the WaveRecorder has captured into a
 * growing memory stream. On stop, it can reduce that capture to a trimmed copy holding one byte
 * per 4-byte frame, encoded as Base64. StartRecording, StopRecording and the timer callback are
 * marked Synchronized, so they lock on the instance and never overlap. The raw capture stays
 * readable through AudioStream and AudioBytes after stopping. AudioDataBase64 is set only by
 * StopRecording(true) when the capture size is within bounds.
 */
namespace zalnotor {
	using System;
	using System.IO;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using zalnotor.Logging;
	using zalnotor.Media.Audio.WaveLib;

	internal class AudioRecorder : IDisposable {
		/// <summary>
		/// Period of the timer and the amount added to elapsedTime on each tick.
		/// </summary>
		private const int TIME_INTERVAL = 50;//ms
		private WaveRecorder recorder;
		/// <summary>
		/// Starts at 441000 bytes; a tick that finds more captured bytes replaces it with a buffer
		/// of exactly that size.
		/// </summary>
		private byte[] audioBuffer = new byte[44100 * 10];// Para guardar frames grabados
		private MemoryStream audioStream;
		private string audioDataBase64 = null;
		private Timer timer;
		private long elapsedTime;
		private bool recording;
		
		internal AudioRecorder() {
			this.recording = false;
			this.elapsedTime = 0;
			try {
				this.recorder = new WaveRecorder();
			} catch {}
			// Created disabled (due time and period -1); StartRecording arms it and StopRecording
			// disarms it.
			this.timer = new Timer(this.TimerOnTick, null, -1, -1);
		}
		
		internal Stream AudioStream { get { return this.audioStream; } }
		
		internal byte[] AudioBytes { get { return (this.audioStream == null) ? null : this.audioStream.ToArray();} }
		
		internal string AudioDataBase64 { get { return this.audioDataBase64; } }

		public void Dispose() {
			if (this.recorder != null) {
				this.StopRecording(false);
				try {
					this.recorder.Dispose();
				} catch {
				}
				this.recorder = null;
			}
			this.timer.Dispose();
			GC.SuppressFinalize(this);
		}
		
		// Lectura del buffer de grabación
		[MethodImpl(MethodImplOptions.Synchronized)]
		private void TimerOnTick(object obj) {
			this.elapsedTime += TIME_INTERVAL;
			// After 60000 ticks (3000000 / 50) the recording is stopped without producing Base64
			// data.
			if (this.elapsedTime > 3000000) {
				this.StopRecording(false);
				return;
			}
			try {
				if (this.recorder != null && this.recording && (this.recorder.AudioGrabado.Length > 0)) {
					int blen = (int)this.recorder.AudioGrabado.Length;
					if(blen > this.audioBuffer.Length)
						this.audioBuffer = new byte[blen];
					// Read may return fewer bytes than requested, so only recLen bytes are
					// appended.
					int recLen = this.recorder.AudioGrabado.Read(this.audioBuffer, 0, blen);
					this.audioStream.Write(this.audioBuffer, 0, recLen);
				}
			} catch {
			}
		}
		
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal void StartRecording() {
			if (this.recorder != null) {
				if (this.recording)
					this.StopRecording(false);
				this.audioDataBase64 = null;
				try {
					this.recorder.AudioGrabado.Flush();
					if (this.audioStream != null)
						this.audioStream.Dispose();
					this.audioStream = new MemoryStream();
					this.recorder.StartRec();// Graba un audio vacío para iniciarlo
					this.elapsedTime = 0;
					this.recording = true;
					this.timer.Change(TIME_INTERVAL, TIME_INTERVAL);
				} catch (Exception ex) {
					LogEvent.Log.Error("Audio recording. Error: " + ex.ToString());
				}
			};
		}
		
		// Si se pulsa stop o alcanza tiempo máximo, se cancela último recuadro
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal void StopRecording(bool createAudioData = false) {
			if (this.recorder != null && this.recording) {
				this.audioDataBase64 = null;
				try {
					this.elapsedTime = 0;
					this.timer.Change(-1, -1);
					this.recording = false;
					this.recorder.StopRec();
					this.recorder.AudioGrabado.Flush();
					
					// Below 1024 or above 134217727 bytes nothing is produced and AudioDataBase64
					// stays null, though the raw capture remains.
					if(!createAudioData || !(this.audioStream.Length >= 1024 && this.audioStream.Length <= 134217727))
						return;
					
					//Se intenta buscar con el minimo muestro en la cabecera y lo mismo en cola
					this.audioStream.Flush();
					byte[] wav = this.audioStream.ToArray();
					long start = 1L;									//comenzando a i=1 para no obtener el chunk largo en caso de error
					long trimStart = 0;
					long trimEnd = wav.Length - 4;
					int val;
					// Looks only at offsets 1, 5, 9 and so on for the first byte between 0x10 and
					// 0xF0, then starts 20000 bytes earlier; a hit at 30001 gives trimStart 10001,
					// while no hit or a hit before 20001 leaves trimStart at 1.
					for(long i = start; i < wav.Length; i+=4) {
						val = wav[i];
						if(val > 0x0f && val < 0xf1) {
							trimStart = i - 20000;
							break;
						}
					}
					if(trimStart < start)
						trimStart = start;
					
					// Scans backward over the same offsets, from the last whole frame down to
					// trimStart, and ends 20000 bytes after the last hit, capped at Length - 4;
					// with no hit trimEnd stays Length - 4.
					for(long i = (wav.Length & ~3L) - 3; i > trimStart; i-=4) {		//son 2 canales
						val = wav[i];
						if(val > 0x0f && val < 0xf1) {
							trimEnd = i + 20000;
							break;
						}
					}
					if(trimEnd > wav.Length - 4)
						trimEnd = wav.Length - 4;
					
					// One output byte per 4-byte frame; for example 80000 bytes between trimStart and
					// trimEnd give 20000 output bytes.
					int outlen = (int)((trimEnd - trimStart) / 4);
					byte[] outwav = new byte[outlen];
					start = trimStart;
					for(int i = 0; i < outlen; i++) {
						outwav[i] = wav[start];
						start += 4;
					}
					wav = null;
					
					this.audioDataBase64 = Convert.ToBase64String(outwav, 0, outwav.Length);
				} catch (Exception ex) {
					LogEvent.Log.Error("Audio stop recording. Error: " + ex.ToString());
				}
			}
		}
	}
}
