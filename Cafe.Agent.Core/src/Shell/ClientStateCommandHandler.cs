namespace Cafe.Agent.Core.Shell;

/// <summary>
/// The client state the shell reads: <c>games</c>, <c>cafe_info</c> and <c>quick_links</c>. The
/// shell parses them itself; here they are only handed on, and the hub keeps the last of each for
/// a shell that starts later.
/// </summary>
public sealed class ClientStateCommandHandler : ICommandHandler
{
    private readonly ILogger<ClientStateCommandHandler> logger;

    public ClientStateCommandHandler(ILogger<ClientStateCommandHandler> logger)
    {
        this.logger = logger;
        Types = [GameLibrary.Type, "cafe_info", "quick_links"];
    }

    public IReadOnlyCollection<string> Types { get; }

    /// <summary>Raised for each state message from the control plane.</summary>
    public event Action<AgentMessage>? Received;

    public Task HandleAsync(AgentMessage command, CancellationToken ct)
    {
        logger.LogInformation("Client state {Type} received", command.Type);
        Received?.Invoke(command);
        return Task.CompletedTask;
    }
}
