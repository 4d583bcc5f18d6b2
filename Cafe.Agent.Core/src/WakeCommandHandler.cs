using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Cafe.Agent.Core;

/// <summary>
/// <c>wake</c> <c>{mac}</c>: the control plane cannot reach a sleeping PC's LAN, so this agent
/// relays the Wake-on-LAN magic packet for it.
/// </summary>
public sealed partial class WakeCommandHandler(IWakeOnLan wake, ILogger<WakeCommandHandler> logger) : ICommandHandler
{
    public const string Type = "wake";

    public IReadOnlyCollection<string> Types { get; } = [Type];

    public Task HandleAsync(AgentMessage command, CancellationToken ct)
    {
        string? mac = command.Payload.TryGetProperty("mac", out JsonElement value)
                      && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        if (Packet(mac) is not { } packet)
        {
            logger.LogWarning("Wake command with a malformed MAC {Mac}; dropped", mac);
            return Task.CompletedTask;
        }

        logger.LogInformation("Waking {Mac}", mac);
        return wake.SendAsync(packet, ct);
    }

    /// <summary>
    /// The magic packet: six 0xFF bytes, then the MAC sixteen times (102 bytes). Null unless the
    /// MAC is six hex pairs, separated by ':' or '-' or not at all.
    /// </summary>
    private static byte[]? Packet(string? mac)
    {
        if (mac is null || !MacPattern().IsMatch(mac)) return null;
        byte[] address = Convert.FromHexString(mac.Replace(":", "").Replace("-", ""));
        byte[] packet = new byte[6 + 16 * 6];
        packet.AsSpan(0, 6).Fill(0xFF);
        for (int i = 0; i < 16; i++) address.CopyTo(packet, 6 + i * 6);
        return packet;
    }

    [GeneratedRegex("^[0-9A-Fa-f]{2}([:-]?[0-9A-Fa-f]{2}){5}$")]
    private static partial Regex MacPattern();
}

/// <summary>
/// Sends the packet as one UDP datagram to <see cref="AgentOptions.WakeBroadcast"/>:<see
/// cref="AgentOptions.WakePort"/> — the LAN broadcast in a café, loopback in a trial run.
/// </summary>
public sealed class UdpWakeOnLan(AgentOptions options) : IWakeOnLan
{
    public async Task SendAsync(byte[] packet, CancellationToken ct)
    {
        using UdpClient udp = new() { EnableBroadcast = true };
        await udp.SendAsync(packet, new IPEndPoint(IPAddress.Parse(options.WakeBroadcast), options.WakePort), ct);
    }
}
