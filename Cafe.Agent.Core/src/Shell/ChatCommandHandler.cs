namespace Cafe.Agent.Core.Shell;

/// <summary><c>chat</c> — a message from the café staff, relayed unchanged to the shells.</summary>
public sealed class ChatCommandHandler : ICommandHandler
{
    private readonly ILogger<ChatCommandHandler> logger;

    public ChatCommandHandler(ILogger<ChatCommandHandler> logger)
    {
        this.logger = logger;
        Types = [ChatRelay.Chat];
    }

    public IReadOnlyCollection<string> Types { get; }

    /// <summary>Raised for each chat message from the control plane.</summary>
    public event Action<AgentMessage>? Received;

    public Task HandleAsync(AgentMessage command, CancellationToken ct)
    {
        // The text is the customer's business; only the fact is logged.
        logger.LogInformation("Chat message received");
        Received?.Invoke(command);
        return Task.CompletedTask;
    }
}
