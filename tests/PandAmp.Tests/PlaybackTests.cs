/*
 * Plays stations through MainViewModel and the player, with each song start recorded by a
 * PropertyChanged handler that adds every non-null CurrentSong. The stub's clips last about 2 s,
 * so a song ends and the next begins within the 8 s Until allows. PlayFirstStationAsync logs in,
 * attaches the recorder before choosing the first station and waits until it plays; it returns the
 * environment and view model for the caller to dispose. Most tests then count recorded starts to
 * check that a command moved on by exactly one song, or by none.
 */
using System.Windows.Input;
using PandAmp.Models;
using PandAmp.ViewModels;
using Xunit;
using static PandAmp.Tests.TestEnvironment;

namespace PandAmp.Tests;

/// <summary>
/// Playing a station's songs through the view model, the player and the sound device stand-in,
/// against the Pandora stand-in's clips of about 2 s.
/// </summary>
public class PlaybackTests
{
    /// <summary>
    /// The handler stays attached for the view model's lifetime; a null song, as when logging out,
    /// is not recorded.
    /// </summary>
    private static List<Song> RecordStartedSongs(MainViewModel vm)
    {
        var started = new List<Song>();
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.CurrentSong) && vm.CurrentSong != null)
                started.Add(vm.CurrentSong);
        };
        return started;
    }

    private static async Task<(TestEnvironment, MainViewModel, List<Song>)> PlayFirstStationAsync()
    {
        var env = new TestEnvironment();
        var vm = await env.LogInAsync();
        // Attached before the station is chosen, so the first song is recorded as started[0].
        var started = RecordStartedSongs(vm);
        vm.SelectStationCommand.Execute(vm.Stations[0]);
        await Until(() => vm.IsPlaying);
        return (env, vm, started);
    }

    [Fact]
    public Task A_chosen_station_plays_and_runs_on_to_the_next_song() => UiThread.Run(async () =>
    {
        var (env, vm, started) = await PlayFirstStationAsync();
        // Nested, so the view model is disposed first and the server and settings folder go
        // afterwards.
        using (env) using (vm)
        {
            Assert.Same(vm.Stations[0], vm.CurrentStation);
            Assert.Same(started[0], vm.CurrentSong);
            // Around the stub's clip length of about 2 s.
            Assert.InRange(vm.TotalDuration.TotalSeconds, 1.5, 2.5);
            await Until(() => vm.CurrentPosition > TimeSpan.Zero);

            // Waits for the first song to end by itself and a different second one to play.
            await Until(() => started.Count == 2 && vm.IsPlaying);
            Assert.NotEqual(started[0].TrackToken, started[1].TrackToken);
        }
    });

    [Fact]
    public Task A_station_chosen_while_another_loads_plays_only_its_own_songs() => UiThread.Run(async () =>
    {
        using var env = new TestEnvironment();
        using var vm = await env.LogInAsync();
        var started = RecordStartedSongs(vm);
        // The second station is chosen before the first one's playlist arrives.
        vm.SelectStationCommand.Execute(vm.Stations[0]);
        vm.SelectStationCommand.Execute(vm.Stations[1]);
        await Until(() => vm.IsPlaying);
        // Both playlist requests have been answered by now; skipping through the queue reaches
        // any songs the first one left behind.
        await Task.Delay(500);
        // Each round waits for a new recorded start before skipping again, three songs in all.
        for (var i = 0; i < 3; i++)
        {
            var count = started.Count;
            vm.SkipCommand.Execute(null);
            await Until(() => started.Count > count && vm.IsPlaying);
        }
        Assert.Same(vm.Stations[1], vm.CurrentStation);
        // Every recorded song must carry the second station's artist, so none of the first
        // station's songs played.
        Assert.All(started, song => Assert.Equal("Velvet Harbor", song.ArtistName));
    });

    [Fact]
    public Task PlayPause_pauses_and_resumes_the_song() => UiThread.Run(async () =>
    {
        var (env, vm, started) = await PlayFirstStationAsync();
        using (env) using (vm)
        {
            vm.PlayPauseCommand.Execute(null);
            await Until(() => !vm.IsPlaying);
            vm.PlayPauseCommand.Execute(null);
            await Until(() => vm.IsPlaying);
            // Pausing and resuming keeps the same song; no second start is recorded.
            Assert.Single(started);
        }
    });

    [Fact]
    public Task Skip_thumbs_down_and_tired_each_move_on_exactly_one_song() => UiThread.Run(async () =>
    {
        var (env, vm, started) = await PlayFirstStationAsync();
        using (env) using (vm)
        {
            // Each command is checked in turn against the count taken just before it.
            foreach (var command in new ICommand[] { vm.SkipCommand, vm.ThumbsDownCommand, vm.TiredOfSongCommand })
            {
                var count = started.Count;
                command.Execute(null);
                await Until(() => started.Count > count && vm.IsPlaying);
                // The stopped song's own end must not start a further one.
                await Task.Delay(300);
                // Exactly one more start after the delay, so the stopped song's end started
                // nothing.
                Assert.Equal(count + 1, started.Count);
            }
        }
    });

    [Fact]
    public Task Thumbs_up_marks_the_song_as_loved() => UiThread.Run(async () =>
    {
        var (env, vm, _) = await PlayFirstStationAsync();
        using (env) using (vm)
        {
            Assert.False(vm.IsCurrentSongLoved);
            vm.ThumbsUpCommand.Execute(null);
            // The flag changes once the feedback call has completed, so the test polls for it.
            await Until(() => vm.IsCurrentSongLoved);
        }
    });

    [Fact]
    public Task The_visualizer_gives_samples_while_a_song_plays() => UiThread.Run(async () =>
    {
        var (env, vm, _) = await PlayFirstStationAsync();
        using (env) using (vm)
        {
            var samples = new float[1024];
            await Until(() =>
            {
                // Early reads can be all zeros before sound flows, so the buffer is filled again
                // until a sample is non-zero.
                vm.Player.VisualizerProvider!.GetSamples(samples);
                return samples.Any(s => s != 0);
            });
            // The buffer that passed must hold samples in the range -1 to 1.
            Assert.All(samples, s => Assert.InRange(s, -1f, 1f));
        }
    });

    [Fact]
    public Task The_last_station_comes_back_at_the_next_login() => UiThread.Run(async () =>
    {
        using var env = new TestEnvironment();
        string token;
        // This view model is disposed at the end of the block, which saves the chosen station for
        // the next login.
        using (var vm = await env.LogInAsync())
        {
            token = vm.Stations[1].StationToken;
            vm.SelectStationCommand.Execute(vm.Stations[1]);
            await Until(() => vm.IsPlaying);
        }

        using var next = await env.LogInAsync();
        // Same environment, so the same settings folder; the new login selects the saved station
        // by token and plays it.
        Assert.Equal(token, next.CurrentStation?.StationToken);
        await Until(() => next.IsPlaying);
        Assert.NotNull(next.CurrentSong);
    });
}
