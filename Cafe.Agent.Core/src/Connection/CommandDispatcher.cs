namespace Cafe.Agent.Core.Connection;

/// <summary>
/// Hands each control-plane command to the handler that owns its type. Nothing a single command
/// does may end the connection, so an unknown type or a failing handler is only logged.
/// </summary>
public sealed class CommandDispatcher
{
    private readonly Dictionary<string, ICommandHandler> routes = new(StringComparer.Ordinal);
    private readonly ILogger<CommandDispatcher> logger;

    public CommandDispatcher(IEnumerable<ICommandHandler> handlers, ILogger<CommandDispatcher> logger)
    {
        this.logger = logger;
        // Handlers arrive in registration order; the first one to claim a type keeps it.
        foreach (ICommandHandler handler in handlers)
            foreach (string type in handler.Types)
                routes.TryAdd(type, handler);
    }

    /// <summary>
    /// Awaited by the read loop, so commands are handled one at a time in the order they came;
    /// only the caller's cancellation escapes.
    /// </summary>
    public async Task DispatchAsync(AgentMessage command, CancellationToken ct)
    {
        if (!routes.TryGetValue(command.Type, out ICommandHandler? handler))
        {
            logger.LogWarning("No handler for control-plane message {Type}", command.Type);
            return;
        }

        try
        {
            await handler.HandleAsync(command, ct);
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            logger.LogError(e, "Handling {Type} failed", command.Type);
        }
    }
}
