using System;
using System.IO;
using System.Text;
using NLayer;

namespace zalnotor.Media.Audio
{
    internal static class AudioConverter
    {
        private const int WAV_HEADER_SIZE = 46;

        /// <summary>
        /// Decodes an MP3 into a 16-bit PCM WAV (46-byte header, fmt chunk of 18) with the given
        /// channels and rate. Channels are averaged when the counts differ; samples are resampled
        /// by linear interpolation.
        /// </summary>
        internal static Stream Mp3ToWav(Stream mp3, int channels, int rate)
        {
            var wav = new MemoryStream();
            var writer = new BinaryWriter(wav);
            writer.Write(new byte[WAV_HEADER_SIZE]);
            using (var file = new MpegFile(mp3))
            {
                int srcChannels = file.Channels;
                double step = (double)file.SampleRate / rate;
                float[] block = new float[4096 * srcChannels];
                float[] prev = new float[channels];
                float[] cur = new float[channels];
                // pos is the source frame at which the next output frame is taken; index counts
                // the source frames read, the last of them held in prev.
                double pos = 0;
                long index = 0;
                int read;
                while ((read = file.ReadSamples(block, 0, block.Length)) > 0)
                {
                    for (int f = 0; f + srcChannels <= read; f += srcChannels)
                    {
                        Mix(block, f, srcChannels, cur);
                        for (; index > 0 && pos < index; pos += step)
                        {
                            double t = pos - (index - 1);
                            for (int c = 0; c < channels; c++)
                                WriteSample(writer, prev[c] + (cur[c] - prev[c]) * t);
                        }
                        float[] swap = prev;
                        prev = cur;
                        cur = swap;
                        index++;
                    }
                }
                for (; pos < index; pos += step)
                {
                    for (int c = 0; c < channels; c++)
                        WriteSample(writer, prev[c]);
                }
            }
            int dataSize = (int)wav.Length - WAV_HEADER_SIZE;
            wav.Position = 0;
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(dataSize + WAV_HEADER_SIZE - 8);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(18);
            writer.Write((short)WaveLib.WaveFormats.Pcm);
            writer.Write((short)channels);
            writer.Write(rate);
            writer.Write(rate * channels * 2);
            writer.Write((short)(channels * 2));
            writer.Write((short)16);
            writer.Write((short)0);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(dataSize);
            writer.Flush();
            wav.Position = 0;
            return wav;
        }

        private static void Mix(float[] block, int offset, int srcChannels, float[] frame)
        {
            if (srcChannels == frame.Length)
            {
                Array.Copy(block, offset, frame, 0, srcChannels);
                return;
            }
            float sum = 0;
            for (int s = 0; s < srcChannels; s++)
                sum += block[offset + s];
            for (int c = 0; c < frame.Length; c++)
                frame[c] = sum / srcChannels;
        }

        private static void WriteSample(BinaryWriter writer, double value)
        {
            writer.Write((short)Math.Round(Math.Max(-1.0, Math.Min(1.0, value)) * 32767));
        }
    }
}
