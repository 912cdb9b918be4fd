using NAudio.Wave;

namespace PandAmp.Audio
{
    public class BalanceVolumeSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;

        public BalanceVolumeSampleProvider(ISampleProvider source)
        {
            _source = source;
        }

        public WaveFormat WaveFormat => _source.WaveFormat;

        public float Volume { get; set; } = 1f;

        /// <summary>
        /// -1 is full left, +1 full right. Only the far channel is turned down, linearly, so the
        /// centre keeps both channels at full volume. It applies to stereo only.
        /// </summary>
        public float Balance { get; set; }

        public int Read(float[] buffer, int offset, int count)
        {
            int read = _source.Read(buffer, offset, count);

            // Read once per block, as the UI thread may change them while this runs.
            float volume = Volume;
            float balance = Balance;
            float left = volume, right = volume;
            if (WaveFormat.Channels == 2)
            {
                if (balance > 0)
                    left *= 1 - balance;
                else
                    right *= 1 + balance;
            }

            for (int i = 0; i < read; i++)
            {
                bool isRight = WaveFormat.Channels == 2 && i % 2 == 1;
                buffer[offset + i] *= isRight ? right : left;
            }
            return read;
        }
    }
}
