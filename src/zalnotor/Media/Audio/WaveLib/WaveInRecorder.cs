/*
 * Records audio by wrapping an AudioDevice created with the input flag set and driving it from a
 * high-priority background thread started in the constructor. That thread opens the device, then
 * loops, sleeping and calling RunLoop until disposed or until the device stops. Each filled buffer
 * reaches the caller's handler through DoneProc. The volatile m_Finished flag is shared by both
 * threads: it stops the loop and blocks forwarding, and closing the device also clears the
 * handler.
 */
using System.Threading;
using System;

namespace zalnotor.Media.Audio.WaveLib 
{
	//must be internal, as WaveFormat is internal (see further)
	internal class WaveInRecorder : IDisposable
	{
        AudioDevice m_AudioDevice = null;
        private int                 m_deviceId;
		private Thread				m_Thread		= null;
		private volatile bool		m_Finished		= false;
		private BufferDoneEventHandler m_DoneProc	= null;

		private int					m_BufferSize	= 0;
		private int					m_BufferCount	= 0;

		private bool				m_InitWaveIn	= false;
		private bool				m_ErrWaveIn		= true;

		private WaveFormat			m_Format		= null;

		//very important parameter! precises thread
		const  int WOMAX = 10;


		internal WaveInRecorder(int device, WaveFormat format,
			 int bufferSize, int bufferCount, BufferDoneEventHandler doneProc)
		{
			m_DoneProc		= doneProc;
			m_deviceId      = device;
            m_Format        = format;

            m_BufferSize    = bufferSize;
            m_BufferCount   = bufferCount;
			m_InitWaveIn	= false;
			m_ErrWaveIn		= false;

            // DoneProc is handed to the device as its per-buffer callback; the caller's handler is
            // only reached through it.
            m_AudioDevice = new AudioDevice(device, true, format.nSamplesPerSec, format.wBitsPerSample, format.nChannels, DoneProc);

			m_Thread = new Thread(new ThreadStart(ThreadProc));
			m_Thread.Name = "WaveIn";
			m_Thread.Priority = ThreadPriority.Highest;
			m_Thread.IsBackground = true;
			m_Thread.Start();

		}

		internal static int DeviceCount
		{
			get
			{
                // Always reports one device, whatever ids are passed to the constructor.
                return 1;
            }
        }

		internal object Handle 
		{ 
			get 
			{
                return m_AudioDevice;
			} 
		}
		internal bool IsAlive
		{
			get 
			{
				// A set m_Finished reports false without asking the device at all.
				bool alive = !m_Finished;
				if (alive)
				{
					alive = m_AudioDevice.IsAlive;
				}
				return alive;
			}
		}
		
		~WaveInRecorder()
		{
			Dispose();
		}

		public void Dispose()
		{
			// Only raises the flag; the worker thread sees it within one loop pass and closes the
			// device itself.
			m_Finished		= true;

			GC.SuppressFinalize(this);	
		}

		private void DoneProc(IntPtr data, int size, int idCall)
		{
            try
            {
                if (m_DoneProc != null && !m_Finished)
                {
                    m_DoneProc(data, size);
                }
            }
            catch
            {
                // A throwing handler ends recording: the flag stops the loop and blocks later
                // buffers.
                m_Finished = true;
            }
        }


		private bool WaveInInit()
		{
			m_ErrWaveIn = true;
			try
			{
                m_AudioDevice.Open(m_BufferSize, m_BufferCount, 0);
                m_ErrWaveIn = false;
			}
			catch
			{
				WaveInClose();
			}
			// Set whether or not Open succeeded; the return value carries the outcome.
			m_InitWaveIn = true;
			return !m_ErrWaveIn;
		}

		private void WaveInClose()
		{
			m_Finished	= true;

			// Cleared so that no buffer reaches the caller once closing has begun.
			m_DoneProc = null;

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
			if (!WaveInInit())
				return;

			bool bRet = true;

			Thread.Sleep(10);
			while (!m_Finished && bRet)
			{
				try
				{
					Thread.Sleep(WOMAX*2);
					bRet = m_AudioDevice.IsAlive;
                    m_AudioDevice.RunLoop(0.1);
				}
				catch
				{
					bRet = false;
				}
			}

			// When the device stopped or threw, the handler gets one final call with a zero
			// pointer and size 0, unless finished was already set.
			if (!bRet)
				DoneProc(IntPtr.Zero, 0, 0);

			WaveInClose();
		}
    }
}
