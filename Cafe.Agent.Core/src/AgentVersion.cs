using System.Reflection;

namespace Cafe.Agent.Core;

/// <summary>The agent's own version, and the dotted numeric order versions are compared in.</summary>
public static class AgentVersion
{
    /// <summary>This build's version, as major.minor.build.</summary>
    public static string Current { get; } =
        typeof(AgentVersion).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Negative when <paramref name="a"/> is older, zero when equal, positive when newer. Parts
    /// are compared as numbers, so 1.10 is newer than 1.9; a missing or non-numeric part counts
    /// as 0, so 1.2 equals 1.2.0.
    /// </summary>
    public static int Compare(string a, string b)
    {
        var left = a.Split('.');
        var right = b.Split('.');
        for (var i = 0; i < Math.Max(left.Length, right.Length); i++)
        {
            var diff = Part(left, i).CompareTo(Part(right, i));
            if (diff != 0) return diff;
        }
        return 0;
    }

    private static long Part(string[] parts, int i) =>
        i < parts.Length && long.TryParse(parts[i], out var n) ? n : 0;
}
