using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using PandAmp.Models;

namespace PandAmp.Api
{
    /// <summary>
    /// Client for Pandora's JSON API. The service's address can be replaced through the
    /// PANDAMP_API_URL environment variable, which is read once, when the client is created.
    /// </summary>
    public class PandoraClient : IDisposable
    {
        private const string DefaultApiUrl = "https://tuner.pandora.com/services/json/";
        private const string EncryptKey = "6#26FRL$ZWD";
        private const string DecryptKey = "R=U!LH$O2B#";

        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        private readonly HttpClient _http = new();
        private readonly string _apiUrl;

        private string? _partnerId;
        private string? _authToken;
        private string? _userId;
        private string? _userAuthToken;
        private long _syncTimeOffset;

        public PandoraClient()
        {
            var url = Environment.GetEnvironmentVariable("PANDAMP_API_URL");
            _apiUrl = string.IsNullOrEmpty(url) ? DefaultApiUrl : url;
        }

        /// <summary>
        /// A fail answer from either login step means the credentials were refused and gives
        /// false; a service that cannot be reached throws, so the caller can tell the two apart.
        /// </summary>
        public async Task<bool> LoginAsync(string email, string password)
        {
            // Tokens of an earlier login are dropped first, so no call after a refused login is
            // made as the earlier account.
            _partnerId = _authToken = _userId = _userAuthToken = null;

            try
            {
                var partner = await CallAsync("auth.partnerLogin", new()
                {
                    ["username"] = "android",
                    ["password"] = "AC7IBG09A3DTSYM4R41UJWL07VLN8JI7",
                    ["deviceModel"] = "android-generic",
                    ["version"] = "5",
                });
                var partnerAuthToken = (string)partner["partnerAuthToken"]!;

                // syncTime decrypts to 4 bytes of padding and then the server's Unix time in digits;
                // whatever fills the last block after the digits is ignored.
                var syncTime = Blowfish(DecryptKey, Convert.FromHexString((string)partner["syncTime"]!), false);
                var serverTime = long.Parse(string.Concat(Encoding.ASCII.GetString(syncTime, 4, syncTime.Length - 4).TakeWhile(char.IsAsciiDigit)));
                _syncTimeOffset = serverTime - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                _partnerId = (string)partner["partnerId"]!;
                _authToken = partnerAuthToken;

                var user = await CallAsync("auth.userLogin", new()
                {
                    ["loginType"] = "user",
                    ["username"] = email,
                    ["password"] = password,
                    ["partnerAuthToken"] = partnerAuthToken,
                });
                _userId = (string)user["userId"]!;
                _userAuthToken = _authToken = (string)user["userAuthToken"]!;
                return true;
            }
            catch (PandoraException)
            {
                return false;
            }
        }

        public async Task<List<Station>> GetStationListAsync()
        {
            var result = await CallAsync("user.getStationList", new());
            return result["stations"].Deserialize<List<Station>>(JsonOptions) ?? new();
        }

        /// <summary>
        /// Items without a track token are adverts and are left out.
        /// </summary>
        public async Task<List<Song>> GetPlaylistAsync(string stationToken)
        {
            var result = await CallAsync("station.getPlaylist", new()
            {
                ["stationToken"] = stationToken,
                ["additionalAudioUrl"] = "HTTP_128_MP3",
            });
            var items = result["items"].Deserialize<List<Song>>(JsonOptions) ?? new();
            return items.Where(s => !string.IsNullOrEmpty(s.TrackToken)).ToList();
        }

        public async Task<bool> AddFeedbackAsync(string stationToken, string trackToken, bool isPositive)
        {
            try
            {
                await CallAsync("station.addFeedback", new()
                {
                    ["stationToken"] = stationToken,
                    ["trackToken"] = trackToken,
                    ["isPositive"] = isPositive,
                });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<bool> SleepSongAsync(string trackToken)
        {
            try
            {
                await CallAsync("user.sleepSong", new() { ["trackToken"] = trackToken });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<SearchResult> SearchAsync(string searchText)
        {
            var result = await CallAsync("music.search", new() { ["searchText"] = searchText });
            return result.Deserialize<SearchResult>(JsonOptions) ?? new();
        }

        public async Task<Station?> CreateStationAsync(string musicToken)
        {
            try
            {
                var result = await CallAsync("station.createStation", new() { ["musicToken"] = musicToken });
                return result.Deserialize<Station>(JsonOptions);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Sends one API call and returns its result. The tokens held so far go in the query,
        /// and every body but the partner login's also carries the user token and the server's
        /// time, and is encrypted. A fail answer throws a PandoraException with the service's
        /// message.
        /// </summary>
        private async Task<JsonNode> CallAsync(string method, Dictionary<string, object?> body)
        {
            var url = new StringBuilder(_apiUrl).Append("?method=").Append(method);
            if (_partnerId != null)
                url.Append("&partner_id=").Append(Uri.EscapeDataString(_partnerId));
            if (_authToken != null)
                url.Append("&auth_token=").Append(Uri.EscapeDataString(_authToken));
            if (_userId != null)
                url.Append("&user_id=").Append(Uri.EscapeDataString(_userId));

            var encrypt = method != "auth.partnerLogin";
            if (encrypt)
            {
                if (_userAuthToken != null)
                    body["userAuthToken"] = _userAuthToken;
                body["syncTime"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + _syncTimeOffset;
            }
            var json = JsonSerializer.Serialize(body, JsonOptions);
            var content = encrypt ? Convert.ToHexStringLower(Blowfish(EncryptKey, Encoding.UTF8.GetBytes(json), true)) : json;

            using var response = await _http.PostAsync(url.ToString(), new StringContent(content));
            response.EnsureSuccessStatusCode();
            var answer = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
            if ((string?)answer["stat"] != "ok")
                throw new PandoraException((string?)answer["message"] ?? $"{method} failed");
            return answer["result"] ?? new JsonObject();
        }

        /// <summary>
        /// Blowfish in ECB mode; the input is zero-padded to whole 8-byte blocks.
        /// </summary>
        private static byte[] Blowfish(string key, byte[] input, bool encrypt)
        {
            var engine = new BlowfishEngine();
            engine.Init(encrypt, new KeyParameter(Encoding.ASCII.GetBytes(key)));
            var data = new byte[(input.Length + 7) / 8 * 8];
            input.CopyTo(data, 0);
            for (var offset = 0; offset < data.Length; offset += 8)
            {
                engine.ProcessBlock(data, offset, data, offset);
            }
            return data;
        }

        public void Dispose()
        {
            _http.Dispose();
        }

        /// <summary>
        /// A fail answer from the service, as opposed to a failure to reach it.
        /// </summary>
        private sealed class PandoraException : Exception
        {
            public PandoraException(string message) : base(message)
            {
            }
        }
    }
}
