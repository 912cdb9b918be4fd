/*
 * Drives a music player's main window by holding login, playback and station state as bindable
 * properties and turning commands into calls on a service client and an audio player. A successful
 * login loads the station list, which may restore the last station. Changing a station clears the
 * song queue and fetches a playlist, and songs come off that queue one at a time into the player.
 * Player events feed their results back into the properties, and a finished or failed song pulls
 * the next one, so playback carries on from event to event. Settings are read at construction and
 * written at login, on each station change and on disposal.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using PandAmp.Api;
using PandAmp.Audio;
using PandAmp.Helpers;
using PandAmp.Models;

namespace PandAmp.ViewModels
{
    /// <summary>
    /// Owns its client and player, and releases both in Dispose after saving settings.
    /// </summary>
    public class MainViewModel : ViewModelBase, IDisposable
    {
        private readonly PandoraClient _pandora;
        private readonly AudioPlayer _player;
        /// <summary>
        /// Songs fetched for the current station, waiting in fetch order. The queue is cleared on a
        /// station change and on logout, and it is topped up whenever fewer than two remain before
        /// a song is taken.
        /// </summary>
        private readonly Queue<Song> _songQueue = new();

        // Login fields
        private string _email = string.Empty;
        /// <summary>
        /// Filled from stored settings at startup and written back to them only while RememberMe is
        /// set.
        /// </summary>
        private string _password = string.Empty;
        private bool _rememberMe;
        private bool _isLoggedIn;
        private bool _isLoggingIn;
        private string _loginError = string.Empty;

        // Playback state
        private Song? _currentSong;
        private Station? _currentStation;
        private bool _isPlaying;
        private bool _isLoading;
        private TimeSpan _currentPosition;
        private TimeSpan _totalDuration;
        /// <summary>
        /// Used until LoadSettings assigns the stored value through the Volume property.
        /// </summary>
        private double _volume = 0.75;
        private double _balance;
        private string _statusMessage = "Welcome to PandAmp";

        public AudioPlayer Player => _player;

        public string Email
        {
            get => _email;
            set => SetField(ref _email, value);
        }

        public string Password
        {
            get => _password;
            set => SetField(ref _password, value);
        }

        public bool RememberMe
        {
            get => _rememberMe;
            set => SetField(ref _rememberMe, value);
        }

        /// <summary>
        /// ShowLogin is computed from this flag and has no setter of its own, so its change is
        /// raised here, since SetField reports only IsLoggedIn.
        /// </summary>
        public bool IsLoggedIn
        {
            get => _isLoggedIn;
            set
            {
                SetField(ref _isLoggedIn, value);
                OnPropertyChanged(nameof(ShowLogin));
            }
        }

        public bool IsLoggingIn
        {
            get => _isLoggingIn;
            set => SetField(ref _isLoggingIn, value);
        }

        public string LoginError
        {
            get => _loginError;
            set => SetField(ref _loginError, value);
        }

        public bool ShowLogin => !IsLoggedIn;

        /// <summary>
        /// Every derived song property reads CurrentSong, so each is raised on every assignment,
        /// even when SetField finds the same song. Assigning null gives the placeholder title,
        /// empty artist and album, and a false loved flag.
        /// </summary>
        public Song? CurrentSong
        {
            get => _currentSong;
            set
            {
                SetField(ref _currentSong, value);
                OnPropertyChanged(nameof(HasCurrentSong));
                OnPropertyChanged(nameof(SongTitle));
                OnPropertyChanged(nameof(ArtistName));
                OnPropertyChanged(nameof(AlbumName));
                OnPropertyChanged(nameof(AlbumArtUrl));
                OnPropertyChanged(nameof(IsCurrentSongLoved));
            }
        }

        public bool HasCurrentSong => CurrentSong != null;
        public string SongTitle => CurrentSong?.SongName ?? "No track playing";
        public string ArtistName => CurrentSong?.ArtistName ?? string.Empty;
        public string AlbumName => CurrentSong?.AlbumName ?? string.Empty;
        public string? AlbumArtUrl => CurrentSong?.AlbumArtUrl;
        public bool IsCurrentSongLoved => CurrentSong?.IsLoved ?? false;

        /// <summary>
        /// CurrentStationName depends on this property and falls back to prompt text when it is
        /// null.
        /// </summary>
        public Station? CurrentStation
        {
            get => _currentStation;
            set
            {
                SetField(ref _currentStation, value);
                OnPropertyChanged(nameof(CurrentStationName));
            }
        }

        public string CurrentStationName => CurrentStation?.StationName ?? "Select a station";

        public bool IsPlaying
        {
            get => _isPlaying;
            set => SetField(ref _isPlaying, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetField(ref _isLoading, value);
        }

        public TimeSpan CurrentPosition
        {
            get => _currentPosition;
            set => SetField(ref _currentPosition, value);
        }

        public TimeSpan TotalDuration
        {
            get => _totalDuration;
            set => SetField(ref _totalDuration, value);
        }

        /// <summary>
        /// SetField reports whether the value changed, and only a change reaches the player,
        /// narrowed to float.
        /// </summary>
        public double Volume
        {
            get => _volume;
            set
            {
                if (SetField(ref _volume, value))
                {
                    _player.Volume = (float)value;
                }
            }
        }

        /// <summary>
        /// Works the same way as Volume: a changed value goes to the player as a float.
        /// </summary>
        public double Balance
        {
            get => _balance;
            set
            {
                if (SetField(ref _balance, value))
                {
                    _player.Balance = (float)value;
                }
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetField(ref _statusMessage, value);
        }

        /// <summary>
        /// Filled sorted by name when loaded from the service. Stations created later are appended
        /// at the end rather than placed in order.
        /// </summary>
        public ObservableCollection<Station> Stations { get; } = new();

        // Commands
        public ICommand LoginCommand { get; }
        public ICommand LogoutCommand { get; }
        public ICommand PlayPauseCommand { get; }
        public ICommand SkipCommand { get; }
        public ICommand ThumbsUpCommand { get; }
        public ICommand ThumbsDownCommand { get; }
        public ICommand TiredOfSongCommand { get; }
        public ICommand SelectStationCommand { get; }

        /// <summary>
        /// LoadSettings runs last, after the player exists, because the Volume and Balance setters
        /// write to it.
        /// </summary>
        public MainViewModel()
        {
            _pandora = new PandoraClient();
            _player = new AudioPlayer();

            _player.PlaybackStarted += (_, _) =>
            {
                IsPlaying = true;
                IsLoading = false;
                TotalDuration = _player.TotalDuration;
                StatusMessage = $"Playing: {CurrentSong?.SongName}";
            };

            _player.PlaybackStopped += (_, _) =>
            {
                IsPlaying = false;
            };

            // The handler is async, so the next song is fetched and started after the player's
            // event call has returned. This is what keeps a station playing without any user
            // action.
            _player.PlaybackFinished += async (_, _) =>
            {
                IsPlaying = false;
                await PlayNextSongAsync();
            };

            // TotalDuration is reread on every position update as well as at start, so the view
            // follows whatever duration the player reports later.
            _player.PositionChanged += (_, pos) =>
            {
                CurrentPosition = pos;
                TotalDuration = _player.TotalDuration;
            };

            // The failed song is not retried, because it has already been dequeued. The handler
            // moves to the next queued song and tops up the queue first if fewer than two remain.
            _player.PlaybackError += async (_, ex) =>
            {
                Console.Error.WriteLine($"[PandAmp] Playback error: {ex}");
                StatusMessage = $"Playback error: {ex.Message}";
                IsPlaying = false;
                IsLoading = false;
                // Try next song on error
                await PlayNextSongAsync();
            };

            // Only login has a can-execute condition, which blocks a second login while one is
            // running. The other commands check their preconditions inside their own methods.
            LoginCommand = new AsyncRelayCommand(LoginAsync, () => !IsLoggingIn);
            LogoutCommand = new RelayCommand(Logout);
            PlayPauseCommand = new RelayCommand(PlayPause);
            SkipCommand = new AsyncRelayCommand(SkipAsync);
            ThumbsUpCommand = new AsyncRelayCommand(ThumbsUpAsync);
            ThumbsDownCommand = new AsyncRelayCommand(ThumbsDownAsync);
            TiredOfSongCommand = new AsyncRelayCommand(TiredOfSongAsync);
            SelectStationCommand = new AsyncRelayCommand(SelectStationAsync);

            // Load saved settings
            LoadSettings();
        }

        /// <summary>
        /// Values are assigned through the properties rather than the fields, so change
        /// notifications fire and Volume and Balance reach the player.
        /// </summary>
        private void LoadSettings()
        {
            var settings = SettingsManager.Load();
            Email = settings.Email;
            Password = settings.Password;
            RememberMe = settings.RememberMe;
            Volume = settings.Volume;
            Balance = settings.Balance;
        }

        /// <summary>
        /// Settings are loaded first and then overwritten, so fields this view model does not own
        /// keep their stored values, and so does the last station while none is current (as at
        /// login, before it is restored). The password is saved only while RememberMe is set.
        /// </summary>
        private void SaveSettings()
        {
            var settings = SettingsManager.Load();
            settings.Email = Email;
            settings.Password = RememberMe ? Password : string.Empty;
            settings.RememberMe = RememberMe;
            settings.LastStationToken = CurrentStation?.StationToken ?? settings.LastStationToken;
            settings.Volume = Volume;
            settings.Balance = Balance;
            SettingsManager.Save(settings);
        }

        /// <summary>
        /// A blank or whitespace-only email or password stops here with a message and sends no
        /// request. On success, settings are saved before stations load, so the login is stored
        /// even if station loading fails. Any exception from the client becomes a connection error,
        /// and the finally block clears IsLoggingIn on both success and failure.
        /// </summary>
        private async Task LoginAsync()
        {
            if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
            {
                LoginError = "Please enter your email and password.";
                return;
            }

            IsLoggingIn = true;
            LoginError = string.Empty;
            StatusMessage = "Logging in to Pandora...";

            try
            {
                var success = await _pandora.LoginAsync(Email, Password);
                if (success)
                {
                    IsLoggedIn = true;
                    StatusMessage = "Logged in successfully!";
                    SaveSettings();
                    await LoadStationsAsync();
                }
                else
                {
                    LoginError = "Login failed. Please check your credentials.";
                    StatusMessage = "Login failed.";
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[PandAmp] Login error: {ex}");
                LoginError = $"Connection error: {ex.Message}";
                StatusMessage = "Connection error.";
            }
            finally
            {
                IsLoggingIn = false;
            }
        }

        /// <summary>
        /// Stops playback and clears all station and song state. Email, Password and stored
        /// settings are left untouched, so the login form reappears filled in.
        /// </summary>
        private void Logout()
        {
            _player.Stop();
            IsLoggedIn = false;
            IsPlaying = false;
            CurrentSong = null;
            CurrentStation = null;
            Stations.Clear();
            _songQueue.Clear();
            StatusMessage = "Logged out.";
        }

        /// <summary>
        /// Any exception is caught here, including one raised while restoring the last station. The
        /// last station is matched by token against the freshly fetched list. If the token is no
        /// longer present, nothing is selected and nothing plays.
        /// </summary>
        private async Task LoadStationsAsync()
        {
            try
            {
                StatusMessage = "Loading stations...";
                var stations = await _pandora.GetStationListAsync();
                Stations.Clear();
                foreach (var station in stations.OrderBy(s => s.StationName))
                {
                    Stations.Add(station);
                }
                StatusMessage = $"Loaded {stations.Count} stations.";

                // Restore last station
                var settings = SettingsManager.Load();
                if (!string.IsNullOrEmpty(settings.LastStationToken))
                {
                    var lastStation = stations.FirstOrDefault(s => s.StationToken == settings.LastStationToken);
                    if (lastStation != null)
                    {
                        await ChangeStationAsync(lastStation);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[PandAmp] Failed to load stations: {ex}");
                StatusMessage = $"Failed to load stations: {ex.Message}";
            }
        }

        /// <summary>
        /// Order matters here. The player is stopped and the queue cleared before CurrentStation
        /// changes, so an in-flight fetch for the old station sees the mismatch and drops its
        /// songs. The station is saved before fetching, so it is remembered even if the playlist
        /// request fails.
        /// </summary>
        private async Task ChangeStationAsync(Station station)
        {
            _player.Stop();
            _songQueue.Clear();
            CurrentStation = station;
            IsPlaying = false;
            CurrentSong = null;
            SaveSettings();

            await FetchAndPlayAsync();
        }

        /// <summary>
        /// Starts playback for a newly selected station. Unlike PlayNextSongAsync, it sets
        /// IsLoading and reports an empty playlist. For example, with one song queued and a fetch
        /// that returns songs, those songs are appended behind it. The old song then plays first,
        /// and PlayNextSongAsync sees at least two queued songs and does not fetch again.
        /// </summary>
        private async Task FetchAndPlayAsync()
        {
            if (CurrentStation == null)
                return;

            try
            {
                // Below two queued songs the queue is topped up. Fewer than two could leave
                // nothing queued when the current song ends.
                if (_songQueue.Count < 2)
                {
                    IsLoading = true;
                    StatusMessage = "Loading playlist...";
                    var station = CurrentStation;
                    var songs = await _pandora.GetPlaylistAsync(station.StationToken);
                    // A station chosen meanwhile has cleared the queue and fetches its own songs.
                    if (station != CurrentStation)
                        return;
                    foreach (var song in songs)
                    {
                        _songQueue.Enqueue(song);
                    }
                }

                // With an empty queue no player event will arrive to clear IsLoading, so it is
                // cleared here.
                if (_songQueue.Count > 0)
                {
                    await PlayNextSongAsync();
                }
                else
                {
                    StatusMessage = "No songs available for this station.";
                    IsLoading = false;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[PandAmp] Error loading playlist: {ex}");
                StatusMessage = $"Error loading playlist: {ex.Message}";
                IsLoading = false;
            }
        }

        /// <summary>
        /// Advances to the next song and is called from player events, Skip, the feedback commands
        /// and FetchAndPlayAsync. A failed top-up is only reported, and any songs still queued are
        /// played anyway. IsLoading set here is cleared by the PlaybackStarted or PlaybackError
        /// handler.
        /// </summary>
        private async Task PlayNextSongAsync()
        {
            if (CurrentStation == null)
                return;

            // Fetch more songs if queue is running low
            if (_songQueue.Count < 2)
            {
                try
                {
                    // The station is captured before the await. If the user switches stations
                    // meanwhile, this call returns without playing and leaves the new station's
                    // own fetch to start its songs.
                    var station = CurrentStation;
                    var songs = await _pandora.GetPlaylistAsync(station.StationToken);
                    if (station != CurrentStation)
                        return;
                    foreach (var fetched in songs)
                    {
                        _songQueue.Enqueue(fetched);
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"[PandAmp] Error fetching more songs: {ex}");
                    StatusMessage = $"Error fetching more songs: {ex.Message}";
                }
            }

            // Reached when the queue ran dry and the top-up failed or returned nothing. Nothing
            // further starts here, so playback halts until another command runs.
            if (_songQueue.Count == 0)
            {
                StatusMessage = "No more songs available.";
                return;
            }

            // The song leaves the queue before it plays, so an error handler calling this method
            // again moves on rather than replaying it.
            var song = _songQueue.Dequeue();
            CurrentSong = song;
            IsLoading = true;

            var audioUrl = song.AudioUrl;
            Console.Error.WriteLine($"[PandAmp] Next: \"{song.SongName}\" by {song.ArtistName}");
            Console.Error.WriteLine($"[PandAmp] Audio URL: {audioUrl}");

            StatusMessage = $"Loading: {song.SongName} by {song.ArtistName}";
            await _player.PlayAsync(audioUrl);
        }

        /// <summary>
        /// With a station but no song, for example after a station change whose fetch failed, the
        /// button starts a fetch instead of toggling. The returned task is discarded, and
        /// FetchAndPlayAsync catches its own errors.
        /// </summary>
        private void PlayPause()
        {
            if (CurrentSong == null && CurrentStation != null)
            {
                _ = FetchAndPlayAsync();
                return;
            }

            _player.TogglePlayPause();
        }

        /// <summary>
        /// Stops the player before taking the next song. IsPlaying is cleared directly rather than
        /// through the player's stopped event.
        /// </summary>
        private async Task SkipAsync()
        {
            if (CurrentStation == null)
                return;

            _player.Stop();
            IsPlaying = false;
            StatusMessage = "Skipping...";
            await PlayNextSongAsync();
        }

        /// <summary>
        /// A false result leaves the rating unchanged and shows no message. Exceptions from the
        /// feedback call are not caught in this method.
        /// </summary>
        private async Task ThumbsUpAsync()
        {
            if (CurrentSong == null || CurrentStation == null)
                return;

            var song = CurrentSong;
            var success = await _pandora.AddFeedbackAsync(
                CurrentStation.StationToken, song.TrackToken, true);
            if (success)
            {
                // A rating of 1 is taken to mean loved, and IsCurrentSongLoved is raised by hand
                // because Song itself does not raise the change here. Thumbs down needs no such
                // update, since that song is skipped at once. The rated song is the one sent, even
                // if another has started meanwhile.
                song.SongRating = 1;
                OnPropertyChanged(nameof(IsCurrentSongLoved));
                StatusMessage = $"Thumbs up: {song.SongName}";
            }
        }

        /// <summary>
        /// The station and track tokens are read before the await, so a station change while
        /// waiting does not alter what is sent.
        /// </summary>
        private async Task ThumbsDownAsync()
        {
            if (CurrentSong == null || CurrentStation == null)
                return;

            var song = CurrentSong;
            var success = await _pandora.AddFeedbackAsync(
                CurrentStation.StationToken, song.TrackToken, false);
            if (success && song == CurrentSong)
            {
                // A thumbs down takes effect only if the service accepts it. When it does and the
                // song is still current, it is stopped and the next one plays.
                StatusMessage = $"Thumbs down: {CurrentSong.SongName}. Skipping...";
                _player.Stop();
                await PlayNextSongAsync();
            }
        }

        /// <summary>
        /// Unlike the thumbs commands, this one sends only the song's track token and needs no
        /// current station. PlayNextSongAsync still returns early if none is set.
        /// </summary>
        private async Task TiredOfSongAsync()
        {
            if (CurrentSong == null)
                return;

            // The result of SleepSongAsync is not checked, so the song is skipped even if the
            // request does not succeed, but only while it is still current.
            var song = CurrentSong;
            await _pandora.SleepSongAsync(song.TrackToken);
            if (song != CurrentSong)
                return;
            StatusMessage = $"Won't play for a while: {CurrentSong.SongName}";
            _player.Stop();
            await PlayNextSongAsync();
        }

        /// <summary>
        /// Any parameter that is not a Station, including null, is ignored.
        /// </summary>
        private async Task SelectStationAsync(object? parameter)
        {
            if (parameter is Station station)
            {
                await ChangeStationAsync(station);
            }
        }

        /// <summary>
        /// Blank text returns null without a request. Otherwise the client's result, which may
        /// itself be null, is passed through.
        /// </summary>
        public async Task<SearchResult?> SearchAsync(string searchText)
        {
            if (string.IsNullOrWhiteSpace(searchText))
                return null;
            return await _pandora.SearchAsync(searchText);
        }

        /// <summary>
        /// A null station from the client means failure and returns false with no state change. A
        /// created station is appended after the sorted list and becomes current at once, which
        /// also saves it as the last station.
        /// </summary>
        public async Task<bool> CreateStationFromTokenAsync(string musicToken)
        {
            var station = await _pandora.CreateStationAsync(musicToken);
            if (station != null)
            {
                Stations.Add(station);
                StatusMessage = $"Created station: {station.StationName}";
                await ChangeStationAsync(station);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Settings are saved first, while Volume, Balance and CurrentStation still hold their
        /// values, and only then are the player and client disposed.
        /// </summary>
        public void Dispose()
        {
            SaveSettings();
            _player.Dispose();
            _pandora.Dispose();
        }
    }
}
