/*
 * Decoder discontinuous-transmission states: normal speech, DTX, or muted DTX.
 */
namespace zalnotor.Media.Audio.Decoders.Amr
{
    enum DTXStateType
    {
        SPEECH,
        DTX,
        DTX_MUTE
    }
}
