namespace zalnotor.Media.Audio.WaveLib
{
    internal class WaveFormat
    {
        internal int nSamplesPerSec;
        internal int wBitsPerSample;
        internal int nChannels;

        internal WaveFormat(int rate, int bits, int channels)
        {
            nSamplesPerSec = rate;
            wBitsPerSample = bits;
            nChannels = channels;
        }
    }
}
