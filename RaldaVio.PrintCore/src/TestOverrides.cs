/*
 * Settings read from the environment, so a test run or a stand-in host can point the core at its own
 * folders and engine instead of the user's.
 */
namespace RaldaVio.PrintCore;

public static class TestOverrides
{
    /// <summary>The environment value of <paramref name="name"/>, or null when it is not set.</summary>
    public static string? Get(string name) => Environment.GetEnvironmentVariable(name);

    /// <summary>
    /// Removes WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS from this process (a debugger port or a
    /// disabled sandbox must not reach the user's page) unless RALDAVIO_PRINT_ALLOW_WEBVIEW_ARGS is
    /// "1"; true when it removed a value.
    /// </summary>
    public static bool ScrubWebViewEnvironment()
    {
        if (Get("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") is null || Get("RALDAVIO_PRINT_ALLOW_WEBVIEW_ARGS") == "1") return false;
        Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", null);
        return true;
    }
}
