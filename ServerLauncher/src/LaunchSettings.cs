/*
 * Holds the launcher's server settings; Validate throws InvalidDataException with a user-facing
 * message for a non-IPv4 address other than "auto", an out-of-range or repeated enabled port, or a
 * blank path.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Serialization;

namespace ServerLauncher;

internal sealed record LaunchSettings(
    string ServerIp,
    int ChannelPort,
    int GamePort,
    string PvfPath,
    string DataDirectory)
{
    public bool GmEnabled { get; init; }
    public int GmPort { get; init; } = 23102;
    public int GmWebPort { get; init; } = 23103;

    /// <summary>
    /// Gives 0 when GM is off, so callers need not check GmEnabled; JsonIgnore keeps this derived
    /// value out of serialized JSON.
    /// </summary>
    [JsonIgnore]
    public int ActiveGmPort => GmEnabled ? GmPort : 0;

    public void Validate()
    {
        if (ServerIp != "auto")
        {
            if (!IPAddress.TryParse(ServerIp, out var address)
                || address.AddressFamily != AddressFamily.InterNetwork
                || address.Equals(IPAddress.Any)
                || address.Equals(IPAddress.Broadcast))
                throw new InvalidDataException("服务地址请填写 IPv4 或 auto；本机使用 127.0.0.1。");
        }

        var ports = GmEnabled
            ? new[] { ChannelPort, GamePort, GmPort, GmWebPort }
            : new[] { ChannelPort, GamePort };
        // GM ports join the check only when GM is enabled; e.g. channel and game ports both 10011
        // give one distinct value for two entries, so validation throws.
        if (ports.Any(port => port < 1 || port > 65535)
            || ports.Distinct().Count() != ports.Length)
            throw new InvalidDataException("已启用的端口须在 1–65535 内，且不能重复。");

        if (string.IsNullOrWhiteSpace(PvfPath) || string.IsNullOrWhiteSpace(DataDirectory))
            throw new InvalidDataException("请选择 PVF 文件和存档目录。");
    }
}
