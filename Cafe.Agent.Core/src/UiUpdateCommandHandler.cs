using System.Text.Json;
using Cafe.Agent.Core.Core;
using Microsoft.Extensions.Logging;

namespace Cafe.Agent.Core;

/// <summary>
/// <c>ui_update</c> — the server has a client UI bundle for this machine.
/// <para>
/// The handler remembers the offer; the <see cref="UiBundleRunner"/> does the
/// work, so a download or an extraction that outlasts the socket's read loop cannot
/// stall anything else the agent is listening to.
/// </para>
/// </summary>
public sealed class UiUpdateCommandHandler : ICommandHandler
{
    public const string Type = "ui_update";

    /// <summary>How long an offer stays actionable after it was received.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(2);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly ILogger<UiUpdateCommandHandler> logger;
    private readonly TimeProvider time;
    private UiOffer? offer;
    private DateTimeOffset offeredAt;

    public UiUpdateCommandHandler(ILogger<UiUpdateCommandHandler> logger, TimeProvider? clock = null)
    {
        this.logger = logger;
        time = clock ?? TimeProvider.System;
        Types = [Type];
    }

    public IReadOnlyCollection<string> Types { get; }

    /// <summary>
    /// The newest offer received, still within <see cref="MaxAge"/>, or null.
    /// </summary>
    public UiOffer? Offer =>
        offer is not null && time.GetUtcNow() - offeredAt < MaxAge ? offer : null;

    public Task HandleAsync(AgentMessage command, CancellationToken ct)
    {
        // A payload that fails to parse leaves this null, and that withdraws the current offer
        // just like an invalid one.
        UiOffer? received = null;
        try
        {
            received = JsonSerializer.Deserialize<UiOffer>(command.Payload, Json);
        }
        catch (JsonException ex)
        {
            logger.LogWarning("Malformed ui_update payload: {Message}", ex.Message);
        }

        if (received is not null && Valid(received))
        {
            offer = received;
            // The age is counted from when the offer arrived, not from the server; repeating the
            // same offer restarts its two hours.
            offeredAt = time.GetUtcNow();
            logger.LogInformation("Client UI bundle offered: {Version}", received.Version);
        }
        else
        {
            // An empty or invalid push withdraws the offer.
            offer = null;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Whether the offer is well formed: a numeric version, a hex SHA-256 digest,
    /// and an HTTPS address — plain HTTP only to the loopback.
    /// </summary>
    public static bool Valid(UiOffer offer)
    {
        // At most 18 digits keeps the version within long range, since 18 nines is below
        // long.MaxValue. The digest must be exactly 64 hex characters, which is 32 bytes.
        if (offer is not { Version.Length: > 0 and <= 18, Sha256.Length: 64, Url.Length: > 0 }
            || !offer.Version.All(char.IsAsciiDigit)
            || !offer.Sha256.All(Uri.IsHexDigit)
            || !Uri.TryCreate(offer.Url, UriKind.Absolute, out var uri))
            return false;
        // Plain HTTP is accepted only for a loopback host; any other scheme, such as file or ftp,
        // is rejected.
        return uri.Scheme == Uri.UriSchemeHttps
            || uri is { Scheme: "http", IsLoopback: true };
    }
}
