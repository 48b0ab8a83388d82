/*
 * Byte input for the MP3 decoder with reads, blocking check, length, position and seeking.
 */
namespace zalnotor.Media.Audio.Decoders.Mp3
{
    interface Source
    {
        bool Seekable { get; }
        int read(byte[] b, int offs, int len);
        bool willReadBlock();
        long length();
        long tell();
        long seek(long pos);
    }
}
