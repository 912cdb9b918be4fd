/*
 * Drives MainViewModel through its commands, each test inside a TestEnvironment that starts a stub
 * server and points the API address and the settings folder at it. Tests that await run in
 * UiThread.Run, so the view model's continuations come back to one thread as they would on the UI
 * thread. Commands start work and return; Until then polls the view model every 20 ms until the
 * expected state appears or 8 s pass.
 */
using PandAmp.ViewModels;
using Xunit;
using static PandAmp.Tests.TestEnvironment;

namespace PandAmp.Tests;

/// <summary>
/// Logging in, stations and search, through the view model against the Pandora stand-in.
/// </summary>
public class PandoraTests
{
    [Fact]
    public Task Login_lists_the_account_stations_sorted_by_name() => UiThread.Run(async () =>
    {
        // Built before the view model, since it sets the environment variables the program reads.
        using var env = new TestEnvironment();
        using var vm = new MainViewModel { Email = env.Server.Email, Password = env.Server.Password };
        // Execute only starts the login; the test waits for IsLoggingIn to turn false.
        vm.LoginCommand.Execute(null);
        // A second login can't start while the first runs.
        Assert.False(vm.LoginCommand.CanExecute(null));
        await Until(() => !vm.IsLoggingIn);

        Assert.True(vm.LoginCommand.CanExecute(null));
        Assert.True(vm.IsLoggedIn);
        Assert.False(vm.ShowLogin);
        // The message carries the station count, 2 for the stub's account.
        Assert.Equal("Loaded 2 stations.", vm.StatusMessage);
        var names = vm.Stations.Select(s => s.StationName).ToList();
        Assert.Equal(2, names.Count);
        // Order sorts by default string comparison; the list must already be in that order.
        Assert.Equal(names.Order(), names);
    });

    [Fact]
    public Task A_wrong_password_fails_the_login() => UiThread.Run(async () =>
    {
        using var env = new TestEnvironment();
        // LogInAsync still waits for the failed login to end, so the checks see its final state.
        using var vm = await env.LogInAsync("wrong password");

        Assert.False(vm.IsLoggedIn);
        Assert.Equal("Login failed. Please check your credentials.", vm.LoginError);
        Assert.Empty(vm.Stations);
    });

    /// <summary>
    /// Needs no UiThread: the check rejects the input synchronously, before any await.
    /// </summary>
    [Fact]
    public void An_empty_email_or_password_sends_nothing()
    {
        using var env = new TestEnvironment();
        // A password of one space is rejected like an empty email, so whitespace counts as empty.
        foreach (var (email, password) in new[] { ("", "secret"), ("someone@example.com", " ") })
        {
            using var vm = new MainViewModel { Email = email, Password = password };
            vm.LoginCommand.Execute(null);

            Assert.Equal("Please enter your email and password.", vm.LoginError);
            // A request would have changed the status before its first await.
            Assert.Equal("Welcome to PandAmp", vm.StatusMessage);
            Assert.False(vm.IsLoggingIn);
        }
    }

    [Fact]
    public Task Search_finds_an_artist_and_a_station_is_created_from_it() => UiThread.Run(async () =>
    {
        using var env = new TestEnvironment();
        using var vm = await env.LogInAsync();
        vm.SelectStationCommand.Execute(vm.Stations[0]);
        await Until(() => vm.CurrentSong != null);
        var artist = vm.CurrentSong!.ArtistName;

        // A blank query returns null.
        Assert.Null(await vm.SearchAsync("  "));
        // Four upper-cased characters from inside the name, so the search must match
        // case-insensitively and not only at the start; the artist name needs at least five
        // characters.
        var result = await vm.SearchAsync(artist.Substring(1, 4).ToUpperInvariant());
        Assert.Equal(artist, Assert.Single(result!.Artists).ArtistName);
        Assert.NotEmpty(result.Songs);
        Assert.All(result.Songs, song => Assert.Equal(artist, song.ArtistName));

        Assert.True(await vm.CreateStationFromTokenAsync(result.Artists[0].MusicToken));
        // Two account stations plus the new one, which is added last and selected.
        Assert.Equal(3, vm.Stations.Count);
        Assert.Same(vm.Stations[^1], vm.CurrentStation);
        Assert.Equal($"{artist} Radio", vm.CurrentStationName);
        // The new station's songs must start playing by the chosen artist.
        await Until(() => vm.CurrentSong?.ArtistName == artist);
    });

    [Fact]
    public Task Logout_clears_the_stations_and_the_song() => UiThread.Run(async () =>
    {
        using var env = new TestEnvironment();
        using var vm = await env.LogInAsync();
        vm.SelectStationCommand.Execute(vm.Stations[0]);
        await Until(() => vm.IsPlaying);

        // Logout clears everything synchronously, so the checks follow at once.
        vm.LogoutCommand.Execute(null);

        Assert.False(vm.IsLoggedIn);
        Assert.True(vm.ShowLogin);
        Assert.Empty(vm.Stations);
        Assert.Null(vm.CurrentSong);
        Assert.Null(vm.CurrentStation);
        Assert.Equal("Select a station", vm.CurrentStationName);
    });
}
