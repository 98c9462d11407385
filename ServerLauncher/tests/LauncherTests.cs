/*
 * End-to-end xUnit tests that run the launcher's server under a fresh temp root, deleted
 * afterwards. One test starts it through ServerProcess, checks the READY fields and a GM command
 * sent via the web page, then checks shutdown and logging. Another expects failures for a missing
 * PVF file, a cancelled token and refused settings. Others check command-line exit codes, the GM
 * self-test, and that GmWebHost ends stalled reads and disposes despite a half-sent request.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using ServerLauncher;

namespace S5A9Server.Tests;

public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own root.
    /// </summary>
    private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "s5a9-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly List<string> logs = [];

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public Task GmSelfTestPasses() => GmWebTests.RunAsync();

    [Fact]
    public void CommandLineAnswersHelpAndRefusesOtherArguments()
    {
        Assert.Equal(0, Run("--help"));
        Assert.Equal(2, Run("--port"));

        static int Run(string argument)
        {
            using var process = Process.Start(new ProcessStartInfo(typeof(Program).Assembly.Location, argument) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
            // Drains stdout before waiting, so a full pipe cannot block the child.
            process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(30000));
            return process.ExitCode;
        }
    }

    [Fact]
    public async Task ServerProcessStartsServesGmAndStops()
    {
        Directory.CreateDirectory(Path.Combine(root, "Data", "Pvf"));
        File.WriteAllText(Path.Combine(root, "Data", "Pvf", "Script.pvf"), "pvf");
        // Relative PVF and data paths must come back resolved against root, as checked below.
        var options = new LaunchSettings("127.0.0.1", GmWebTests.FreePort(), GmWebTests.FreePort(), "Data/Pvf/Script.pvf", "Save") { GmEnabled = true, GmPort = GmWebTests.FreePort(), GmWebPort = GmWebTests.FreePort() };
        var server = new ServerProcess(root, logs.Add);
        try
        {
            var ready = await server.StartAsync(options, CancellationToken.None);
            Assert.Equal((options.ChannelPort, options.GamePort, options.GmPort, "127.0.0.1"), (ready.ChannelPort, ready.GamePort, ready.GmPort, ready.AdvertisedAddress));
            Assert.Equal((Path.Combine(root, "Data", "Pvf", "Script.pvf"), Path.Combine(root, "Save")), (ready.PvfPath, ready.DataDirectory));
            Assert.True(Directory.Exists(ready.DataDirectory));
            using var http = new HttpClient();
            // Goes through GmWebHost to the server's GM port; the reply must echo the command
            // line.
            using var response = await http.PostAsync($"http://127.0.0.1:{options.GmWebPort}/api/command", new StringContent("{\"line\":\"account 10000 list\"}", Encoding.UTF8, "application/json"));
            var reply = await response.Content.ReadAsStringAsync();
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("account 10000 list", reply);
            Assert.False(server.HasExited);
        }
        finally { await server.DisposeAsync(); }
        // True through the exited flag, after the Process object is disposed.
        Assert.True(server.HasExited);
        // The READY line must reach both the file and the callback, since every line is logged.
        Assert.Contains(File.ReadAllLines(Path.Combine(root, "Logs", "server.log")), line => line.StartsWith("READY ", StringComparison.Ordinal));
        Assert.Contains(logs, line => line.StartsWith("READY ", StringComparison.Ordinal));
    }

    [Fact]
    public async Task ServerProcessFailsOnMissingPvfCancelAndInvalidSettings()
    {
        var missing = new LaunchSettings("127.0.0.1", GmWebTests.FreePort(), GmWebTests.FreePort(), "none.pvf", "Data");
        var server = new ServerProcess(root, logs.Add);
        // The server exits before READY, so the pump continuation fails StartAsync with the last
        // stderr line, which names the file.
        var error = await Assert.ThrowsAsync<IOException>(() => server.StartAsync(missing, CancellationToken.None));
        Assert.Contains("none.pvf", error.Message);
        // Polls because the process may end a little after the exception.
        Assert.True(SpinWait.SpinUntil(() => server.HasExited, 10000));
        await server.DisposeAsync();

        File.WriteAllText(Path.Combine(root, "a.pvf"), "pvf");
        var cancelled = new ServerProcess(root, logs.Add);
        // An already-cancelled token still starts the process. WaitAsync then throws at once, and
        // the catch kills it. ThrowsAny accepts the TaskCanceledException subclass.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled.StartAsync(missing with { PvfPath = "a.pvf" }, new CancellationToken(true)));
        Assert.True(SpinWait.SpinUntil(() => cancelled.HasExited, 10000));
        await cancelled.DisposeAsync();

        // Removing Logs lets the final assert show that refused settings create nothing on disk.
        Directory.Delete(Path.Combine(root, "Logs"), true);
        // Three refused cases: wildcard IP, game port equal to channel port, and a blank PVF path.
        foreach (var invalid in new[] { missing with { ServerIp = "0.0.0.0" }, missing with { GamePort = missing.ChannelPort }, missing with { PvfPath = " " } })
        {
            var refused = new ServerProcess(root, logs.Add);
            await Assert.ThrowsAsync<InvalidDataException>(() => refused.StartAsync(invalid, CancellationToken.None));
            await refused.DisposeAsync();
        }
        Assert.False(Directory.Exists(Path.Combine(root, "Logs")));
    }

    [Fact]
    public async Task GmWebHostEndsWaitingReadsWhenCancelled()
    {
        // This listener accepts connections into its backlog but never answers, so the GM reply
        // never arrives.
        var gm = new TcpListener(IPAddress.Loopback, 0);
        gm.Start();
        var web = new GmWebHost(((IPEndPoint)gm.LocalEndpoint).Port, GmWebTests.FreePort(), logs.Add);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(9) };
        var clock = Stopwatch.StartNew();
        using (var response = await http.PostAsync(web.Url + "/api/command", new StringContent("{\"line\":\"list\"}")))
            Assert.Equal(HttpStatusCode.BadGateway, response.StatusCode);
        // The 502 must come between 4 and 9 seconds, before the client's own 9-second timeout.
        Assert.InRange(clock.Elapsed, TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(9));
        gm.Stop();

        using var half = new TcpClient();
        await half.ConnectAsync(IPAddress.Loopback, new Uri(web.Url).Port);
        // Sends eight bytes of an unfinished request and keeps the connection open.
        await half.GetStream().WriteAsync("GET / HT"u8.ToArray(), 0, 8);
        (await http.GetAsync(web.Url + "/api/meta")).Dispose();
        var closing = web.DisposeAsync().AsTask();
        // Disposal must finish within 3 seconds even with that request pending.
        Assert.Same(closing, await Task.WhenAny(closing, Task.Delay(3000)));
    }
}
