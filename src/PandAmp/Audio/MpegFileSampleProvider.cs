using NAudio.Wave;
using NLayer;

namespace PandAmp.Audio
{
    /// <summary>
    /// NLayer decodes straight to interleaved 32-bit floats, so its samples pass on unchanged.
    /// </summary>
    public class MpegFileSampleProvider : ISampleProvider
    {
        private readonly MpegFile _file;

        public MpegFileSampleProvider(MpegFile file)
        {
            _file = file;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(file.SampleRate, file.Channels);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count) => _file.ReadSamples(buffer, offset, count);
    }
}
