/*
 * Selects MP3 output: both channels, left or right only, or a downmix.
 */
namespace zalnotor.Media.Audio.Decoders.Mp3
{
    enum OutputChannelsEnum
    {
        BOTH_CHANNELS = 0,
        LEFT_CHANNEL = 1,
        RIGHT_CHANNEL = 2,
        DOWNMIX_CHANNELS = 3
    }
}
