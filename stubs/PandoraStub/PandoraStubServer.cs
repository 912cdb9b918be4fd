// A stand-in for Pandora's servers, used for runs and tests on machines that can't reach them.
// It speaks the Pandora JSON protocol for the methods PandAmp calls, over the invented account,
// artists and stations of catalog.json, and serves the songs' audio from the audio folder.
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace PandoraStub
{
    public sealed class PandoraStubServer : IDisposable
    {
        private const string PartnerUsername = "android";
        private const string PartnerPassword = "AC3OVS05I5UQGRD4C11WAAV70BPY6MO9";
        private const string PartnerId = "42";
        private const string RequestKey = "6#26FRL$ZWD";
        private const string SyncTimeKey = "R=U!LH$O2B#";

        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        private readonly HttpListener _listener = new();
        private readonly int _port;

        // Everything below changes as clients call, and is guarded by _lock.
        private readonly object _lock = new();
        private readonly Catalog _catalog;
        private readonly HashSet<string> _partnerTokens = new();
        private readonly HashSet<string> _userTokens = new();
        private readonly Dictionary<string, CatalogSong> _tracks = new();

        public PandoraStubServer(int port = 0)
        {
            _catalog = JsonSerializer.Deserialize<Catalog>(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.json")), JsonOptions)!;
            if (port == 0)
            {
                // HttpListener can't listen on port 0, so a free port is found with a TcpListener.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            _port = port;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public string ApiUrl => $"http://127.0.0.1:{_port}/services/json/";
        public string Email => _catalog.Account.Email;
        public string Password => _catalog.Account.Password;

        public void Start()
        {
            _listener.Start();
            _ = Task.Run(AcceptAsync);
        }

        public void Stop()
        {
            if (_listener.IsListening)
                _listener.Stop();
        }

        public void Dispose()
        {
            Stop();
            _listener.Close();
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                // Each request is served on its own, so audio downloads and API calls overlap.
                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var path = context.Request.Url!.AbsolutePath;
            var response = context.Response;
            try
            {
                if (path == "/services/json/" && context.Request.HttpMethod == "POST")
                {
                    using var reader = new StreamReader(context.Request.InputStream);
                    var answer = Encoding.UTF8.GetBytes(Answer(context.Request.QueryString, reader.ReadToEnd()));
                    response.ContentType = "application/json";
                    response.OutputStream.Write(answer);
                }
                else if (path.StartsWith("/audio/") && File.Exists(AudioPath(path)))
                {
                    using var file = File.OpenRead(AudioPath(path));
                    response.ContentType = "audio/mpeg";
                    response.ContentLength64 = file.Length;
                    file.CopyTo(response.OutputStream);
                }
                else
                {
                    response.StatusCode = 404;
                }
                response.Close();
            }
            catch (Exception)
            {
                response.Abort(); // the client went away
            }
        }

        // Only the file name is kept, so a request can't reach outside the audio folder.
        private static string AudioPath(string path) => Path.Combine(
            AppContext.BaseDirectory, "audio", Path.GetFileName(Uri.UnescapeDataString(path)));

        private string Answer(NameValueCollection query, string body)
        {
            try
            {
                var method = query["method"] ?? string.Empty;
                var json = method == "auth.partnerLogin"
                    ? body
                    : Encoding.UTF8.GetString(Blowfish(RequestKey, Convert.FromHexString(body), false)).TrimEnd('\0');
                var request = JsonNode.Parse(json)!.AsObject();
                lock (_lock)
                {
                    return JsonSerializer.Serialize(new { stat = "ok", result = Call(method, query, request) }, JsonOptions);
                }
            }
            catch (Exception ex)
            {
                var code = ex is Failure failure ? failure.Code : 0;
                return JsonSerializer.Serialize(new { stat = "fail", message = ex.Message, code }, JsonOptions);
            }
        }

        private object Call(string method, NameValueCollection query, JsonObject request)
        {
            if (method == "auth.partnerLogin")
                return PartnerLogin(request);
            if (method == "auth.userLogin")
                return UserLogin(query, request);

            var token = query["auth_token"];
            if (query["partner_id"] != PartnerId || query["user_id"] != _catalog.Account.UserId
                || token == null || !_userTokens.Contains(token) || (string?)request["userAuthToken"] != token)
                throw new Failure(1001, "Invalid auth token");

            // Each station here carries only its token and name; the real service's station list
            // gives more fields for each station, such as a station id.
            return method switch
            {
                "user.getStationList" => new { stations = _catalog.Stations.Select(s => new { s.StationToken, s.StationName }) },
                "station.getPlaylist" => Playlist(FindStation(request)),
                "station.addFeedback" => Feedback(request),
                "user.sleepSong" => Sleep(FindTrack(request)),
                "music.search" => Search((string?)request["searchText"] ?? string.Empty),
                "station.createStation" => CreateStation((string?)request["musicToken"]),
                _ => throw new Failure(0, $"Unknown method {method}"),
            };
        }

        private object PartnerLogin(JsonObject request)
        {
            if ((string?)request["username"] != PartnerUsername || (string?)request["password"] != PartnerPassword)
                throw new Failure(1002, "Invalid partner login");
            var token = NewToken();
            _partnerTokens.Add(token);
            // 4 bytes of anything, then the server's Unix time in ASCII digits; the last block is
            // filled as the service fills it, each fill byte holding the number of fill bytes.
            var time = RandomNumberGenerator.GetBytes(4)
                .Concat(Encoding.ASCII.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString())).ToArray();
            time = time.Concat(Enumerable.Repeat((byte)(8 - time.Length % 8), 8 - time.Length % 8)).ToArray();
            var syncTime = Convert.ToHexStringLower(Blowfish(SyncTimeKey, time, true));
            return new { partnerId = PartnerId, partnerAuthToken = token, syncTime };
        }

        private object UserLogin(NameValueCollection query, JsonObject request)
        {
            var token = query["auth_token"];
            if (query["partner_id"] != PartnerId || token == null || !_partnerTokens.Contains(token)
                || (string?)request["partnerAuthToken"] != token)
                throw new Failure(1001, "Invalid auth token");
            var account = _catalog.Account;
            if (!string.Equals((string?)request["username"], account.Email, StringComparison.OrdinalIgnoreCase)
                || (string?)request["password"] != account.Password)
                throw new Failure(1002, "Invalid username and/or password");
            var userAuthToken = NewToken();
            _userTokens.Add(userAuthToken);
            return new { userId = account.UserId, userAuthToken };
        }

        /// <summary>
        /// Four songs of the seed artist in turn, skipping those left out, each with a fresh
        /// track token, and one advert (no track token) after the first song.
        /// </summary>
        private object Playlist(CatalogStation station)
        {
            var artist = _catalog.Artists.First(a => a.MusicToken == station.SeedArtist);
            var songs = artist.Songs.Where(s => !s.LeftOut).ToList();
            var items = new List<object>();
            for (var i = 0; i < 4 && songs.Count > 0; i++)
            {
                var song = songs[station.Next++ % songs.Count];
                var trackToken = NewToken();
                _tracks[trackToken] = song;
                items.Add(new
                {
                    trackToken,
                    songName = song.Name,
                    artistName = artist.Name,
                    albumName = song.Album,
                    albumArtUrl = song.AlbumArtUrl,
                    songRating = song.Rating,
                    additionalAudioUrl = $"http://127.0.0.1:{_port}/audio/{Uri.EscapeDataString(song.Audio)}",
                });
            }
            items.Insert(Math.Min(1, items.Count), new { adToken = NewToken() });
            return new { items };
        }

        private object Feedback(JsonObject request)
        {
            FindStation(request);
            var song = FindTrack(request);
            if ((bool?)request["isPositive"] == true)
                song.Rating = 1;
            else
                song.LeftOut = true;
            return new { };
        }

        private static object Sleep(CatalogSong song)
        {
            song.LeftOut = true;
            return new { };
        }

        private object Search(string text)
        {
            var artists = _catalog.Artists
                .Where(a => a.Name.Contains(text, StringComparison.OrdinalIgnoreCase))
                .Select(a => new { artistName = a.Name, a.MusicToken });
            // As on the real service, an artist's songs are found by the artist's name too.
            var songs = _catalog.Artists
                .SelectMany(a => a.Songs, (a, s) => new { songName = s.Name, artistName = a.Name, s.MusicToken })
                .Where(s => s.songName.Contains(text, StringComparison.OrdinalIgnoreCase)
                    || s.artistName.Contains(text, StringComparison.OrdinalIgnoreCase));
            return new { artists, songs };
        }

        private object CreateStation(string? musicToken)
        {
            foreach (var artist in _catalog.Artists)
            {
                var name = artist.MusicToken == musicToken
                    ? artist.Name
                    : artist.Songs.FirstOrDefault(s => s.MusicToken == musicToken)?.Name;
                if (name == null)
                    continue;
                // Stations are never removed, so the count gives a token not used before.
                var station = new CatalogStation
                {
                    StationToken = (3001 + _catalog.Stations.Count).ToString(),
                    StationName = $"{name} Radio",
                    SeedArtist = artist.MusicToken,
                };
                _catalog.Stations.Add(station);
                return new { station.StationToken, station.StationName };
            }
            throw new Failure(0, "Invalid music token");
        }

        private CatalogStation FindStation(JsonObject request) =>
            _catalog.Stations.FirstOrDefault(s => s.StationToken == (string?)request["stationToken"])
            ?? throw new Failure(0, "Invalid station token");

        private CatalogSong FindTrack(JsonObject request) =>
            _tracks.GetValueOrDefault((string?)request["trackToken"] ?? string.Empty)
            ?? throw new Failure(0, "Invalid track token");

        private static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));

        // Blowfish in ECB mode over zero-padded 8-byte blocks, as the protocol uses it.
        private static byte[] Blowfish(string key, byte[] input, bool encrypt)
        {
            var engine = new BlowfishEngine();
            engine.Init(encrypt, new KeyParameter(Encoding.ASCII.GetBytes(key)));
            var data = new byte[(input.Length + 7) / 8 * 8];
            input.CopyTo(data, 0);
            for (var offset = 0; offset < data.Length; offset += 8)
                engine.ProcessBlock(data, offset, data, offset);
            return data;
        }

        private sealed class Failure(int code, string message) : Exception(message)
        {
            public int Code { get; } = code;
        }

        private sealed class Catalog
        {
            public CatalogAccount Account { get; set; } = new();
            public List<CatalogArtist> Artists { get; set; } = new();
            public List<CatalogStation> Stations { get; set; } = new();
        }

        private sealed class CatalogAccount
        {
            public string Email { get; set; } = string.Empty;
            public string Password { get; set; } = string.Empty;
            public string UserId { get; set; } = string.Empty;
        }

        private sealed class CatalogArtist
        {
            public string Name { get; set; } = string.Empty;
            public string MusicToken { get; set; } = string.Empty;
            public List<CatalogSong> Songs { get; set; } = new();
        }

        private sealed class CatalogSong
        {
            public string Name { get; set; } = string.Empty;
            public string Album { get; set; } = string.Empty;
            public string Audio { get; set; } = string.Empty;
            public string AlbumArtUrl { get; set; } = string.Empty;
            public string MusicToken { get; set; } = string.Empty;

            // The account's listening state, not read from the file.
            public int Rating;
            public bool LeftOut;
        }

        private sealed class CatalogStation
        {
            public string StationToken { get; set; } = string.Empty;
            public string StationName { get; set; } = string.Empty;
            public string SeedArtist { get; set; } = string.Empty;

            // Where the next playlist goes on in the seed artist's songs.
            public int Next;
        }
    }
}
