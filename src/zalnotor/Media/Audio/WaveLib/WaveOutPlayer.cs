/*
 * Plays audio by wrapping an AudioDevice created with the input flag cleared and feeding it from a
 * high-priority background thread started in the constructor. The thread opens the device with its
 * own managed id, then sleeps and calls RunLoop until disposed or until the device stops. Whenever
 * the device wants data it calls FillerProc, which asks the caller's fill handler or, once
 * finished or without a handler, writes silence instead. The volatile m_Finished flag is shared
 * between the caller and the thread. Position reads the current playback position straight from
 * the device.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace zalnotor.Media.Audio.WaveLib
{
    //must be internal, as WaveFormat is internal (see further)
    internal class WaveOutPlayer : IDisposable
    {
        AudioDevice m_AudioDevice = null;

        private int m_deviceId;
        private Thread m_Thread = null;
        private volatile bool m_Finished = false;
        /// <summary>
        /// Byte used to build silent buffers; it is set once in the constructor from the sample
        /// width.
        /// </summary>
        private byte m_zero = 0;

        private BufferFillEventHandler m_FillProc;

        private int m_BufferSize = 0;
        private int m_BufferCount = 0;

        private bool m_InitWaveOut = false;
        private bool m_ErrWaveOut = true;

        private WaveFormat m_format = null;

        /// <summary>
        /// Cached silence buffer, reused across calls and regrown only when a larger request
        /// arrives.
        /// </summary>
        private byte[] bZero;

        //very important parameter! precises thread
        const int WOMAX = 10;

        internal WaveOutPlayer(int device, WaveFormat format,
            int bufferSize, int bufferCount, BufferFillEventHandler fillProc)
        {
            // 8-bit PCM is unsigned, so silence is the midpoint 255/2+1 = 128; wider samples are
            // signed, with silence at 0.
            m_zero = format.wBitsPerSample == 8 ? (byte)(Byte.MaxValue/2+1) : (byte)0;

            m_FillProc = fillProc;
            m_deviceId = device;
            m_format = format;

            m_BufferSize = bufferSize;
            m_BufferCount = bufferCount;
            m_InitWaveOut = false;
            m_ErrWaveOut = false;
            
            m_AudioDevice = new AudioDevice(device, false, format.nSamplesPerSec, format.wBitsPerSample, format.nChannels, FillerProc);

            m_Thread = new Thread(new ThreadStart(ThreadProc));
            m_Thread.Name = "WaveOut";
            m_Thread.IsBackground = true;
            m_Thread.Priority = ThreadPriority.Highest;
            m_Thread.Start();
        }

        internal static int DeviceCount
        {
            get
            {
                return 1;
            }
        }

        internal long Position
        {
            get { return m_AudioDevice.GetCurrentPos(); }
        }

        internal bool IsAlive
        {
            get
            {
                bool alive = !m_Finished;
                if (alive)
                {
                    alive = m_AudioDevice.IsAlive;
                }
                return alive;
            }
        }

        ~WaveOutPlayer()
        {
            Dispose();
        }

        public void Dispose()
        {
            // Only raises the flag; until the thread closes the device, FillerProc answers with
            // silence.
            m_Finished = true;
            GC.SuppressFinalize(this);
        }

        private void FillerProc(IntPtr data, int size, int idCall)
        {
            try
            {
                if (m_FillProc != null && !m_Finished)
                {
                    m_FillProc(data, size);
                }
                else if (data != IntPtr.Zero && size > 0)
                {
                    // For example, a cache of 4096 bytes serves a 1024-byte request unchanged, and
                    // only its first 1024 bytes are copied.
                    if (bZero == null || bZero.Length < size)
                    {
                        bZero = new byte[size];
                        for (int i = 0; i < size; i++)
                            bZero[i] = m_zero;
                    }

                    Marshal.Copy(bZero, 0, data, size);
                }
            }
            catch
            {
                m_Finished = true;
            }
        }

        private bool WaveOutInit()
        {
            m_ErrWaveOut = true;
            try
            {
                // Runs on the worker thread, so the id passed is the id of the thread that will
                // pump RunLoop.
                m_AudioDevice.Open(m_BufferSize, m_BufferCount, m_Thread.ManagedThreadId);
                m_ErrWaveOut = false;
            }
            catch
            {
                WaveOutClose();
            }
            m_InitWaveOut = true;
            return !m_ErrWaveOut;
        }

        private void WaveOutClose()
        {
            m_Finished = true;

            try
            {
                m_AudioDevice.Close();
            }
            catch
            {
            }
            m_Thread = null;

        }


        private void ThreadProc()
        {
            if (!WaveOutInit())
                return;

            bool bNotDone = true;

            Thread.Sleep(10);
            while (!m_Finished && bNotDone)
            {
                try
                {
                    // WOMAX*2 gives a 20 ms pause between pump passes.
                    Thread.Sleep(WOMAX*2);

                    bNotDone = m_AudioDevice.IsAlive;

                    m_AudioDevice.RunLoop(0.1);
                }
                catch
                {
                    bNotDone = false;
                }
            }

            if (!bNotDone)
                FillerProc(IntPtr.Zero, 0, m_Thread.ManagedThreadId);

            WaveOutClose();
        }
    }
}
