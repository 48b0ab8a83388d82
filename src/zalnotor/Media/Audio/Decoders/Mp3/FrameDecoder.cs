/*
 * Contract with a single decodeFrame operation for MP3 frame decoding.
 */
namespace zalnotor.Media.Audio.Decoders.Mp3
{
    interface FrameDecoder
    {
        void decodeFrame();
    }
}
