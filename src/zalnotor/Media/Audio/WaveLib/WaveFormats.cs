/*
 * Wave sample encodings: integer PCM or floating point.
 */
namespace zalnotor.Media.Audio.WaveLib
{
    enum WaveFormats
    {
        Pcm = 1,
        Float = 3
    }
}
