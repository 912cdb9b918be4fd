using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using NLayer;

namespace PandAmp.Audio
{
    /// <summary>
    /// Plays one song at a time: decoder, equalizer, balance and volume, visualizer tap, device.
    /// Each song runs in a session of its own. An event carries the number of the session that
    /// raised it and is dropped if, by the time it would reach the handlers, the song has been
    /// stopped or replaced, so late device callbacks of an old song never move playback on.
    /// </summary>
    public class AudioPlayer : IDisposable
    {
        private static readonly TimeSpan PositionInterval = TimeSpan.FromMilliseconds(250);

        private readonly HttpClient _http = new();
        private readonly SynchronizationContext? _syncContext;
        // Guards the session number and the song's objects, which the device and timer threads
        // read. Objects are disposed outside it, because a device without a context raises
        // PlaybackStopped on its own thread, and that handler takes the lock.
        private readonly object _lock = new();
        private int _session;
        private CancellationTokenSource? _download;
        private WaveOutEvent? _output;
        private Timer? _positionTimer;
        private EqualizerSampleProvider? _equalizer;
        private BalanceVolumeSampleProvider? _balanceVolume;

        // Settings are kept here as well as in the song's providers, so the next song starts
        // with them.
        private readonly float[] _eqBandGains = new float[EqualizerSampleProvider.BandCount];
        private bool _eqEnabled = true;
        private float _eqPreamp;
        private float _volume = 0.75f;
        private float _balance;

        public event EventHandler? PlaybackStarted;
        public event EventHandler? PlaybackStopped;
        public event EventHandler? PlaybackFinished;
        public event EventHandler<Exception>? PlaybackError;
        public event EventHandler<TimeSpan>? PositionChanged;

        public AudioPlayer()
        {
            // WinampWindow's handlers touch controls, so events go back to the creating thread.
            _syncContext = SynchronizationContext.Current;
        }

        public TimeSpan TotalDuration { get; private set; }

        public VisualizerSampleProvider? VisualizerProvider { get; private set; }

        public float Volume
        {
            get => _volume;
            set
            {
                lock (_lock)
                {
                    _volume = value;
                    if (_balanceVolume != null)
                        _balanceVolume.Volume = value;
                }
            }
        }

        public float Balance
        {
            get => _balance;
            set
            {
                lock (_lock)
                {
                    _balance = value;
                    if (_balanceVolume != null)
                        _balanceVolume.Balance = value;
                }
            }
        }

        public bool EqEnabled
        {
            get => _eqEnabled;
            set
            {
                lock (_lock)
                {
                    _eqEnabled = value;
                    if (_equalizer != null)
                        _equalizer.Enabled = value;
                }
            }
        }

        public float EqPreamp
        {
            get => _eqPreamp;
            set
            {
                lock (_lock)
                {
                    _eqPreamp = value;
                    if (_equalizer != null)
                        _equalizer.Preamp = value;
                }
            }
        }

        public float GetEqBandGain(int band) => _eqBandGains[band];

        public void SetEqBandGain(int band, float gainDb)
        {
            lock (_lock)
            {
                _eqBandGains[band] = gainDb;
                _equalizer?.SetBandGain(band, gainDb);
            }
        }

        /// <summary>
        /// Never throws: the view model awaits it inside async void handlers, so every failure is
        /// reported through PlaybackError instead.
        /// </summary>
        public async Task PlayAsync(string url)
        {
            var download = new CancellationTokenSource();
            int session = EndSong();
            lock (_lock)
            {
                _download = download;
            }

            // Set while an output exists that is not yet the song's, so a failure or a stop in
            // the meantime releases it.
            WaveOutEvent? unused = null;
            try
            {
                // A stop during the download cancels it. The error that follows belongs to an
                // ended session, so Raise drops it.
                var data = await _http.GetByteArrayAsync(url, download.Token);
                // NLayer throws InvalidDataException for anything that is not MPEG audio.
                var mpegFile = new MpegFile(new MemoryStream(data));

                VisualizerSampleProvider visualizer;
                lock (_lock)
                {
                    // Built and stored under the lock with the current settings, so a setting
                    // changed meanwhile reaches either the new providers or the stored ones.
                    if (session != _session)
                        return;
                    var equalizer = new EqualizerSampleProvider(new MpegFileSampleProvider(mpegFile))
                    {
                        Enabled = _eqEnabled,
                        Preamp = _eqPreamp
                    };
                    for (int band = 0; band < _eqBandGains.Length; band++)
                        equalizer.SetBandGain(band, _eqBandGains[band]);
                    var balanceVolume = new BalanceVolumeSampleProvider(equalizer) { Volume = _volume, Balance = _balance };
                    visualizer = new VisualizerSampleProvider(balanceVolume);
                    _equalizer = equalizer;
                    _balanceVolume = balanceVolume;
                }

                var output = new WaveOutEvent();
                unused = output;
                output.PlaybackStopped += (_, e) => OnOutputStopped(session, e.Exception);
                output.Init(visualizer);

                lock (_lock)
                {
                    if (session != _session)
                        return;
                    _output = output;
                    _download = null;
                    _positionTimer = new Timer(OnPositionTimer, session, PositionInterval, PositionInterval);
                    TotalDuration = mpegFile.Duration;
                    VisualizerProvider = visualizer;
                }
                unused = null;
                output.Play();
                Raise(session, () => PlaybackStarted?.Invoke(this, EventArgs.Empty));
            }
            catch (Exception ex)
            {
                Raise(session, () => PlaybackError?.Invoke(this, ex));
            }
            finally
            {
                unused?.Dispose();
            }
        }

        public void Stop()
        {
            int session = EndSong();
            Raise(session, () => PlaybackStopped?.Invoke(this, EventArgs.Empty));
        }

        public void TogglePlayPause()
        {
            WaveOutEvent? output;
            int session;
            lock (_lock)
            {
                output = _output;
                session = _session;
            }
            if (output == null)
                return;

            if (output.PlaybackState == PlaybackState.Playing)
            {
                output.Pause();
                Raise(session, () => PlaybackStopped?.Invoke(this, EventArgs.Empty));
            }
            else if (output.PlaybackState == PlaybackState.Paused)
            {
                output.Play();
                Raise(session, () => PlaybackStarted?.Invoke(this, EventArgs.Empty));
            }
        }

        /// <summary>
        /// Nothing is raised after Dispose, as the view model is going away with the player.
        /// </summary>
        public void Dispose()
        {
            EndSong();
            _http.Dispose();
        }

        /// <summary>
        /// Left to itself the device stops only at the song's end or on an error. Its stop after
        /// our Stop comes from an ended session and is dropped here; a pause raises nothing.
        /// </summary>
        private void OnOutputStopped(int session, Exception? error)
        {
            int? next = EndSong(session);
            if (next == null)
                return;

            if (error != null)
                Raise(next.Value, () => PlaybackError?.Invoke(this, error));
            else
                Raise(next.Value, () => PlaybackFinished?.Invoke(this, EventArgs.Empty));
        }

        private void OnPositionTimer(object? state)
        {
            int session = (int)state!;
            TimeSpan position;
            lock (_lock)
            {
                // Read under the lock, so the output cannot be disposed in between.
                if (session != _session || _output == null || _output.PlaybackState != PlaybackState.Playing)
                    return;
                position = TimeSpan.FromSeconds((double)_output.GetPosition() / _output.OutputWaveFormat.AverageBytesPerSecond);
            }
            Raise(session, () => PositionChanged?.Invoke(this, position));
        }

        /// <summary>
        /// Ends the loaded or downloading song and starts a new session. With onlySession, it does
        /// so only while that session is still the current one, and returns null otherwise.
        /// </summary>
        private int? EndSong(int? onlySession)
        {
            CancellationTokenSource? download;
            WaveOutEvent? output;
            Timer? timer;
            int session;
            lock (_lock)
            {
                if (onlySession != null && onlySession != _session)
                    return null;
                session = ++_session;
                download = _download;
                output = _output;
                timer = _positionTimer;
                _download = null;
                _output = null;
                _positionTimer = null;
                _equalizer = null;
                _balanceVolume = null;
            }
            download?.Cancel();
            timer?.Dispose();
            output?.Dispose();
            return session;
        }

        private int EndSong() => EndSong(null).GetValueOrDefault();

        /// <summary>
        /// The session is checked where the handlers run, so a Stop or PlayAsync that comes in
        /// after the event was posted still drops it.
        /// </summary>
        private void Raise(int session, Action raise)
        {
            void RaiseIfCurrent()
            {
                if (session == Volatile.Read(ref _session))
                    raise();
            }

            if (_syncContext != null)
                _syncContext.Post(_ => RaiseIfCurrent(), null);
            else
                RaiseIfCurrent();
        }
    }
}
