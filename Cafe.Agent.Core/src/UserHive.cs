using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Cafe.Agent.Core;

/// <summary>
/// One user's registry hive, opened by <see cref="IUserHives"/>: its root key, and what must happen
/// when it is closed (a hive loaded for the purpose is unloaded again).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class UserHive(RegistryKey root, Action? unload = null) : IDisposable
{
    public RegistryKey Root => root;

    public void Dispose()
    {
        root.Dispose();
        unload?.Invoke();
    }
}
