using System.Runtime.CompilerServices;
using System.Threading.Channels;
using PandAmp.ViewModels;
using PandoraStub;
using Xunit;

// The tests share the environment variables and the settings folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PandAmp.Tests;

/// <summary>
/// Runs a test body on one thread with its own SynchronizationContext, the way WPF's UI thread
/// runs the view model and the player's events in the program.
/// </summary>
sealed class UiThread : SynchronizationContext
{
    private readonly Channel<(SendOrPostCallback Callback, object? State)> _work = Channel.CreateUnbounded<(SendOrPostCallback, object?)>();

    public override void Post(SendOrPostCallback d, object? state) => _work.Writer.TryWrite((d, state));

    public static Task Run(Func<Task> body)
    {
        var ui = new UiThread();
        var done = new TaskCompletionSource();
        ui.Post(async _ =>
        {
            try { await body(); done.TrySetResult(); }
            catch (Exception ex) { done.TrySetException(ex); }
            ui._work.Writer.TryComplete();
        }, null);
        var thread = new Thread(() =>
        {
            SetSynchronizationContext(ui);
            var reader = ui._work.Reader;
            while (reader.WaitToReadAsync().AsTask().GetAwaiter().GetResult())
            {
                while (reader.TryRead(out var item))
                {
                    // An exception thrown here would end the program; here it fails the test.
                    try { item.Callback(item.State); }
                    catch (Exception ex) { done.TrySetException(ex); ui._work.Writer.TryComplete(); }
                }
            }
        }) { IsBackground = true };
        thread.Start();
        return done.Task;
    }
}

/// <summary>
/// A temporary settings folder (ApplicationData follows XDG_CONFIG_HOME on Linux) and a Pandora
/// stand-in for one test, both found by the program through the environment.
/// </summary>
sealed class TestEnvironment : IDisposable
{
    private readonly string _configDir = Directory.CreateTempSubdirectory("pandamp-").FullName;

    public PandoraStubServer Server { get; } = new();

    public string SettingsFile => Path.Combine(_configDir, "PandAmp", "settings.json");

    public TestEnvironment()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configDir);
        Server.Start();
        Environment.SetEnvironmentVariable("PANDAMP_API_URL", Server.ApiUrl);
    }

    /// <summary>
    /// Logs in with the given password, or the account's own, and waits for the login to end.
    /// </summary>
    public async Task<MainViewModel> LogInAsync(string? password = null)
    {
        var vm = new MainViewModel { Email = Server.Email, Password = password ?? Server.Password };
        vm.LoginCommand.Execute(null);
        await Until(() => !vm.IsLoggingIn);
        return vm;
    }

    public static async Task Until(Func<bool> condition, int timeoutMs = 8000,
        [CallerArgumentExpression(nameof(condition))] string what = "")
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            if (waited >= timeoutMs)
                throw new TimeoutException($"Timed out waiting for {what}");
            await Task.Delay(20);
        }
    }

    public void Dispose()
    {
        Server.Dispose();
        Environment.SetEnvironmentVariable("PANDAMP_API_URL", null);
        Directory.Delete(_configDir, true);
    }
}
