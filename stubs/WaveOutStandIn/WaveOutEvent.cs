// Stand-in for NAudio.WinMM's WaveOutEvent where winmm.dll is missing (Linux, CI). It plays
// nothing: it reads the provider on its own thread at the pace a sound card would, so songs take
// their real time, end, pause and report their position as they do on Windows.
using System.Diagnostics;

namespace NAudio.Wave;

public class WaveOutEvent : IWavePlayer, IWavePosition
{
    private const int BlockMilliseconds = 20;

    private readonly SynchronizationContext? _syncContext = SynchronizationContext.Current;
    // Guards the state; the playback thread waits on it, so Play, Pause and Stop wake it at once.
    private readonly object _lock = new();
    private IWaveProvider? _provider;
    private Thread? _thread;
    private PlaybackState _state = PlaybackState.Stopped;
    private long _bytesRead;

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public PlaybackState PlaybackState
    {
        get { lock (_lock) return _state; }
    }

    public WaveFormat OutputWaveFormat =>
        _provider?.WaveFormat ?? throw new InvalidOperationException("Init must be called first.");

    // Kept only, as there is no sound to turn down.
    public float Volume { get; set; } = 1f;

    public void Init(IWaveProvider waveProvider)
    {
        lock (_lock)
        {
            if (_state != PlaybackState.Stopped)
                throw new InvalidOperationException("Can't re-initialize during playback.");
            _provider = waveProvider;
            _bytesRead = 0;
        }
    }

    public void Play()
    {
        lock (_lock)
        {
            if (_provider is null)
                throw new InvalidOperationException("Init must be called first.");
            if (_state == PlaybackState.Stopped)
            {
                // A thread that is still ending after a Stop sees Stopped and leaves; the new one
                // starts from where the provider is.
                _thread = new Thread(PlaybackThread) { IsBackground = true, Name = "WaveOutStandIn" };
                _thread.Start();
            }
            _state = PlaybackState.Playing;
            Monitor.PulseAll(_lock);
        }
    }

    public void Pause()
    {
        lock (_lock)
        {
            if (_state == PlaybackState.Playing)
                _state = PlaybackState.Paused;
            Monitor.PulseAll(_lock);
        }
    }

    /// <summary>
    /// The playback thread raises PlaybackStopped as it ends, as on Windows.
    /// </summary>
    public void Stop()
    {
        lock (_lock)
        {
            _state = PlaybackState.Stopped;
            Monitor.PulseAll(_lock);
        }
    }

    /// <summary>
    /// Bytes read from the provider, at most one block ahead of what a device would have played.
    /// </summary>
    public long GetPosition() => Interlocked.Read(ref _bytesRead);

    /// <summary>
    /// Waits for the playback thread, unless called from it (from a PlaybackStopped handler).
    /// </summary>
    public void Dispose()
    {
        Thread? thread;
        lock (_lock)
        {
            thread = _thread;
        }
        Stop();
        if (thread is not null && thread != Thread.CurrentThread)
            thread.Join();
    }

    private void PlaybackThread()
    {
        Exception? error = null;
        try
        {
            Pump();
        }
        catch (Exception ex)
        {
            error = ex;
        }

        lock (_lock)
        {
            if (_thread == Thread.CurrentThread)
                _state = PlaybackState.Stopped;
        }
        RaisePlaybackStopped(error);
    }

    private void Pump()
    {
        var provider = _provider!;
        var format = provider.WaveFormat;
        int blockBytes = format.ConvertLatencyToByteSize(BlockMilliseconds);
        var buffer = new byte[blockBytes];
        // Runs only while playing, so it measures how much the device would have played.
        var clock = new Stopwatch();
        long pumped = 0;

        while (true)
        {
            lock (_lock)
            {
                while (_state == PlaybackState.Paused && _thread == Thread.CurrentThread)
                {
                    clock.Stop();
                    Monitor.Wait(_lock);
                }
                if (_state == PlaybackState.Stopped || _thread != Thread.CurrentThread)
                    return;
            }
            clock.Start();

            int read = provider.Read(buffer, 0, buffer.Length);
            if (read == 0)
                return;
            pumped += read;
            Interlocked.Add(ref _bytesRead, read);

            // Wait until the clock has caught up with what was read, waking early on a state change.
            var due = TimeSpan.FromSeconds((double)pumped / format.AverageBytesPerSecond);
            lock (_lock)
            {
                TimeSpan wait;
                while (_state == PlaybackState.Playing && (wait = due - clock.Elapsed) > TimeSpan.Zero)
                    Monitor.Wait(_lock, wait);
            }
        }
    }

    private void RaisePlaybackStopped(Exception? error)
    {
        var handler = PlaybackStopped;
        if (handler is null)
            return;

        var args = new StoppedEventArgs(error);
        if (_syncContext is null)
            handler(this, args);
        else
            _syncContext.Post(_ => handler(this, args), null);
    }
}
