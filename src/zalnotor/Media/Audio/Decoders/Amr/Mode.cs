namespace zalnotor.Media.Audio.Decoders.Amr
{
    /// <summary>
    /// Values 0 to 7 are the speech bit rates; N_MODES equals 9 and only counts modes. 10 to 15
    /// name the remaining 4-bit codes.
    /// </summary>
    enum Mode
    {
        MR475 = 0,      /* 4.75 kbps     */
        MR515,          /* 5.15 kbps     */
        MR59,           /* 5.90 kbps     */
        MR67,           /* 6.70 kbps     */
        MR74,           /* 7.40 kbps     */
        MR795,          /* 7.95 kbps     */
        MR102,          /* 10.2 kbps     */
        MR122,          /* 12.2 kbps     */
        MRDTX,          /* DTX           */
        N_MODES,        /* number of modes     */
        M10 = 10,
        M11 = 11,
        M12 = 12,
        M13 = 13,
        M14 = 14,
        M15 = 15
    }
}
