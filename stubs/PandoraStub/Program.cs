// A stand-in for Pandora's servers, used for runs and tests on machines that can't reach them.
// Usage: dotnet run --project stubs/PandoraStub -- PORT   (no PORT, or 0: a free port)
using PandoraStub;

var port = args.Length > 0 ? int.Parse(args[0]) : 0;
using var server = new PandoraStubServer(port);
server.Start();
Console.WriteLine($"PANDAMP_API_URL={server.ApiUrl}");
Console.WriteLine($"Email: {server.Email}");
Console.WriteLine($"Password: {server.Password}");
Console.WriteLine("Press Enter or Ctrl+C to stop.");

var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.Set();
};
// Without a console (input closed, as in a background run) ReadLine returns null at once; the
// stub then keeps running until Ctrl+C or the process is ended.
new Thread(() =>
{
    if (Console.ReadLine() != null)
        stop.Set();
}) { IsBackground = true }.Start();
stop.Wait();
