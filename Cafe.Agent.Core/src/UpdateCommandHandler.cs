using System.Text.Json;

namespace Cafe.Agent.Core;

/// <summary>
/// <c>agent_update</c> — the server offers a newer agent package (an <see cref="UpdateOffer"/>).
/// <para>
/// The handler only remembers the offer; the update worker pre-downloads and installs it, so a
/// long transfer never holds up the socket's read loop.
/// </para>
/// </summary>
public sealed class UpdateCommandHandler : ICommandHandler
{
    public const string Type = "agent_update";

    /// <summary>How long an offer stays actionable after it was received.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(2);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly ILogger<UpdateCommandHandler> logger;
    private readonly TimeProvider time;
    private volatile Received? latest;

    private sealed record Received(UpdateOffer Offer, DateTimeOffset At);

    public UpdateCommandHandler(ILogger<UpdateCommandHandler> logger, TimeProvider? clock = null)
    {
        this.logger = logger;
        time = clock ?? TimeProvider.System;
        Types = [Type];
    }

    public IReadOnlyCollection<string> Types { get; }

    /// <summary>The newest valid offer received, still within <see cref="MaxAge"/>, or null.</summary>
    public UpdateOffer? Offer =>
        latest is { } received && time.GetUtcNow() - received.At < MaxAge ? received.Offer : null;

    public Task HandleAsync(AgentMessage command, CancellationToken ct)
    {
        UpdateOffer? offer = null;
        try
        {
            offer = JsonSerializer.Deserialize<UpdateOffer>(command.Payload, Json);
        }
        catch (JsonException ex)
        {
            logger.LogWarning("Malformed {Type} payload: {Message}", Type, ex.Message);
        }

        // Offer and time are swapped as one record, so a reader never pairs an offer with another's age.
        if (offer is not null && Valid(offer))
        {
            latest = new Received(offer, time.GetUtcNow());
            logger.LogInformation("Agent update offered: {Version}", offer.Version);
        }
        else
        {
            // An empty or invalid push withdraws the offer.
            latest = null;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Whether the offer is well formed: a dotted numeric version (it becomes part of a file name),
    /// a hex SHA-256 digest, an HTTPS address (plain HTTP only to the loopback), and a mirror, when
    /// named, on HTTP or HTTPS — the digest is checked end to end whichever source delivers.
    /// </summary>
    public static bool Valid(UpdateOffer offer)
    {
        // The version goes into file names and globs, so only digits and single dots may pass.
        if (offer is not { Version.Length: > 0, Sha256.Length: 64, Url.Length: > 0 }
            || !offer.Version.Split('.').All(part => part.Length > 0 && part.All(char.IsAsciiDigit))
            || !offer.Sha256.All(Uri.IsHexDigit)
            || !Uri.TryCreate(offer.Url, UriKind.Absolute, out var uri)
            || !(uri.Scheme == Uri.UriSchemeHttps || uri is { Scheme: "http", IsLoopback: true }))
            return false;
        return offer.MirrorUrl is not { Length: > 0 } mirror
            || Uri.TryCreate(mirror, UriKind.Absolute, out var lan) && lan.Scheme is "http" or "https";
    }
}
