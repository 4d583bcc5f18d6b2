namespace Cafe.Agent.Core;

/// <summary>Whether Admin mode was on when the agent last stopped, persisted so it survives restarts.
/// A missing/unreadable state means off.</summary>
public interface IAdminModeStore
{
    /// <summary>
    /// False when the state is missing or unreadable.
    /// </summary>
    bool Load();
    void Save(bool enabled);
}
