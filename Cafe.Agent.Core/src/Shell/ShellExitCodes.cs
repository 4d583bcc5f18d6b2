/*
 * Named exit codes; LogoffInProgress is a uint, so compare unsigned.
 */
namespace Cafe.Agent.Core.Shell;

public static class ShellExitCodes
{
    public const int WebViewBrowserFailed = 3;
    public const uint LogoffInProgress = 0xC000026B;
}
