/*
 * Wraps one Android audio stream, either an AudioTrack for playback or an AudioRecord for capture,
 * behind a callback that works on a single pinned byte buffer. Open clamps the buffer size, pins a
 * managed array so its address can go to the callback, builds and starts the Android object, then
 * starts a background thread. Every 10 ms that thread either reads microphone bytes into the
 * buffer and hands them to the callback, or lets the callback fill the buffer and writes it to the
 * track. Close clears Started, joins that thread and frees the pin, and GetCurrentPos reports
 * playback progress from the frames written.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Android.Media;

namespace zalnotor.Media.Audio.WaveLib
{
    /// <summary>
    /// Describes interleaved PCM with one frame per packet, so BytesPerPacket always equals
    /// BytesPerFrame. For 16 bits and 2 channels both are 2 * (16 / 8) = 4; integer division means
    /// a bit depth under 8 gives 0 bytes.
    /// </summary>
    public struct AudioDataFormat
    {
        public int SampleRate;
        public int BytesPerFrame;
        public int ChannelsPerFrame;
        public int BitsPerChannel;
        public int BytesPerPacket;
        public int FramesPerPacket;

        public AudioDataFormat(int rate, int bits, int channels)
        {
            SampleRate = rate;
            BytesPerFrame = channels * (bits / 8);
            ChannelsPerFrame = channels;
            BitsPerChannel = bits;
            BytesPerPacket = channels * (bits / 8);
            FramesPerPacket = 1;
        }
    }

    public class AudioDevice : IDisposable
    {
        private const int MAX_BUFFERS = 9;

        private AudioTrack audioPlayer;
        private AudioRecord audioRecorder;
        private AudioBufferCallback audioBufferCallback;
        private AudioDataFormat mDataFormat;
        private byte[] bufferData;
        private bool isInput;
        private int idCall;
        private int bufferSize;
        private long sampleStart;
        private long samplesPlayed;
        /// <summary>
        /// Pins bufferData so ptrData keeps pointing at the same array while the callback reads or
        /// writes through it; Open allocates it and Close frees it.
        /// </summary>
        private GCHandle gchData = default(GCHandle);
        private IntPtr ptrData = IntPtr.Zero;
        private Thread thread;

        /// <summary>
        /// Gets the address of the shared buffer, a byte count and the idCall given to Open. For
        /// output it must fill that many bytes before they are written to the track; for input the
        /// bytes were just captured.
        /// </summary>
        public delegate void AudioBufferCallback(IntPtr data, int size, int idCall);

        /// <summary>
        /// Stores only the format, the direction and the callback; no Android object or thread
        /// exists until Open. A null callback throws at once.
        /// </summary>
        public AudioDevice(int idDevice, bool input, int rate, int bits, int channels, AudioBufferCallback callback)
        {
            if (callback == null)
            {
                throw new Exception("AudioBufferCallback not assigned.");
            }
            mDataFormat = new AudioDataFormat(rate, bits, channels);
            isInput = input;
            audioBufferCallback = callback;
            Started = false;
        }

        public bool Started { get; private set; }

        public float Volume
        {
            get
            {
                // Reports the system music stream volume as a percentage of its maximum, for
                // example 7 of 15 gives about 46.7.
                AudioManager audioManager = (AudioManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.AudioService);
                float current = audioManager.GetStreamVolume(Stream.Music);
                float max = audioManager.GetStreamMaxVolume(Stream.Music);
                audioManager.Dispose();
                return current / max * 100f;
            }
            set
            {
            }
        }

        public bool IsAlive
        {
            get
            {
                // When not started it reports true; once started it is false if either existing
                // Android object has left the Initialized state.
                if (Started)
                {
                    if (audioPlayer != null && audioPlayer.State != AudioTrackState.Initialized)
                    {
                        return false;
                    }
                    if (audioRecorder != null && audioRecorder.State != State.Initialized)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public void Dispose()
        {
            // Calls Close directly, so disposing is the same as closing.
            Close();
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
        }

        /// <summary>
        /// Stops before releasing, and clears Started between the two steps so the polling thread
        /// exits its loop; it waits for that thread to end before releasing. Each step swallows
        /// errors so the pinned buffer is always freed.
        /// </summary>
        public void Close()
        {
            try
            {
                if (audioPlayer != null)
                {
                    audioPlayer.Flush();
                    audioPlayer.Stop();
                }
                if (audioRecorder != null)
                {
                    audioRecorder.Stop();
                }
            }
            catch { }
            Started = false;
            if (thread != null)
            {
                thread.Join();
            }
            try
            {
                if (audioPlayer != null)
                {
                    audioPlayer.Release();
                    audioPlayer.Dispose();
                }
                if (audioRecorder != null)
                {
                    audioRecorder.Release();
                    audioRecorder.Dispose();
                }
            }
            catch { }
            // Clearing both references lets threadExecute, IsAlive and GetSampleTime see that no
            // stream exists until the next Open.
            audioPlayer = null;
            audioRecorder = null;
            try
            {
                if (gchData.IsAllocated)
                {
                    gchData.Free();
                }
            }
            catch { }
        }

        /// <summary>
        /// Buffer sizes under 512 bytes become 512, so 256 opens with 512. This is the size of each
        /// callback exchange; the Android object gets its own platform minimum buffer instead.
        /// Calling Close first lets Open be called again to replace an open stream. Any failure
        /// closes everything again and rethrows.
        /// </summary>
        public void Open(int bufferSize, int bufferCount, int idCall)
        {
            if (bufferSize < 512)
            {
                bufferSize = 512;
            }
            this.bufferSize = bufferSize;
            this.idCall = idCall;
            try
            {
                Close();
                // Resets the frame counters so GetCurrentPos starts from zero for the new stream.
                sampleStart = samplesPlayed = 0L;
                bufferData = new byte[this.bufferSize];
                gchData = GCHandle.Alloc(bufferData, GCHandleType.Pinned);
                ptrData = gchData.AddrOfPinnedObject();
                // The stream opens at the device's sample size and channels.
                Encoding encoding = mDataFormat.BitsPerChannel == 8 ? Encoding.Pcm8bit : Encoding.Pcm16bit;
                if (isInput)
                {
                    // Any channel count other than 2 opens as mono; the output branch follows the
                    // same rule.
                    ChannelIn channels = mDataFormat.ChannelsPerFrame == 2 ? ChannelIn.Stereo : ChannelIn.Mono;
                    int minBufferSize = AudioRecord.GetMinBufferSize(mDataFormat.SampleRate, channels, encoding);
                    audioRecorder = new AudioRecord(AudioSource.Mic, mDataFormat.SampleRate, channels, encoding, minBufferSize);
                    if (audioRecorder.State != State.Initialized)
                    {
                        throw new Exception("audioRecorder initialization failed.");
                    }
                }
                else
                {
                    ChannelOut channels = mDataFormat.ChannelsPerFrame == 2 ? ChannelOut.Stereo : ChannelOut.Mono;
                    int minBufferSize = AudioTrack.GetMinBufferSize(mDataFormat.SampleRate, channels, encoding);
                    audioPlayer = new AudioTrack(Stream.Music, mDataFormat.SampleRate, channels, encoding, minBufferSize, AudioTrackMode.Stream);
                    if (audioPlayer.State != AudioTrackState.Initialized)
                    {
                        throw new Exception("AudioPlayer initialization failed.");
                    }
                }
                // Start must come before the thread so Started is already true; otherwise the loop
                // would see false and exit at once.
                Start();
                thread = new Thread(new ThreadStart(threadExecute));
                thread.Name = "AudioDevice";
                thread.Priority = ThreadPriority.AboveNormal;
                thread.IsBackground = true;
                thread.Start();
            }
            catch
            {
                Close();
                throw;
            }
        }

        /// <summary>
        /// Handles at most one buffer in each direction per pass, then sleeps 10 ms. It ends when
        /// Close or Stop clears Started.
        /// </summary>
        private void threadExecute()
        {
            while (Started)
            {
                if (audioRecorder != null)
                {
                    AudioInputCallback();
                }
                if (audioPlayer != null)
                {
                    AudioOutputCallback();
                }
                Thread.Sleep(10);
            }
        }

        private void Start()
        {
            // The guard stops a second call from restarting the Android object. sampleStart takes
            // samplesPlayed, which Open has just reset to 0.
            if (Started == false)
            {
                if (audioPlayer != null)
                {
                    audioPlayer.Play();
                }
                if (audioRecorder != null)
                {
                    audioRecorder.StartRecording();
                }
                Started = true;
                sampleStart = GetSampleTime();
            }
        }

        /// <summary>
        /// Stops the stream and lets the polling thread leave its loop, but does not join the
        /// thread or release anything; only Close or a new Open does that.
        /// </summary>
        public void Stop()
        {
            if (audioPlayer != null)
            {
                audioPlayer.Stop();
            }
            if (audioRecorder != null)
            {
                audioRecorder.Stop();
            }
            Started = false;
        }

        private void AudioOutputCallback()
        {
            try
            {
                if (Started && audioPlayer != null)
                {
                    // The callback fills the whole buffer, and all of it is then written to the
                    // track.
                    audioBufferCallback(ptrData, bufferSize, idCall);
                    audioPlayer.Write(bufferData, 0, bufferSize);
                    // Counts frames, not bytes: 4096 bytes at 4 bytes per frame adds 1024.
                    samplesPlayed += bufferSize / mDataFormat.BytesPerFrame;
                }
            }
            catch { }
        }

        private void AudioInputCallback()
        {
            try
            {
                if (Started && audioRecorder != null)
                {
                    // The count returned by Read, not bufferSize, is what reaches the callback.
                    int read = audioRecorder.Read(bufferData, 0, bufferSize);
                    audioBufferCallback(ptrData, read, idCall);
                }
            }
            catch { }
        }

        /// <summary>
        /// For playback it returns the frames written so far; for capture it always returns 0.
        /// </summary>
        private long GetSampleTime()
        {
            long sampleTime = 0L;
            try
            {
                if (audioPlayer != null)
                {
                    sampleTime = samplesPlayed;
                }
            }
            catch { }
            return sampleTime;
        }

        /// <summary>
        /// Turns the frames written since Start back into bytes. For example, 1024 frames at 4
        /// bytes per frame give 4096. It is 0 for capture or when no stream exists.
        /// </summary>
        public long GetCurrentPos()
        {
            long position = 0L;
            try
            {
                if (audioPlayer != null)
                {
                    long sampleTime = GetSampleTime();
                    if (sampleTime >= sampleStart)
                    {
                        position = (sampleTime - sampleStart) * mDataFormat.BytesPerFrame;
                    }
                }
            }
            catch { }
            return position;
        }

        public int RunLoop(double seconds)
        {
            return 0;
        }
    }
}
