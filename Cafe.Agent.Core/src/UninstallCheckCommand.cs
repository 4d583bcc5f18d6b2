namespace Cafe.Agent.Core;

/// <summary>
/// <c>--uninstall-check</c>: asked by the installer before it removes the agent. A customer must
/// not be able to uninstall it, so removal is allowed only while staff have admin mode on.
/// </summary>
public static class UninstallCheckCommand
{
    private const string Switch = "--uninstall-check";

    public static bool Matches(string[] args) => args.Contains(Switch, StringComparer.OrdinalIgnoreCase);

    /// <summary>0 when uninstall may go ahead, 1 when it must be refused.</summary>
    public static int Run(IAdminModeStore store)
    {
        if (store.Load()) return 0;
        Console.Error.WriteLine("Uninstall refused: turn admin mode on from the control plane first.");
        return 1;
    }
}
