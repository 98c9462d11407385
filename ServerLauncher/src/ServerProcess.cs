/*
 * Starts the game server as a child process with arguments built from LaunchSettings and copies
 * each line of its stdout and stderr to the log callback and Logs/server.log. StartAsync waits on
 * the shared ready source. The stdout pump completes it from a "READY " JSON line, or it is failed
 * when both streams end first. On success, with GM enabled, a GmWebHost is opened on the GM port
 * the server reported. On failure, timeout or cancel the process is killed. DisposeAsync closes
 * the host, asks the server to stop by closing stdin, waits, then drains the pumps before closing
 * the log.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ServerLauncher;

/// <summary>Starts the game server as a child process, waits for its READY line and hosts the GM page beside it.</summary>
internal sealed class ServerProcess : IAsyncDisposable
{
    private readonly string root;
    private readonly Action<string> log;
    /// <summary>
    /// Continuations run asynchronously, so TrySetResult inside a pump does not run StartAsync's
    /// continuation inline and stall reading.
    /// </summary>
    private readonly TaskCompletionSource<ReadyInfo> ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Serialises log writes from both pumps against DisposeAsync nulling the writer.
    /// </summary>
    private readonly object logGate = new();
    private Process? process;
    private Task pumps = Task.CompletedTask;
    private StreamWriter? logFile;
    private GmWebHost? web;
    /// <summary>
    /// Last stderr line, used as the failure message when the server ends before READY.
    /// </summary>
    private string? lastError;
    /// <summary>
    /// Set before the Process is disposed, so HasExited short-circuits and never queries a disposed
    /// Process.
    /// </summary>
    private volatile bool exited;

    public ServerProcess(string root, Action<string> log)
    {
        this.root = root;
        this.log = log;
    }

    public bool HasExited => exited || process?.HasExited == true;

    public static string[] GmArguments(LaunchSettings options)
    {
        string[] arguments = ["--server-ip", options.ServerIp, "--channel-port", $"{options.ChannelPort}", "--game-port", $"{options.GamePort}", "--gm-port", $"{options.ActiveGmPort}"];
        // The web port is appended only when GM is enabled; --gm-port is always passed.
        return options.GmEnabled ? [.. arguments, "--gm-web-port", $"{options.GmWebPort}"] : arguments;
    }

    public async Task<ReadyInfo> StartAsync(LaunchSettings options, CancellationToken token)
    {
        // Runs before any directory, file or process exists, so refused settings leave no Logs
        // folder behind.
        options.Validate();
        // In bundled mode the launcher's own assembly is started with --server first; paths are
        // resolved against root, not the current directory.
        string[] arguments = [.. Program.BundledServer ? ["--server"] : Array.Empty<string>(), .. GmArguments(options), "--pvf", Path.GetFullPath(options.PvfPath, root), "--data", Path.GetFullPath(options.DataDirectory, root)];
        Directory.CreateDirectory(Path.Combine(root, "Logs"));
        // Appends with ReadWrite sharing, writes UTF-8 without BOM and flushes each line.
        logFile = new StreamWriter(new FileStream(Path.Combine(root, "Logs", "server.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false)) { AutoFlush = true };
        var start = new ProcessStartInfo(Program.BundledServer ? typeof(Program).Assembly.Location : Path.Combine(root, "DfoServer.exe"), string.Join(" ", arguments.Select(Quote)))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = root,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        process = Process.Start(start) ?? throw new IOException("无法启动游戏服务进程。");
        // Fires only after both streams close. If READY was already set, TrySetException does
        // nothing.
        pumps = Task.WhenAll(PumpAsync(process.StandardOutput, false), PumpAsync(process.StandardError, true))
            .ContinueWith(_ => ready.TrySetException(new IOException(lastError ?? "游戏服务在就绪前退出。")), TaskScheduler.Default);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // A 45-second timeout and caller cancellation both surface as
            // OperationCanceledException from WaitAsync.
            timeout.CancelAfter(TimeSpan.FromSeconds(45));
            var info = await ready.Task.WaitAsync(timeout.Token);
            if (options.GmEnabled)
                web = new GmWebHost(info.GmPort, options.GmWebPort, log, () => !HasExited, client => LocalConnectionOwner.Matches(client, info.Pid));
            return info;
        }
        catch
        {
            // Kill leaves the Process and log file open; DisposeAsync releases them.
            Kill();
            throw;
        }
    }

    private async Task PumpAsync(StreamReader reader, bool error)
    {
        while (await reader.ReadLineAsync() is { } line)
        {
            if (error) lastError = line;
            else if (line.StartsWith("READY ", StringComparison.Ordinal))
            {
                // line[6..] drops "READY ". JSON "null" is turned into JsonException, so it
                // reports as invalid ready info.
                try { ready.TrySetResult(JsonSerializer.Deserialize<ReadyInfo>(line[6..]) ?? throw new JsonException()); }
                catch (JsonException) { ready.TrySetException(new IOException("游戏服务的就绪信息无效：" + line)); }
            }
            log(line);
            lock (logGate) logFile?.WriteLine(line);
        }
    }

    private void Kill()
    {
        try { if (process?.HasExited == false) process.Kill(); }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
    }

    /// <summary>
    /// Bare args pass through unchanged; empty ones or those with space, tab or quote are quoted.
    /// Backslashes before a quote are doubled and the quote escaped, and trailing backslashes are
    /// doubled. Examples: a"b becomes "a\"b", and C:\My Dir\ becomes "C:\My Dir\\".
    /// </summary>
    private static string Quote(string argument) =>
        argument.Length > 0 && argument.IndexOfAny([' ', '\t', '"']) < 0 ? argument : "\"" + Regex.Replace(Regex.Replace(argument, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";

    public async ValueTask DisposeAsync()
    {
        if (web is not null) await web.DisposeAsync();
        if (process is not null)
        {
            // Closing stdin is the stop request. A broken pipe is ignored.
            try { process.StandardInput.Close(); }
            catch (IOException) { }
            if (!await Task.Run(() => process.WaitForExit(15000))) Kill();
            await Task.Run(() => process.WaitForExit());
            // Lets every remaining line be written before the log file closes below.
            await pumps;
            exited = true;
            process.Dispose();
        }
        // Also covers a start that never created a process.
        exited = true;
        lock (logGate) { logFile?.Dispose(); logFile = null; }
    }
}
