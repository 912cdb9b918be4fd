/*
 * Tests PandoraClient directly against a PandoraStubServer that each test instance starts in its
 * constructor and stops in Dispose; xUnit builds a new instance for every test, so no test sees
 * another's server, login or feedback. NewClient points PANDAMP_API_URL at the server before
 * building a client, and LogInAsync adds a real login and the first station's token. Dispose puts
 * the variable back as it was, then disposes the client and the server.
 */
using PandAmp.Api;
using PandoraStub;
using Xunit;

namespace PandAmp.Tests;

/// <summary>
/// The client's own rules and error paths, straight against the Pandora stand-in.
/// </summary>
public class PandoraClientTests : IDisposable
{
    /// <summary>
    /// Read when the instance is built, before any test changes it; a null here makes Dispose
    /// remove the variable again.
    /// </summary>
    private readonly string? _savedApiUrl = Environment.GetEnvironmentVariable("PANDAMP_API_URL");
    private readonly PandoraStubServer _stub = new();
    private PandoraClient? _client;

    public PandoraClientTests()
    {
        // Each test gets a running server, so a test that wants it unreachable must stop it
        // itself.
        _stub.Start();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PANDAMP_API_URL", _savedApiUrl);
        _client?.Dispose();
        _stub.Dispose();
    }

    // The client reads the address when it is created; Dispose disposes it.
    private PandoraClient NewClient()
    {
        Environment.SetEnvironmentVariable("PANDAMP_API_URL", _stub.ApiUrl);
        // Only the last client built is kept for Dispose; every test here builds at most one.
        _client = new PandoraClient();
        return _client;
    }

    private async Task<(PandoraClient Client, string Station)> LogInAsync()
    {
        var client = NewClient();
        Assert.True(await client.LoginAsync(_stub.Email, _stub.Password));
        // Indexing the first station fails the test if the account has none; every test that logs
        // in plays on that station.
        return (client, (await client.GetStationListAsync())[0].StationToken);
    }

    [Fact]
    public async Task An_unreachable_service_makes_login_throw()
    {
        var client = NewClient();
        // Stopped after the client has taken the address, so login reaches a port where nothing
        // answers.
        _stub.Stop();

        await Assert.ThrowsAsync<HttpRequestException>(() => client.LoginAsync(_stub.Email, _stub.Password));
    }

    [Fact]
    public async Task Without_a_session_each_call_fails_its_own_way()
    {
        var client = NewClient();

        // ThrowsAnyAsync also accepts derived exception types, so only the message pins down which
        // failure this is.
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => client.GetStationListAsync());
        Assert.Equal("Invalid auth token", ex.Message);
        // Without a login, the station list and playlist calls throw, feedback and sleep return
        // false, and creating a station returns null.
        await Assert.ThrowsAnyAsync<Exception>(() => client.GetPlaylistAsync("3001"));
        Assert.False(await client.AddFeedbackAsync("3001", "track", true));
        Assert.False(await client.SleepSongAsync("track"));
        Assert.Null(await client.CreateStationAsync("R101"));
    }

    [Fact]
    public async Task A_playlist_leaves_the_advert_out()
    {
        var (client, station) = await LogInAsync();

        // The stand-in sends four songs and one advert.
        var songs = await client.GetPlaylistAsync(station);

        // Four, not five, so the advert was dropped and only songs with a track token and an mp3
        // URL remain.
        Assert.Equal(4, songs.Count);
        Assert.All(songs, s => Assert.False(string.IsNullOrEmpty(s.TrackToken)));
        Assert.All(songs, s => Assert.EndsWith(".mp3", s.AudioUrl));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_thumbs_down_or_tired_song_is_gone_from_the_next_playlist(bool tired)
    {
        var (client, station) = await LogInAsync();
        var song = (await client.GetPlaylistAsync(station))[0];

        // Whichever way is tested, the call must report success before the next playlist is
        // fetched.
        Assert.True(tired
            ? await client.SleepSongAsync(song.TrackToken)
            : await client.AddFeedbackAsync(station, song.TrackToken, false));
        var next = await client.GetPlaylistAsync(station);

        Assert.NotEmpty(next);
        // Matched by song name, so no entry with that name may come back.
        Assert.DoesNotContain(next, s => s.SongName == song.SongName);
    }

    [Fact]
    public async Task A_thumbs_up_shows_as_rating_1_in_the_next_playlist()
    {
        var (client, station) = await LogInAsync();
        var song = (await client.GetPlaylistAsync(station))[0];
        // The song starts unrated, so a rating of 1 afterwards comes from this thumbs up.
        Assert.False(song.IsLoved);

        Assert.True(await client.AddFeedbackAsync(station, song.TrackToken, true));
        var next = (await client.GetPlaylistAsync(station)).Where(s => s.SongName == song.SongName).ToList();

        Assert.NotEmpty(next);
        Assert.All(next, s => Assert.Equal(1, s.SongRating));
    }
}
