/*
 * Records 22050 Hz 16-bit mono audio through WaveInRecorder and queues each captured buffer in a
 * FIFO that callers read through AudioGrabado, which is the same stream. StartRec creates the
 * recorder on its first call and resets the level settings on every call. DataArrived copies each
 * device buffer into the FIFO unless silence gating drops it. StopRec disposes the recorder and
 * empties the queue.
 */
using System;
using System.Runtime.InteropServices;

namespace zalnotor.Media.Audio.WaveLib
{
    internal class WaveRecorder : IDisposable
    {
        private const int MAX_VOLUMEN_SILENCIO = 20;
        private const int MIN_VOLUMEN_SILENCIO = 5;

        private WaveInRecorder m_Recorder;
        private FifoStream m_Fifo_AudioGrabado;
        private FifoStream m_Fifo_GrabacionDescomprimido = new FifoStream();
        private byte[] m_RecBuffer;
        /// <summary>
        /// Once this reaches 10 and silence detection is on, incoming buffers are dropped instead
        /// of queued.
        /// </summary>
        private int esSilencio;
        private bool detectarSilencios;
        internal int nivelGrabacion255;
        private float amplificacionVolumen;
        private bool dispositivoActivo;
        private int minNivelObtenido = 90;
        private float volumenMixerMicro = 100f;
        private float volumenSilencio = 10f;
        private int devID = -1;

        internal WaveRecorder()
            : this(false, false)
        {
        }

        internal WaveRecorder(bool comprimir, bool detectarSilencios)
        {
            m_Fifo_AudioGrabado = m_Fifo_GrabacionDescomprimido;
            this.detectarSilencios = detectarSilencios;
        }

        internal int DeviceID
        {
            get { return devID; }
        }

        internal bool IsActiveDevice
        {
            get
            {
                if (dispositivoActivo && m_Recorder != null)
                {
                    dispositivoActivo = m_Recorder.IsAlive;
                }
                return dispositivoActivo;
            }
        }

        internal bool IsRecording
        {
            get { return m_Recorder != null; }
        }

        internal void ResetearDeteccionSilencio()
        {
            volumenSilencio = 10f;
        }

        internal float VolumenMicrofono
        {
            get { return volumenMixerMicro; }
            // Kept at 1 or more; 0.5 becomes 1.
            set { volumenMixerMicro = Math.Max(value, 1f); }
        }

        internal float AmplificacionVolumen
        {
            get { return amplificacionVolumen; }
            // Clamped to 0 through 300, so 450 becomes 300 and -5 becomes 0.
            set { amplificacionVolumen = Math.Max(Math.Min(value, 300f), 0f); }
        }

        internal FifoStream AudioGrabado
        {
            get { return m_Fifo_AudioGrabado; }
        }

        /// <summary>
        /// Uses three capture buffers of 8192 bytes. A later call reuses the existing recorder but
        /// still resets the level fields, and it returns the recorder handle boxed as an object.
        /// </summary>
        internal object StartRec()
        {
            if (m_Recorder == null)
            {
                WaveFormat format = new WaveFormat(22050, 16, 1);
                devID = -1;
                m_Recorder = new WaveInRecorder(devID, format, 8192, 3, new BufferDoneEventHandler(DataArrived));
                dispositivoActivo = true;
            }
            minNivelObtenido = 90;
            volumenMixerMicro = 100f;
            amplificacionVolumen = 0f;
            volumenSilencio = 10f;
            if (m_Recorder == null)
            {
                return IntPtr.Zero;
            }
            return m_Recorder.Handle;
        }

        /// <summary>
        /// Disposes the recorder and discards any recorded bytes not yet read.
        /// </summary>
        internal void StopRec()
        {
            devID = -1;
            nivelGrabacion255 = 0;
            if (m_Recorder != null)
            {
                try
                {
                    m_Recorder.Dispose();
                }
                catch { }
                m_Recorder = null;
            }
            dispositivoActivo = false;
            try
            {
                m_Fifo_GrabacionDescomprimido.Flush();
            }
            catch { }
        }

        internal void DetectarSilencios(bool activar)
        {
            detectarSilencios = activar;
        }

        internal void SetCalidadCompresion(int porcentaje)
        {
        }

        private void DataArrived(IntPtr data, int size)
        {
            try
            {
                // A null buffer from the recorder marks the device inactive.
                if (data == IntPtr.Zero)
                {
                    dispositivoActivo = false;
                    return;
                }
                // Rounds up to an even length so 16-bit samples stay whole, for example 8191 to
                // 8192. Only size bytes are copied, so the padding byte holds whatever the buffer
                // already had there.
                int evenSize = (size + 1) & -2;
                if (m_RecBuffer == null || m_RecBuffer.Length < evenSize)
                {
                    m_RecBuffer = new byte[evenSize];
                }
                Marshal.Copy(data, m_RecBuffer, 0, size);
                if (esSilencio < 10 || detectarSilencios == false)
                {
                    m_Fifo_GrabacionDescomprimido.Write(m_RecBuffer, 0, evenSize);
                }
                else
                {
                    nivelGrabacion255 = 0;
                }
            }
            catch { }
        }

        public void Dispose()
        {
            StopRec();
        }
    }
}
