using System;
using NAudio.Dsp;
using NAudio.Wave;

namespace PandAmp.Audio
{
    public class EqualizerSampleProvider : ISampleProvider
    {
        public const int BandCount = 10;

        private static readonly float[] BandFrequencies = [60, 170, 310, 600, 1000, 3000, 6000, 12000, 14000, 16000];

        // A Q of 1 makes each band about 1.4 octaves wide, so neighbouring bands overlap and a
        // row of equal gains gives a smooth curve.
        private const float BandQ = 1f;

        private readonly ISampleProvider _source;
        private readonly float[] _bandGains = new float[BandCount];
        /// <summary>
        /// One filter per band and channel, since each filter keeps the history of one signal.
        /// A band at or above half the sample rate has no filter, as it would be unstable there.
        /// </summary>
        private readonly BiQuadFilter?[,] _filters;
        private volatile bool _gainsChanged;

        public EqualizerSampleProvider(ISampleProvider source)
        {
            _source = source;
            _filters = new BiQuadFilter?[BandCount, source.WaveFormat.Channels];
            for (int band = 0; band < BandCount; band++)
            {
                if (BandFrequencies[band] >= source.WaveFormat.SampleRate / 2f)
                    continue;
                for (int channel = 0; channel < source.WaveFormat.Channels; channel++)
                {
                    _filters[band, channel] = BiQuadFilter.PeakingEQ(
                        source.WaveFormat.SampleRate, BandFrequencies[band], BandQ, 0f);
                }
            }
        }

        public WaveFormat WaveFormat => _source.WaveFormat;

        public bool Enabled { get; set; } = true;

        /// <summary>
        /// In dB, applied before the bands.
        /// </summary>
        public float Preamp { get; set; }

        /// <summary>
        /// The gain is only noted here; the filters take it at the start of the next Read, on the
        /// device thread, so a filter never changes halfway through a block.
        /// </summary>
        public void SetBandGain(int band, float gainDb)
        {
            _bandGains[band] = gainDb;
            _gainsChanged = true;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            int read = _source.Read(buffer, offset, count);
            if (!Enabled)
                return read;

            if (_gainsChanged)
                UpdateFilters();

            int channels = WaveFormat.Channels;
            float preamp = (float)Math.Pow(10, Preamp / 20.0);
            for (int i = 0; i < read; i++)
            {
                int channel = i % channels;
                float sample = buffer[offset + i] * preamp;
                for (int band = 0; band < BandCount; band++)
                {
                    var filter = _filters[band, channel];
                    if (filter != null)
                        sample = filter.Transform(sample);
                }
                buffer[offset + i] = sample;
            }
            return read;
        }

        private void UpdateFilters()
        {
            // Cleared before the gains are read, so a gain set meanwhile is taken next time.
            _gainsChanged = false;
            for (int band = 0; band < BandCount; band++)
            {
                for (int channel = 0; channel < WaveFormat.Channels; channel++)
                {
                    _filters[band, channel]?.SetPeakingEq(
                        WaveFormat.SampleRate, BandFrequencies[band], BandQ, _bandGains[band]);
                }
            }
        }
    }
}
