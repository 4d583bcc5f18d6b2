using System.Text.Json;

namespace Cafe.Agent.Core;

public sealed class PowerCommandHandler : ICommandHandler
{
    public const string Shutdown = "shutdown";
    public const string Reboot = "reboot";

    // Enough for a user to see the notice and click out of whatever they are doing.
    private static readonly TimeSpan DefaultDelay = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Upper bound for the clamp in Delay; larger requested delays are cut to ten minutes.
    /// </summary>
    private static readonly TimeSpan MaxDelay = TimeSpan.FromMinutes(10);

    private readonly IPowerControl power;
    private readonly ILogger<PowerCommandHandler> logger;

    public PowerCommandHandler(IPowerControl power, ILogger<PowerCommandHandler> logger)
    {
        this.power = power;
        this.logger = logger;
        Types = new[] { Shutdown, Reboot };
    }

    public IReadOnlyCollection<string> Types { get; }

    public Task HandleAsync(AgentMessage command, CancellationToken ct)
    {
        TimeSpan delay = Delay(command);
        logger.LogInformation("Power command {Type} in {Seconds}s", command.Type, delay.TotalSeconds);
        // Any type other than shutdown is treated as reboot, so this handler must only receive the
        // two types listed in Types.
        if (command.Type == Shutdown)
        {
            power.Shutdown(delay);
        }
        else
        {
            power.Reboot(delay);
        }

        // Completes at once: the power action is scheduled with a delay, not awaited.
        return Task.CompletedTask;
    }

    private static TimeSpan Delay(AgentMessage command)
    {
        // A missing, non-numeric or non-integral delaySeconds (such as 2.5 or a string) falls back
        // to the default rather than failing the command.
        if (!command.Payload.TryGetProperty("delaySeconds", out JsonElement value)
            || value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out int seconds))
        {
            return DefaultDelay;
        }

        // Out-of-range is clamped rather than rejected: the command was sent
        // deliberately, the value is only a hint. Negative becomes immediate.
        TimeSpan delay = TimeSpan.FromSeconds(seconds);
        if (delay < TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        // For example 900 seconds becomes 600, -5 becomes 0, and 30 stays 30.
        return delay > MaxDelay ? MaxDelay : delay;
    }
}
