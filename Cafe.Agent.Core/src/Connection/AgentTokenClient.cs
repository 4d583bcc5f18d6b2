using System.Net;
using System.Net.Http.Json;

namespace Cafe.Agent.Core.Connection;

/// <summary>
/// Trades the agent key, PC name and MAC for the bearer token the control plane's WebSocket
/// asks for. Asked again before every connect, so a reconnect never reuses a stale token.
/// </summary>
public sealed class AgentTokenClient(
    HttpClient http, AgentOptions options, IMachineIdentity identity, ILogger<AgentTokenClient> logger)
{
    /// <summary>
    /// The token, or null when the control plane refused the key (logged; the caller tries again
    /// later, since the key may be fixed on the CP's side meanwhile). A network failure throws.
    /// </summary>
    public async Task<string?> TokenAsync(CancellationToken ct)
    {
        Uri server = AgentClient.Server(options.ServerUrl);
        using HttpResponseMessage response = await http.PostAsJsonAsync(
            new Uri(server, "api/agent/token"),
            new { agentKey = options.AgentKey, pcName = identity.PcName(), macAddress = identity.MacAddress(server) },
            ct);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            logger.LogError("Control plane {Server} refused the agent key ({Status})", server, (int)response.StatusCode);
            return null;
        }

        response.EnsureSuccessStatusCode();
        TokenReply? reply = await response.Content.ReadFromJsonAsync<TokenReply>(ct);
        return !string.IsNullOrEmpty(reply?.Token)
            ? reply.Token
            : throw new InvalidDataException("Control plane answered the token request without a token");
    }

    private sealed record TokenReply(string? Token);
}
