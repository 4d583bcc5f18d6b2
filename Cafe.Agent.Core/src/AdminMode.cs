using System.Text.Json;

namespace Cafe.Agent.Core;

/// <summary>
/// Admin mode: while on, staff may leave the shell and uninstall the agent. Read at start from
/// its store and written back on every change, so it survives a restart.
/// </summary>
public sealed class AdminMode(IAdminModeStore store)
{
    private readonly Lock gate = new();
    private bool enabled = store.Load();

    public bool Enabled
    {
        get { using (gate.EnterScope()) return enabled; }
    }

    /// <summary>Raised with the new state, only when it changed.</summary>
    public event Action<bool>? Changed;

    /// <summary>
    /// Persists first, so a state the store refused is not reported as in force.
    /// </summary>
    public void Set(bool value)
    {
        using (gate.EnterScope())
        {
            if (enabled == value) return;
            store.Save(value);
            enabled = value;
        }

        // Raised outside the lock: listeners touch the registry and the shell launcher.
        Changed?.Invoke(value);
    }
}

/// <summary>Admin mode kept in memory only, where the machine has no registry to keep it in.</summary>
public sealed class MemoryAdminModeStore(bool initial) : IAdminModeStore
{
    private volatile bool enabled = initial;

    public bool Load() => enabled;

    public void Save(bool value) => enabled = value;
}

/// <summary><c>admin_mode</c> <c>{enabled: bool}</c> from the control plane turns admin mode on or off.</summary>
public sealed class AdminModeCommandHandler(AdminMode mode, ILogger<AdminModeCommandHandler> logger) : ICommandHandler
{
    public const string Type = "admin_mode";

    public IReadOnlyCollection<string> Types { get; } = [Type];

    public Task HandleAsync(AgentMessage command, CancellationToken ct)
    {
        // Only a real boolean counts: a missing or misspelt value must not switch the mode either way.
        if (!command.Payload.TryGetProperty("enabled", out JsonElement value)
            || value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            logger.LogWarning("Admin mode command without a boolean 'enabled'; dropped");
            return Task.CompletedTask;
        }

        mode.Set(value.GetBoolean());
        logger.LogInformation("Admin mode {State}", mode.Enabled ? "on" : "off");
        return Task.CompletedTask;
    }
}
