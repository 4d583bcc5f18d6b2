/*
 * Tests the machine-level command handlers for admin mode, wake-on-LAN and the games scan. Each
 * handler is built directly over a memory store, a loopback UDP listener, a recording wake sender
 * or a temporary directory tree. The tests give it commands parsed from JSON lines and check what
 * reaches those collaborators. The games scan handler replies through a send callback after work
 * it finishes in the background, so its tests await Completion before reading replies.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cafe.Agent.Tests;

public class MachineJobsTests
{
    /// <summary>
    /// The ! relies on every line here being a valid typed message.
    /// </summary>
    private static AgentMessage Command(string line) => AgentMessage.TryParse(line)!;

    [Fact]
    public async Task Admin_mode_command_switches_the_mode_and_persists_it()
    {
        // The store starts at false, so the first enabled true is a real change.
        var store = new MemoryAdminModeStore(false);
        var mode = new AdminMode(store);
        var changes = new List<bool>();
        mode.Changed += changes.Add;
        var handler = new AdminModeCommandHandler(mode, NullLogger<AdminModeCommandHandler>.Instance);

        await handler.HandleAsync(Command("""{"type":"admin_mode","payload":{"enabled":true}}"""), default);
        // The new mode is saved to the store by the time HandleAsync returns.
        Assert.True(store.Load());
        await handler.HandleAsync(Command("""{"type":"admin_mode","payload":{"enabled":true}}"""), default);
        // Here enabled is a string, not a boolean, so this command is dropped.
        await handler.HandleAsync(Command("""{"type":"admin_mode","payload":{"enabled":"no"}}"""), default);
        await handler.HandleAsync(Command("""{"type":"admin_mode","payload":{"enabled":false}}"""), default);

        // A repeat is no change, and a malformed payload is dropped.
        Assert.Equal([true, false], changes);
        Assert.False(store.Load());
    }

    [Fact]
    public async Task Wake_command_sends_the_magic_packet_over_udp()
    {
        // Port 0 lets the system pick a free loopback port, and the options then point the wake
        // sender at it.
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var options = new AgentOptions
        {
            WakeBroadcast = "127.0.0.1", WakePort = ((IPEndPoint)listener.Client.LocalEndPoint!).Port,
        };
        var handler = new WakeCommandHandler(new UdpWakeOnLan(options), NullLogger<WakeCommandHandler>.Instance);

        // The last byte is written in mixed case, yet the packet check expects 0xAB.
        await handler.HandleAsync(Command("""{"type":"wake","payload":{"mac":"01-23-45-67-89-aB"}}"""), default);

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        byte[] packet = (await listener.ReceiveAsync(timeout.Token)).Buffer;
        // A magic packet is six 0xFF bytes followed by the MAC repeated 16 times: 6 + 16 × 6 = 102
        // bytes.
        Assert.Equal(102, packet.Length);
        Assert.All(packet[..6], b => Assert.Equal(0xFF, b));
        byte[] mac = [0x01, 0x23, 0x45, 0x67, 0x89, 0xAB];
        // Copy i sits at bytes 6 + 6i up to 12 + 6i; for i = 15 that is 96 to 102, the end of the
        // packet.
        for (int i = 0; i < 16; i++) Assert.Equal(mac, packet[(6 + i * 6)..(12 + i * 6)]);
    }

    [Theory]
    [InlineData("""{"mac":"0123456789AB"}""", true)]
    [InlineData("""{"mac":"0:123:45:67:89:AB"}""", false)]
    [InlineData("""{}""", false)]
    public async Task Wake_command_sends_only_for_a_well_formed_mac(string payload, bool sent)
    {
        // Twelve hex digits with no separators are sent, while uneven groups or a missing mac send
        // nothing.
        var wake = new RecordingWake();
        var handler = new WakeCommandHandler(wake, NullLogger<WakeCommandHandler>.Instance);
        await handler.HandleAsync(Command($$"""{"type":"wake","payload":{{payload}}}"""), default);
        Assert.Equal(sent ? 1 : 0, wake.Packets.Count);
    }

    [Fact]
    public async Task Game_scan_answers_the_hinted_games_found_under_the_roots()
    {
        // A unique temporary root, deleted with everything under it at the end.
        string root = Directory.CreateTempSubdirectory("scan").FullName;
        try
        {
            // This is the only file that should be found: its hint differs only in letter case,
            // and its depth is within the limit.
            string game = Touch(root, "Games", "Arena", "bin", "Arena.exe");
            // Windows' own folder and anything below the depth limit are not searched.
            Touch(root, "Windows", "System32", "hidden.exe");
            // MaxDepth + 1 nested folders put deep.exe out of the scan's reach.
            Touch([root, .. Enumerable.Repeat("d", GameScanner.MaxDepth + 1), "deep.exe"]);
            var replies = new List<AgentMessage>();
            var handler = new GameScanCommandHandler(m => { replies.Add(m); return Task.FromResult(true); },
                hints => GameScanner.Scan([root], hints), NullLogger<GameScanCommandHandler>.Instance);

            await handler.HandleAsync(Command("""
                {"type":"games_scan","payload":{"requestId":"r1","hints":[
                  {"exe":"arena.EXE","title":"Arena","category":"FPS","arguments":"-novid"},
                  {"exe":"hidden.exe","title":"Hidden"},{"exe":"deep.exe","title":"Deep"},{"title":"no exe"}]}}
                """), default);
            await handler.Completion;

            // One reply carries the request id and one game; title, category and arguments come
            // from the hint, and exePath is the file that was found.
            AgentMessage reply = Assert.Single(replies);
            Assert.Equal("games_scan_result", reply.Type);
            Assert.Equal("r1", reply.Payload.GetProperty("requestId").GetString());
            JsonElement found = Assert.Single(reply.Payload.GetProperty("games").EnumerateArray());
            Assert.Equal("Arena", found.GetProperty("title").GetString());
            Assert.Equal("FPS", found.GetProperty("category").GetString());
            Assert.Equal(game, found.GetProperty("exePath").GetString());
            Assert.Equal("-novid", found.GetProperty("arguments").GetString());
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task Game_scan_without_a_request_id_is_dropped()
    {
        bool scanned = false;
        var handler = new GameScanCommandHandler(_ => Task.FromResult(true),
            _ => { scanned = true; return []; }, NullLogger<GameScanCommandHandler>.Instance);
        await handler.HandleAsync(Command("""{"type":"games_scan","payload":{"hints":[{"exe":"a.exe"}]}}"""), default);
        await handler.Completion;
        // Without a requestId the scan delegate is never called, so the command is dropped before
        // any search.
        Assert.False(scanned);
    }

    /// <summary>
    /// Creates an empty file and any missing folders above it, then returns its path.
    /// </summary>
    private static string Touch(params string[] parts)
    {
        string path = Path.Combine(parts);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, []);
        return path;
    }

    /// <summary>
    /// A wake sender that keeps packets in memory, so tests can count them.
    /// </summary>
    private sealed class RecordingWake : IWakeOnLan
    {
        public List<byte[]> Packets { get; } = [];

        public Task SendAsync(byte[] packet, CancellationToken ct)
        {
            Packets.Add(packet);
            return Task.CompletedTask;
        }
    }
}
