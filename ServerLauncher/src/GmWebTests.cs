/*
 * Tests the launcher's GM settings and the local web host that forwards browser commands to a GM
 * TCP port, stopping at the first failed assertion. It first checks LaunchSettings defaults,
 * validation and JSON round-trip, and the argument list from ServerProcess.GmArguments. It then
 * starts a fake GM line server on a loopback port, puts a GmWebHost in front of it, and sends it
 * requests through HttpClient and raw TcpClient sockets. The fake server and the assertions share
 * the received list, while the available flag and expectedProcess are read by lambdas handed to
 * the host, so changing them mid-test changes what the host is expected to do.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace ServerLauncher;

internal static class GmWebTests
{
    public static async Task RunAsync()
    {
        int checks = 0;
        // Settings JSON with no GM fields at all, so every GM value comes from the LaunchSettings
        // defaults.
        LaunchSettings restored = JsonSerializer.Deserialize<LaunchSettings>(
            """{"ServerIp":"127.0.0.1","ChannelPort":23100,"GamePort":23101,"PvfPath":"Data/Pvf/Script.pvf","DataDirectory":"Data"}""")!;
        restored.Validate();
        // GM must stay off, with ActiveGmPort 0 and the default GM ports 23102 and 23103.
        Check(!restored.GmEnabled
                && restored.ActiveGmPort == 0
                && restored.GmPort == 23102
                && restored.GmWebPort == 23103,
            "旧配置缺少GM字段时保持关闭且恢复默认端口");

        // The with expression copies the record, and the equality check below relies on its value
        // equality to prove the JSON round-trip kept every field.
        LaunchSettings enabled = restored with
        {
            GmEnabled = true,
            GmPort = 24002,
            GmWebPort = 24003
        };
        enabled.Validate();
        string saved = JsonSerializer.Serialize(enabled);
        Check(JsonSerializer.Deserialize<LaunchSettings>(saved) == enabled,
            "GM开关和自定义端口按旧设置文件格式保存回放");
        // Four enabled variants that must each fail: port 0, port 65536 (above 65535), GM port
        // equal to the game port, and web port equal to the GM port.
        foreach (LaunchSettings invalid in new[]
                 {
                     enabled with { GmPort = 0 },
                     enabled with { GmWebPort = 65536 },
                     enabled with { GmPort = restored.GamePort },
                     enabled with { GmWebPort = enabled.GmPort }
                 })
        {
            // Validate is passed as a method group, and only IOException or InvalidDataException
            // count as the expected failure.
            ExpectIoFailure(invalid.Validate, "启用GM的所有端口须有效且不重复");
        }
        // With GM disabled, GM ports that repeat the game port are accepted, so validation only
        // polices ports that are in use.
        LaunchSettings disabledLegacy = restored with
        {
            GmPort = restored.GamePort,
            GmWebPort = restored.GamePort
        };
        disabledLegacy.Validate();
        // The real assertion is that Validate above did not throw; this call only adds it to the
        // pass count.
        Check(true, "");

        // The argument order must match exactly, because SequenceEqual compares position by
        // position.
        Check(ServerProcess.GmArguments(enabled).SequenceEqual(
                [
                    "--server-ip", "127.0.0.1",
                    "--channel-port", "23100",
                    "--game-port", "23101",
                    "--gm-port", "24002",
                    "--gm-web-port", "24003"
                ]),
            "启用GM时向服务端传入 --gm-web-port");
        // With GM disabled, --gm-port is still passed but --gm-web-port is not.
        Check(!ServerProcess.GmArguments(restored).Contains("--gm-web-port")
                && ServerProcess.GmArguments(restored).Contains("--gm-port"),
            "关闭GM时不传 --gm-web-port");

        // Port 0 lets the OS choose a free port, which is then read back from LocalEndpoint.
        var gm = new TcpListener(IPAddress.Loopback, 0);
        gm.Start();
        int gmPort = ((IPEndPoint)gm.LocalEndpoint).Port;
        int webPort = FreePort();
        var received = new List<string>();
        var logs = new List<string>();
        using var stop = new CancellationTokenSource();
        // The accept loop is started before the host exists, so the first forwarded command finds
        // a listener.
        Task serverTask = ServeCommandsAsync();
        bool available = true;
        // The owner check compares against this variable when it runs, so reassigning it later
        // changes the check's outcome.
        int expectedProcess = Environment.ProcessId;
        await using GmWebHost web = new(
            gmPort,
            webPort,
            logs.Add,
            () => available,
            client => LocalConnectionOwner.Matches(client, expectedProcess));
        using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };
        // A failure is stored rather than thrown, so the fake GM server is always shut down before
        // the exception is rethrown.
        Exception? failure = null;
        try
        {
            using JsonDocument meta = JsonDocument.Parse(await http.GetStringAsync(web.Url + "/api/meta"));
            Check(meta.RootElement.GetProperty("gmPort").GetInt32() == gmPort
                    && meta.RootElement.GetProperty("webPort").GetInt32() == webPort
                    && meta.RootElement.GetProperty("account").GetString() == "10000",
                "");
            string html = await http.GetStringAsync(web.Url);
            Check(html.Contains("<title>开发 GM</title>", StringComparison.Ordinal)
                    && html.Contains("/api/command", StringComparison.Ordinal),
                "网页从程序内嵌资源读取，无Python或外置html依赖");

            string[] commands =
            [
                "account 10000 list",
                "account 10000 gold 测角 12345",
                "infinite-fatigue",
                "cash-shop-expiration"
            ];
            foreach (string command in commands)
            {
                using HttpResponseMessage response = await http.PostAsync(
                    web.Url + "/api/command",
                    Json(command));
                string result = await response.Content.ReadAsStringAsync();
                Check(response.StatusCode == HttpStatusCode.OK
                        && result.Contains("OK", StringComparison.Ordinal),
                    "UTF8命令与中文回复透传");
            }
            // The fake server saw each command exactly once and in order, so the host sent no
            // retries or duplicates.
            Check(received.SequenceEqual(commands), "网页命令无自动重试或重复写入");

            // An empty line, a line with an embedded newline that would reach GM as two lines, and
            // a 513-character line.
            string[] malformedLines = ["", "list\nitem", new('x', 513)];
            foreach (string line in malformedLines)
            {
                using HttpResponseMessage response = await http.PostAsync(
                    web.Url + "/api/command",
                    Json(line));
                Check(response.StatusCode == HttpStatusCode.BadRequest,
                    "畸形命令拒绝且不转发GM");
            }
            // A JSON array, null, truncated JSON, and a line field that is a number instead of a
            // string.
            string[] malformedJson =
            [
                "[]",
                "null",
                "{",
                "{\"line\":42}"
            ];
            foreach (string body in malformedJson)
            {
                using HttpResponseMessage response = await http.PostAsync(
                    web.Url + "/api/command",
                    new StringContent(body, Encoding.UTF8, "application/json"));
                Check(response.StatusCode == HttpStatusCode.BadRequest, "JSON形状与类型拒绝");
            }
            // A foreign Origin header on a command post must get 403.
            using (var crossSite = new HttpRequestMessage(
                       HttpMethod.Post, web.Url + "/api/command"))
            {
                crossSite.Content = Json("list");
                crossSite.Headers.Add("Origin", "http://evil.invalid");
                using HttpResponseMessage response = await http.SendAsync(crossSite);
                Check(response.StatusCode == HttpStatusCode.Forbidden, "跨站Origin不允许执行GM命令");
            }
            // A Host header that is not the local address must get 403, even on the read-only meta
            // endpoint.
            using (var rebinding = new HttpRequestMessage(HttpMethod.Get, web.Url + "/api/meta")
                   { Headers = { Host = "evil.invalid" } })
            using (HttpResponseMessage response = await http.SendAsync(rebinding))
            {
                Check(response.StatusCode == HttpStatusCode.Forbidden, "非本机Host拒绝");
            }
            using (HttpResponseMessage response = await http.GetAsync(web.Url + "/missing"))
            {
                Check(response.StatusCode == HttpStatusCode.NotFound, "未知路径不返回成功");
            }

            // These requests are written by hand because HttpClient would not send conflicting or
            // unsent body headers like these.
            string[] badRequests =
            [
                "Content-Length: 5000\r\n",
                "Content-Length: 1\r\nContent-Length: 1\r\n",
                "Transfer-Encoding: chunked\r\n"
            ];
            foreach (string headers in badRequests)
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, webPort);
                NetworkStream stream = client.GetStream();
                // Only the headers are sent, with no body, so a 400 must come back at once instead
                // of the host waiting for 5000 bytes.
                byte[] request = Encoding.ASCII.GetBytes(
                    $"POST /api/command HTTP/1.1\r\nHost: 127.0.0.1:{webPort}\r\n{headers}\r\n");
                await stream.WriteAsync(request);
                using var reader = new StreamReader(stream);
                // WaitAsync throws TimeoutException after 5 seconds, which the outer catch records
                // as a failure.
                string? status = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5));
                Check(status?.Contains("400", StringComparison.Ordinal) == true,
                    "过长正文、重复长度或分块正文不绕过限制");
            }

            // A second host on the web port the first one still holds must fail to start.
            ExpectIoFailure(() => new GmWebHost(gmPort, webPort, _ => { }), "网页端口冲突明确拒绝而不复用未知服务");
            Check(received.Count == commands.Length, "所有拒绝请求均不触发资产命令");

            // For "truncated" the fake server writes "OK count=" with no newline and closes, so
            // the host must answer 502 rather than pass on a partial reply.
            using (HttpResponseMessage response = await http.PostAsync(
                       web.Url + "/api/command",
                       Json("truncated")))
            {
                Check(response.StatusCode == HttpStatusCode.BadGateway,
                    "GM半行回复后断开不能当作成功");
            }
            // The "truncated" line was still received, so later counts are compared to this
            // snapshot.
            int receivedBefore = received.Count;
            // PID 1 does not match this process, so the owner check fails and nothing may reach
            // GM.
            expectedProcess = 1;
            using (HttpResponseMessage response = await http.PostAsync(
                       web.Url + "/api/command",
                       Json("list")))
            {
                Check(response.StatusCode == HttpStatusCode.BadGateway
                        && received.Count == receivedBefore,
                    "端口所属PID变化时不发送命令，即使原进程仍活着");
            }
            expectedProcess = Environment.ProcessId;
            // The availability callback now returns false, so the host must refuse to forward even
            // though the GM port still accepts connections.
            available = false;
            using (HttpResponseMessage response = await http.PostAsync(
                       web.Url + "/api/command",
                       Json("list")))
            {
                Check(response.StatusCode == HttpStatusCode.BadGateway
                        && received.Count == receivedBefore,
                    "原服务退出后不代理可能被新进程复用的GM端口");
            }
            available = true;

            // The fake GM listener is shut down here, so the next command finds nothing listening
            // and must get 502.
            stop.Cancel();
            gm.Stop();
            await serverTask;
            using (HttpResponseMessage response = await http.PostAsync(
                       web.Url + "/api/command",
                       Json("list")))
            {
                Check(response.StatusCode == HttpStatusCode.BadGateway,
                    "GM服务退出返回明确失败，不伪造成功");
            }

            using (var client = new TcpClient())
            {
                await client.ConnectAsync(IPAddress.Loopback, webPort);
                NetworkStream stream = client.GetStream();
                // Only the request line is sent, leaving an unfinished request open while the host
                // is disposed.
                byte[] request = "GET / HTTP/1.1\r\n"u8.ToArray();
                await stream.WriteAsync(request);
                // Disposal must finish within 3 seconds despite the pending connection.
                await web.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(3));
                // Binding and releasing the web port proves the disposed host let go of it.
                var reservation = new TcpListener(IPAddress.Loopback, webPort);
                reservation.Start();
                reservation.Stop();
                Check(true, "");

                await using GmWebHost reopened = new(
                    gmPort,
                    webPort,
                    _ => { });
                HttpResponseMessage reopenedResponse = await http.GetAsync(
                    reopened.Url + "/api/meta");
                Check(reopenedResponse.IsSuccessStatusCode,
                    "同一端口重新打开，无旧请求或监听残留");
            }
        }
        catch (Exception ex)
        {
            failure = ex;
        }
        // Cancel and Stop run again after a successful run, and awaiting serverTask ends the
        // accept loop on both paths.
        stop.Cancel();
        gm.Stop();
        await serverTask;
        if (failure is not null)
        {
            // ExceptionDispatchInfo rethrows the stored exception with its original stack trace.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
        Console.WriteLine($"PASS {checks} launcher GM settings and HTTP proxy assertions");

        // Counts passed assertions for the final PASS line and throws on the first false one,
        // which ends the run.
        void Check(bool value, string message)
        {
            if (!value)
            {
                throw new InvalidOperationException("FAIL: " + message);
            }
            checks++;
        }

        // Any other exception type escapes this helper and fails the whole run.
        void ExpectIoFailure(Action action, string message)
        {
            bool failed = false;
            try
            {
                action();
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException)
            {
                failed = true;
            }
            Check(failed, message);
        }

        // Serves one line per connection, records it, replies, then closes the client.
        async Task ServeCommandsAsync()
        {
            try
            {
                while (true)
                {
                    using TcpClient client = await gm.AcceptTcpClientAsync(stop.Token);
                    NetworkStream stream = client.GetStream();
                    // The reader leaves the stream open because disposing the client already
                    // closes it.
                    using var reader = new StreamReader(stream, Encoding.UTF8, true, 1024, true);
                    string? line = await reader.ReadLineAsync(stop.Token);
                    // A connection closed before sending a line is skipped without being recorded.
                    if (line is null)
                    {
                        continue;
                    }
                    received.Add(line);
                    await stream.WriteAsync(
                        Encoding.UTF8.GetBytes(line == "truncated" ? "OK count=" : "OK 中文返回 " + line + "\n"),
                        stop.Token);
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
            }
            catch (SocketException) when (stop.IsCancellationRequested)
            {
            }
        }
    }

    /// <summary>
    /// Builds the request body as a JSON object with a single line property.
    /// </summary>
    private static StringContent Json(string line)
    {
        return new StringContent(JsonSerializer.Serialize(new { line }),
            Encoding.UTF8, "application/json");
    }

    /// <summary>
    /// Binds port 0 to get an OS-chosen port, then releases it so the caller can bind that number.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
