using System;
using System.IO;

namespace zalnotor.Media.Audio.WaveLib
{
    /// <summary>
    /// Byte queue shared by a producer and a consumer thread: Write appends, Read takes the oldest
    /// bytes without blocking, Length is what is waiting and Flush discards it.
    /// </summary>
    internal class FifoStream : Stream
    {
        private byte[] m_Buffer = new byte[4096];
        private int m_Head;
        private int m_Count;
        private readonly object m_Lock = new object();

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override long Length
        {
            get
            {
                lock (m_Lock)
                {
                    return m_Count;
                }
            }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override void Flush()
        {
            lock (m_Lock)
            {
                m_Head = 0;
                m_Count = 0;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (m_Lock)
            {
                int n = Math.Min(count, m_Count);
                int first = Math.Min(n, m_Buffer.Length - m_Head);
                Buffer.BlockCopy(m_Buffer, m_Head, buffer, offset, first);
                Buffer.BlockCopy(m_Buffer, 0, buffer, offset + first, n - first);
                m_Head = (m_Head + n) % m_Buffer.Length;
                m_Count -= n;
                return n;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (m_Lock)
            {
                if (m_Count + count > m_Buffer.Length)
                {
                    byte[] larger = new byte[Math.Max(m_Buffer.Length * 2, m_Count + count)];
                    int first = Math.Min(m_Count, m_Buffer.Length - m_Head);
                    Buffer.BlockCopy(m_Buffer, m_Head, larger, 0, first);
                    Buffer.BlockCopy(m_Buffer, 0, larger, first, m_Count - first);
                    m_Buffer = larger;
                    m_Head = 0;
                }
                int tail = (m_Head + m_Count) % m_Buffer.Length;
                int part = Math.Min(count, m_Buffer.Length - tail);
                Buffer.BlockCopy(buffer, offset, m_Buffer, tail, part);
                Buffer.BlockCopy(buffer, offset + part, m_Buffer, 0, count - part);
                m_Count += count;
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
    }
}
