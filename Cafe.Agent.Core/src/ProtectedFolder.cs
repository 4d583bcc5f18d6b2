using System.Security.AccessControl;
using System.Security.Principal;

namespace Cafe.Agent.Core;

/// <summary>
/// The agent directories under ProgramData must not inherit write access from
/// Users. Whoever may write there can run code in a context that receives
/// remote push, so only Administrators and SYSTEM write; Users may at most
/// read and execute. Used on install and on every start, so an existing
/// folder is corrected.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class ProtectedFolder
{
    /// <summary>usersRead: agent data folders need reading (logs, crash records, UI bundles); the updates folder does not.</summary>
    public static void Ensure(string path, bool usersRead)
    {
        // Creates the directory if absent and does nothing if it exists, so Ensure works on
        // install and on every start.
        DirectoryInfo directory = Directory.CreateDirectory(path);
        // This replaces the whole DACL rather than adding to it, so entries granting Users write
        // are removed from an existing folder.
        directory.SetAccessControl(Security(usersRead));
    }

    public static DirectorySecurity Security(bool usersRead)
    {
        DirectorySecurity security = new();
        // Blocking inheritance without copying it leaves only the rules added below.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (WellKnownSidType sid in new[]
                 {
                     WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid
                 })
        {
            // Both inheritance flags pass the rule to subfolders and files created later.
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        // Without usersRead ordinary users get no entry at all and so cannot even list the folder.
        if (usersRead)
        {
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.ReadAndExecute,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        return security;
    }

    /// <summary>
    /// Executables in the agent folder must be owned by SYSTEM or
    /// Administrators. ACL inheritance does not guarantee this: whoever
    /// creates a file owns it, and an owner may rewrite its DACL.
    /// </summary>
    public static bool OwnedByAdmins(string file)
    {
        try
        {
            FileInfo info = new(file);
            FileSystemSecurity acl = info.GetAccessControl();
            // An owner that cannot be mapped to a SID also falls through to false.
            if (acl.GetOwner(typeof(SecurityIdentifier)) is SecurityIdentifier owner)
            {
                return owner.IsWellKnown(WellKnownSidType.LocalSystemSid)
                       || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Unreadable or missing files count as not owned by admins, so callers treat them as
            // untrusted.
            return false;
        }

        return false;
    }
}
