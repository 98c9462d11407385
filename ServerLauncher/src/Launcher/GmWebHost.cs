/*
 * Serves a local HTTP page and JSON API on the loopback address and relays single-line commands
 * from that page to a GM TCP port, also on loopback. The constructor starts listening and begins
 * an accept loop at once; each accepted connection gets one request and one reply, then is closed.
 * At most eight connections are handled at a time, and each must finish within ten seconds.
 * Disposal cancels the shared token, stops the listener and waits for the accept loop and every
 * running handler before releasing the token source.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace ServerLauncher;

internal sealed class GmWebHost : IAsyncDisposable
{
    /// <summary>
    /// Loaded once when the type is first used; a missing resource surfaces as a
    /// TypeInitializationException wrapping the InvalidDataException.
    /// </summary>
    private static readonly byte[] Page = LoadPage();
    private readonly TcpListener listener;
    private readonly CancellationTokenSource stopping = new();
    private readonly Task accepting;
    private readonly Action<string> log;
    private readonly Func<bool> serviceAvailable;
    private readonly Func<TcpClient, bool> ownsConnection;
    private readonly int gmPort;
    /// <summary>
    /// Slots for concurrent handlers; one is taken before each accept and returned when that
    /// handler's task finishes.
    /// </summary>
    private readonly SemaphoreSlim capacity = new(8);
    /// <summary>
    /// Running handler tasks, kept so CloseAsync can wait for them; always locked because
    /// continuations remove entries from pool threads.
    /// </summary>
    private readonly HashSet<Task> clients = [];
    private Task? disposing;

    public string Url { get; }

    public GmWebHost(int gmPort, int webPort, Action<string> log,
        Func<bool>? serviceAvailable = null, Func<TcpClient, bool>? ownsConnection = null)
    {
        // Equal ports are rejected because both would be bound on loopback.
        if (gmPort is < 1 or > 65535 || webPort is < 1 or > 65535 || gmPort == webPort)
            throw new InvalidDataException("GM 与网页端口必须有效且互不相同。");
        this.gmPort = gmPort;
        this.log = log;
        this.serviceAvailable = serviceAvailable ?? (() => true);
        this.ownsConnection = ownsConnection ?? ((TcpClient _) => true);
        Url = $"http://127.0.0.1:{webPort}";
        listener = new TcpListener(IPAddress.Loopback, webPort);
        try { listener.Start(8); }
        catch (SocketException error)
        { throw new IOException($"GM 网页端口 {webPort} 已被占用或不可监听。", error); }
        // Accepting starts here, so the host is live as soon as construction returns.
        accepting = AcceptAsync();
    }

    private static byte[] LoadPage()
    {
        using var resource = typeof(GmWebHost).Assembly
            .GetManifestResourceStream("ServerLauncher.GmWeb.html")
            ?? throw new InvalidDataException("程序缺少内置 GM 网页。");
        using var output = new MemoryStream();
        resource.CopyTo(output);
        return output.ToArray();
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                // Waiting for a slot before accepting leaves extra clients queued in the listener
                // backlog instead of opening a ninth handler.
                await capacity.WaitAsync(stopping.Token);
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(stopping.Token); }
                catch { capacity.Release(); throw; }
                Task task = HandleAsync(client);
                lock (clients) clients.Add(task);
                _ = task.ContinueWith(completed =>
                {
                    lock (clients) clients.Remove(completed);
                    capacity.Release();
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested) { }
        catch (SocketException) when (stopping.IsCancellationRequested) { }
    }

    private async Task HandleAsync(TcpClient client)
    {
        using var _ = client;
        // Linked to the host token, so disposal also cuts short any request still in progress.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            NetworkStream stream = client.GetStream();
            Request request = await ReadRequestAsync(stream, deadline.Token);
            if (request.Headers.GetValueOrDefault("Host") is not { } authority ||
                (authority != Url[7..] &&
                 authority != Url[7..].Replace("127.0.0.1", "localhost", StringComparison.Ordinal)) ||
                request.Headers.GetValueOrDefault("Origin") is { } source &&
                    source != Url && source != Url.Replace("127.0.0.1", "localhost", StringComparison.Ordinal))
            { await ReplyAsync(stream, 403, new { ok = false, error = "网页只接受本机访问" }, deadline.Token); return; }
            // The query string is ignored when routing, so "/?x=1" still serves the page.
            if (request.Method == "GET" && request.Path.Split('?')[0] == "/") await SendAsync(stream, 200, Page, "text/html; charset=utf-8", deadline.Token);
            else if (request.Method == "GET" && request.Path.Split('?')[0] == "/api/meta") await ReplyAsync(stream, 200, new { ok = true, gmPort, account = "10000", webPort = (listener.LocalEndpoint as IPEndPoint)?.Port ?? 0 }, deadline.Token);
            else if (request.Method == "POST" && request.Path.Split('?')[0] == "/api/command") await CommandAsync(stream, request.Body, deadline.Token);
            else await ReplyAsync(stream, 404, new { ok = false, error = "未知页面" }, deadline.Token);
        }
        catch (InvalidDataException)
        {
            // Malformed requests get a 400 on the same stream; a failure to send it is ignored
            // since the connection is closing anyway.
            try { await ReplyAsync(client.GetStream(), 400, new { ok = false, error = "请求无效或过长" }, deadline.Token); }
            catch (Exception error) when (error is IOException or SocketException or OperationCanceledException) { }
            return;
        }
        catch (Exception error) when (error is IOException or SocketException or OperationCanceledException) { }
    }

    private async Task CommandAsync(NetworkStream stream, byte[] body, CancellationToken token)
    {
        string? line;
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            // Anything other than a JSON object with a string "line" property, including invalid
            // JSON, ends up as null and gets the same 400 reply.
            line = document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("line", out JsonElement value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (JsonException) { line = null; }
        // Carriage returns and line feeds are refused so the text reaches the GM port as exactly
        // one newline-terminated line.
        if (string.IsNullOrWhiteSpace(line) || line.Length > 512 || line.Contains('\r') || line.Contains('\n'))
        { await ReplyAsync(stream, 400, new { ok = false, error = "命令无效" }, token); return; }
        try
        {
            // Checked before connecting and again after, so a service that stops during the
            // connect is still caught.
            if (!serviceAvailable()) throw new IOException("本次游戏服务已退出。");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            using var client = new TcpClient(AddressFamily.InterNetwork);
            await client.ConnectAsync(IPAddress.Loopback, gmPort, timeout.Token);
            // The caller decides from the connected client whether the port belongs to the current
            // service; a refusal is reported like any other GM failure.
            if (!serviceAvailable() || !ownsConnection(client))
                throw new IOException("GM连接不属于本次游戏服务。");
            NetworkStream gm = client.GetStream();
            await gm.WriteAsync(Encoding.UTF8.GetBytes(line.Trim() + "\n"), timeout.Token);
            using var response = new MemoryStream();
            byte[] buffer = new byte[4096];
            bool complete = false;
            while (response.Length <= 1048576)
            {
                int count = await gm.ReadAsync(buffer, timeout.Token);
                if (count == 0) break;
                // The reply ends at the first line feed; bytes after it in the same read are
                // dropped. For a read of "OK\r\nxx", end is 3, so "OK\r" is kept and later trimmed
                // to "OK".
                int end = Array.IndexOf(buffer, (byte)10, 0, count);
                response.Write(buffer, 0, end < 0 ? count : end);
                if (end >= 0) { complete = true; break; }
            }
            // A bare line feed gives an empty reply and fails, as does a connection closed before
            // any line feed or a reply above 1 MiB.
            if (!complete || response.Length is > 1048576 or 0) throw new IOException("GM 回复不完整、为空或过长。");
            await ReplyAsync(stream, 200, new { ok = true, message = Encoding.UTF8.GetString(response.ToArray()).TrimEnd('\r') }, token);
        }
        catch (Exception error) when ((error is IOException or SocketException or OperationCanceledException) && !token.IsCancellationRequested)
        {
            log("GM 请求未完成，请核对本次服务和日志；写入结果不明时先读取状态，不自动重试。");
            await ReplyAsync(stream, 502, new { ok = false, error = $"GM 请求未完成（127.0.0.1:{gmPort}）。请读取状态核对结果；不要重复提交未知结果的写入。" }, token);
        }
    }

    private static async Task<Request> ReadRequestAsync(NetworkStream stream, CancellationToken token)
    {
        var header = new byte[8192];
        int size = 0;
        while (size < header.Length)
        {
            // Reading one byte at a time keeps body bytes in the stream until Content-Length is
            // known.
            await stream.ReadExactlyAsync(header.AsMemory(size, 1), token);
            size++;
            if (size >= 4 && header.AsSpan(size - 4, 4).SequenceEqual("\r\n\r\n"u8)) break;
        }
        // Headers must end within 8191 bytes; reaching the full buffer counts as too long.
        if (size == header.Length) throw new InvalidDataException();
        string[] rows = Encoding.ASCII.GetString(header, 0, size).Split("\r\n");
        string[] first = rows[0].Split(' ');
        if (first.Length != 3 || first[0] is not ("GET" or "POST") || first[2] is not ("HTTP/1.0" or "HTTP/1.1"))
            throw new InvalidDataException();
        Dictionary<string, string> headers = new(StringComparer.OrdinalIgnoreCase);
        foreach (string row in rows.Skip(1).Where(row => row.Length > 0))
        {
            int split = row.IndexOf(':');
            // Header names compare case-insensitively, so a repeated name in any case or a row
            // without a name is rejected.
            if (split <= 0 || !headers.TryAdd(row[..split], row[(split + 1)..].Trim()))
                throw new InvalidDataException();
        }
        if (headers.ContainsKey("Transfer-Encoding")) throw new InvalidDataException();
        int length = 0;
        // Without Content-Length the body is empty; declared bodies are limited to 4096 bytes.
        if (headers.TryGetValue("Content-Length", out string? value)
            && (!int.TryParse(value, out length) || length is < 0 or > 4096))
            throw new InvalidDataException();
        byte[] body = new byte[length];
        await stream.ReadExactlyAsync(body, token);
        return new Request(first[0], first[1], headers, body);
    }

    private static Task ReplyAsync(NetworkStream stream, int status, object body, CancellationToken token) =>
        SendAsync(stream, status, JsonSerializer.SerializeToUtf8Bytes(body), "application/json; charset=utf-8", token);

    private static async Task SendAsync(NetworkStream stream, int status, byte[] body, string type,
        CancellationToken token)
    {
        // Statuses not listed, such as the 502 from CommandAsync, are labelled "Bad Gateway".
        string text = status switch
        {
            200 => "OK", 400 => "Bad Request", 403 => "Forbidden", 404 => "Not Found", _ => "Bad Gateway",
        };
        byte[] head = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status} {text}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head, token);
        await stream.WriteAsync(body, token);
    }
    /// <summary>
    /// The first call's close task is cached, so repeated or concurrent disposals all await the
    /// same shutdown.
    /// </summary>
    public ValueTask DisposeAsync() => new(disposing ??= CloseAsync());
    private async Task CloseAsync()
    {
        stopping.Cancel();
        // Stopping the listener breaks a pending accept, which the accept loop absorbs as a
        // cancellation.
        listener.Stop();
        await accepting;
        Task[] active;
        // Snapshotted under the lock because finishing handlers remove themselves while this runs.
        lock (clients) active = [.. clients];
        await Task.WhenAll(active);
        // Disposed last, since every handler's deadline source was linked to this token.
        stopping.Dispose();
    }

    private sealed record Request(string Method, string Path, Dictionary<string, string> Headers, byte[] Body);
}
