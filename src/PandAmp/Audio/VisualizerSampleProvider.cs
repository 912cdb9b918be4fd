using System;
using NAudio.Wave;

namespace PandAmp.Audio
{
    /// <summary>
    /// Passes the samples on unchanged and keeps the latest of them, mixed to mono, for the
    /// visualizer to read.
    /// </summary>
    public class VisualizerSampleProvider : ISampleProvider
    {
        private const int Capacity = 4096;

        private readonly ISampleProvider _source;
        // The device thread writes the ring while the UI thread reads it, so both hold the lock.
        private readonly object _lock = new();
        private readonly float[] _ring = new float[Capacity];
        private int _next;

        public VisualizerSampleProvider(ISampleProvider source)
        {
            _source = source;
        }

        public WaveFormat WaveFormat => _source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            int read = _source.Read(buffer, offset, count);
            int channels = WaveFormat.Channels;

            lock (_lock)
            {
                for (int frame = 0; frame + channels <= read; frame += channels)
                {
                    float sum = 0;
                    for (int channel = 0; channel < channels; channel++)
                        sum += buffer[offset + frame + channel];
                    // The equalizer can push a sample past full scale; the visualizer expects -1..1.
                    _ring[_next] = Math.Clamp(sum / channels, -1f, 1f);
                    _next = (_next + 1) % Capacity;
                }
            }
            return read;
        }

        /// <summary>
        /// Fills dest with the latest samples, oldest first. A dest longer than what is kept gets
        /// zeros at its start.
        /// </summary>
        public void GetSamples(float[] dest)
        {
            int count = Math.Min(dest.Length, Capacity);
            int start = dest.Length - count;
            Array.Clear(dest, 0, start);

            lock (_lock)
            {
                for (int i = 0; i < count; i++)
                    dest[start + i] = _ring[(_next - count + i + Capacity) % Capacity];
            }
        }
    }
}
