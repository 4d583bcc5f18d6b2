namespace Cafe.Agent.Core.Connection;

/// <summary>Whether the agent holds its connection to the control plane.</summary>
public sealed record AgentStatus(bool Connected);
