using System.Net;
using System.Net.Sockets;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using PandAmp.Audio;
using Xunit;

namespace PandAmp.Tests;

/// <summary>
/// The sample rules the player rests on, driven by a synthetic tone, and its error path.
/// </summary>
public class AudioPlayerTests
{
    private const int SampleRate = 44100;

    private static ISampleProvider Tone(float frequency) =>
        new SignalGenerator(SampleRate, 2) { Frequency = frequency, Gain = 0.1 };

    private static float[] ReadSeconds(ISampleProvider provider, double seconds)
    {
        var buffer = new float[(int)(SampleRate * seconds) * provider.WaveFormat.Channels];
        Assert.Equal(buffer.Length, provider.Read(buffer, 0, buffer.Length));
        return buffer;
    }

    /// <summary>
    /// The first 0.1 s is read and left out, so the filters have settled.
    /// </summary>
    private static double Rms(ISampleProvider provider)
    {
        ReadSeconds(provider, 0.1);
        var samples = ReadSeconds(provider, 0.5);
        return Math.Sqrt(samples.Average(s => (double)s * s));
    }

    [Fact]
    public void A_band_at_plus_12_dB_makes_its_tone_louder_until_the_equalizer_is_off()
    {
        // Band 4 is the 1 kHz band.
        var flat = Rms(new EqualizerSampleProvider(Tone(1000)));
        var equalizer = new EqualizerSampleProvider(Tone(1000));
        equalizer.SetBandGain(4, 12f);

        var boosted = Rms(equalizer);
        equalizer.Enabled = false;
        var off = Rms(equalizer);

        // +12 dB is about four times the amplitude.
        Assert.InRange(boosted / flat, 3.5, 4.5);
        Assert.InRange(off / flat, 0.99, 1.01);
    }

    [Theory]
    [InlineData(-1f, 1)]
    [InlineData(1f, 0)]
    public void Full_balance_to_one_side_silences_the_other_channel(float balance, int silentChannel)
    {
        var provider = new BalanceVolumeSampleProvider(Tone(440)) { Volume = 0.75f, Balance = balance };

        var samples = ReadSeconds(provider, 0.1);

        Assert.All(samples.Where((_, i) => i % 2 == silentChannel), s => Assert.Equal(0f, s));
        Assert.Contains(samples.Where((_, i) => i % 2 != silentChannel), s => s != 0f);
    }

    [Fact]
    public async Task A_url_that_does_not_answer_raises_PlaybackError_and_PlayAsync_does_not_throw()
    {
        // A port just freed by a listener of our own has nothing listening on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        using var player = new AudioPlayer();
        var error = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
        var started = false;
        player.PlaybackError += (_, ex) => error.TrySetResult(ex);
        player.PlaybackStarted += (_, _) => started = true;

        await player.PlayAsync($"http://127.0.0.1:{port}/song.mp3");

        var raised = await error.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.IsType<HttpRequestException>(raised);
        Assert.False(started);
    }
}
