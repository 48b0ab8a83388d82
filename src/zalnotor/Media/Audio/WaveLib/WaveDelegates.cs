/*
 * Callbacks that receive an unmanaged audio buffer pointer and its byte size.
 */
using System;

namespace zalnotor.Media.Audio.WaveLib
{
    internal delegate void BufferFillEventHandler(IntPtr data, int size);

    internal delegate void BufferDoneEventHandler(IntPtr data, int size);
}
