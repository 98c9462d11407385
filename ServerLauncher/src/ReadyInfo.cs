/*
 * Record of the values a started server reports once ready: process, ports, addresses and paths.
 */
using System.Text.Json.Serialization;

namespace ServerLauncher;

internal sealed record ReadyInfo(
    int Pid,
    int ChannelPort,
    int GamePort,
    int GmPort,
    string AdvertisedAddress,
    string ListenAddress,
    string PvfPath,
    string DataDirectory);
