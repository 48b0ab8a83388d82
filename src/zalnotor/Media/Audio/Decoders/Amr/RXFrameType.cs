/*
 * Kinds of received AMR frame: speech, silence descriptor and no-data frames; RX_N_FRAMETYPES
 * counts the eight before it.
 */
namespace zalnotor.Media.Audio.Decoders.Amr
{
    enum RXFrameType
    {

        RX_SPEECH_GOOD = 0,
        RX_SPEECH_DEGRADED = 1,
        RX_ONSET = 2,
        RX_SPEECH_BAD = 3,
        RX_SID_FIRST = 4,
        RX_SID_UPDATE = 5,
        RX_SID_BAD = 6,
        RX_NO_DATA = 7,
        RX_N_FRAMETYPES = 8    /* number of frame types */
    }
}
