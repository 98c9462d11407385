// Stand-in for the game server (DfoServer.Application.ServerApplication), which is not part of this
// source. It takes the launcher's arguments, checks the PVF file, creates the data folder, listens on
// the channel, game and GM ports, answers each GM line without running it, prints the READY line and
// stops when its standard input closes. It runs no game.
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace DfoServer.Application;

public static class ServerApplication
{
    public static async Task<int> RunAsync(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var index = 0; index + 1 < args.Length; index += 2) options[args[index]] = args[index + 1];
        string ip = options.GetValueOrDefault("--server-ip") ?? "auto", pvf = options.GetValueOrDefault("--pvf") ?? "", data = options.GetValueOrDefault("--data") ?? "Data";
        if (!File.Exists(pvf)) return Fail("找不到 PVF 文件：" + pvf);
        Directory.CreateDirectory(data);
        var listenAddress = ip == "auto" ? IPAddress.Any : IPAddress.Parse(ip);
        var gmPort = int.Parse(options.GetValueOrDefault("--gm-port") ?? "0");
        var listeners = new List<TcpListener>();
        try
        {
            foreach (var (address, port) in new[] { (listenAddress, Port("--channel-port")), (listenAddress, Port("--game-port")), (IPAddress.Loopback, gmPort) }.Where(row => row.Item2 != 0))
            {
                var listener = new TcpListener(address, port);
                listener.Start();
                listeners.Add(listener);
            }
        }
        catch (SocketException error)
        {
            listeners.ForEach(listener => listener.Stop());
            return Fail("端口无法监听：" + error.Message);
        }
        using var stopping = new CancellationTokenSource();
        var gm = gmPort == 0 ? Task.CompletedTask : ServeGmAsync(listeners[^1], stopping.Token);
        var advertised = ip != "auto" ? ip : NetworkInterface.GetAllNetworkInterfaces().Where(adapter => adapter.OperationalStatus == OperationalStatus.Up)
            .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses).Select(unicast => unicast.Address)
            .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))?.ToString() ?? "127.0.0.1";
        Console.WriteLine("READY " + JsonSerializer.Serialize(new
        {
            Pid = Process.GetCurrentProcess().Id,
            ChannelPort = Port("--channel-port"),
            GamePort = Port("--game-port"),
            GmPort = gmPort,
            AdvertisedAddress = advertised,
            ListenAddress = listenAddress.ToString(),
            PvfPath = Path.GetFullPath(pvf),
            DataDirectory = Path.GetFullPath(data),
        }));
        Console.Out.Flush();
        while (await Console.In.ReadLineAsync() is not null) { }
        stopping.Cancel();
        listeners.ForEach(listener => listener.Stop());
        await gm;
        return 0;

        int Port(string name) => int.Parse(options.GetValueOrDefault(name) ?? "0");
    }

    private static int Fail(string message)
    {
        Console.Error.WriteLine(message);
        return 1;
    }

    private static async Task ServeGmAsync(TcpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception error) when (error is SocketException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                using (var reader = new StreamReader(client.GetStream(), new UTF8Encoding(false)))
                using (var writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" })
                {
                    try
                    {
                        while (await reader.ReadLineAsync() is { } line)
                            await writer.WriteLineAsync("替身服务端未执行 GM 命令：" + line);
                    }
                    catch (IOException) { }
                }
            });
        }
    }
}
