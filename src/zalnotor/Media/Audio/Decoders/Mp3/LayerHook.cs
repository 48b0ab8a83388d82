/*
 * Callback that opens a named resource as a Stream.
 */
using System.IO;

namespace zalnotor.Media.Audio.Decoders.Mp3
{
    interface LayerHook
    {
        Stream getResourceAsStream(string name);
    }
}
