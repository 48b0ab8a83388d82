/*
 * Plays 22050 Hz 16-bit mono PCM that callers push in with AddAudio. Both FIFO fields refer to the
 * same stream, so bytes come back out unchanged. For each device buffer, WaveOutPlayer calls
 * Filler, which takes that many bytes from the FIFO, scales them by volumen255 and copies them to
 * the device. When too little data is queued it plays silence and counts those bytes in
 * BytesDelay. StopPlay disposes the player and empties the queue.
 */
using System;
using System.Runtime.InteropServices;

namespace zalnotor.Media.Audio.WaveLib
{
    internal class WavePlayer : IDisposable
    {
        internal const int FRECUENCIA = 22050;

        private WaveOutPlayer m_Player;
        private FifoStream m_Fifo_SalidaDescomprimido;
        private FifoStream m_Fifo_EntradaComprimido = new FifoStream();
        private byte[] m_PlayBuffer;
        /// <summary>
        /// Running total of silent bytes played during underruns.
        /// </summary>
        private long bytesDelay;
        private bool dispositivoActivo;
        /// <summary>
        /// True after an underrun; playback then waits for four buffers of data before resuming,
        /// and it starts true so the first buffer waits the same way.
        /// </summary>
        private bool buffer_vacio = true;
        /// <summary>
        /// 255 leaves samples unchanged, lower values attenuate them and higher values amplify them
        /// with soft limiting.
        /// </summary>
        internal int volumen255 = 255;
        private int devID = -1;

        internal WavePlayer(bool audioComprimido = false)
            : this(audioComprimido, 4096)
        {
        }

        internal WavePlayer(bool audioComprimido, int bufferSize)
        {
            devID = -1;
            WaveFormat format = new WaveFormat(FRECUENCIA, 16, 1);
            // Three device buffers of bufferSize bytes, each filled on demand by Filler.
            m_Player = new WaveOutPlayer(devID, format, bufferSize, 3, new BufferFillEventHandler(Filler));
            m_Fifo_SalidaDescomprimido = m_Fifo_EntradaComprimido;
            dispositivoActivo = true;
        }

        internal long BytesDelay
        {
            get { return bytesDelay; }
        }

        internal int DeviceID
        {
            get { return devID; }
        }

        internal bool IsActiveDevice
        {
            get
            {
                // Once the player or Filler reports the device gone, this stays false.
                if (dispositivoActivo && m_Player != null)
                {
                    dispositivoActivo = m_Player.IsAlive;
                }
                return dispositivoActivo;
            }
        }

        internal long AvailableDataLength
        {
            get
            {
                if (m_Fifo_SalidaDescomprimido != null)
                {
                    return m_Fifo_SalidaDescomprimido.Length;
                }
                return 0L;
            }
        }

        private void Filler(IntPtr data, int size)
        {
            try
            {
                // A null buffer from the player marks the device inactive.
                if (data == IntPtr.Zero)
                {
                    dispositivoActivo = false;
                    return;
                }
                if (m_PlayBuffer == null || m_PlayBuffer.Length < size)
                {
                    m_PlayBuffer = new byte[size];
                }
                if (m_Fifo_SalidaDescomprimido == null)
                {
                    return;
                }
                // With size 4096, 4096 queued bytes are enough while playing, but after an
                // underrun 16384 are needed, so playback does not stutter on a barely refilled
                // queue.
                if ((m_Fifo_SalidaDescomprimido.Length >= size && buffer_vacio == false) || m_Fifo_SalidaDescomprimido.Length >= size * 4)
                {
                    m_Fifo_SalidaDescomprimido.Read(m_PlayBuffer, 0, size);
                    if (volumen255 != 255)
                    {
                        if (volumen255 < 255)
                        {
                            for (int i = 0; i < size; i += 2)
                            {
                                // Linear attenuation: with volumen255 at 128, a sample of 10000
                                // becomes 10000 * 128 / 255 = 5019.
                                short sample = (short)(BitConverter.ToInt16(m_PlayBuffer, i) * volumen255 / 255);
                                byte[] bytes = BitConverter.GetBytes(sample);
                                m_PlayBuffer[i] = bytes[0];
                                m_PlayBuffer[i + 1] = bytes[1];
                            }
                        }
                        else
                        {
                            for (int i = 0; i < size; i += 2)
                            {
                                int sample = BitConverter.ToInt16(m_PlayBuffer, i) * volumen255 / 255;
                                if (sample > 25000)
                                {
                                    // Soft limits loud samples instead of clipping them: 25000
                                    // maps to about 24990, 30000 maps to 32767 - 70000000 / 14000
                                    // = 27767, and 65534 maps to 31354. Negative samples are
                                    // mirrored.
                                    sample = 32767 - 70000000 / (sample - 16000);
                                }
                                else if (sample < -25000)
                                {
                                    sample = -32768 + 70000000 / (-sample - 16000);
                                }
                                byte[] bytes = BitConverter.GetBytes((short)sample);
                                m_PlayBuffer[i] = bytes[0];
                                m_PlayBuffer[i + 1] = bytes[1];
                            }
                        }
                    }
                    buffer_vacio = false;
                }
                else
                {
                    // On an underrun it plays a zeroed buffer and reads nothing from the FIFO.
                    buffer_vacio = true;
                    for (int i = 0; i < size; i++)
                    {
                        m_PlayBuffer[i] = 0;
                    }
                    bytesDelay += size;
                }
                Marshal.Copy(m_PlayBuffer, 0, data, size);
            }
            catch { }
        }

        internal void StopPlay()
        {
            if (m_Player != null)
            {
                try
                {
                    m_Player.Dispose();
                }
                catch { }
                m_Player = null;
            }
            dispositivoActivo = false;
            try
            {
                m_Fifo_EntradaComprimido.Flush();
            }
            catch { }
        }

        /// <summary>
        /// Comes from the player and is 0 once StopPlay has run.
        /// </summary>
        internal long Position
        {
            get
            {
                if (m_Player != null)
                {
                    return m_Player.Position;
                }
                return 0L;
            }
        }

        internal void AddAudio(byte[] buffer, int offset, int length)
        {
            AddAudio(buffer, offset, length, true);
        }

        internal void AddAudio(byte[] buffer, int offset, int length, bool limit)
        {
            m_Fifo_EntradaComprimido.Write(buffer, offset, length);
        }

        public void Dispose()
        {
            StopPlay();
        }

        internal void ClearAudio()
        {
            // Discarding queued audio makes the next Filler call underrun, so playback waits again
            // for four buffers.
            if (m_Fifo_EntradaComprimido != null)
            {
                m_Fifo_EntradaComprimido.Flush();
            }
        }
    }
}
