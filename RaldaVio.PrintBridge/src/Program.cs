/*
 * Runs either as a one-shot command-line installer or as a native-messaging host. Flags found
 * anywhere in the arguments select install, status or uninstall. Without them, one message is read
 * from standard input, routed by its action field, and answered on standard output. Exit code 1
 * means an exception was caught and reported as a bridge_error reply.
 */
using System.Text.Json;
using RaldaVio.PrintCore;

/// <summary>
/// Native-messaging entry point, started by Chrome.
///   RaldaVio.PrintBridge.exe --install --extension-id &lt;32-char-id&gt;   register the host once
///   RaldaVio.PrintBridge.exe --status                                   show the registration state
///   RaldaVio.PrintBridge.exe --uninstall                                remove it
///   RaldaVio.PrintBridge.exe &lt;extension-origin&gt; ...                     Chrome's own invocation
/// </summary>
static class Program
{
    public static int Main(string[] args)
    {
        // Each flag is matched as a whole argument anywhere in args, ignoring case; when several
        // are given, --install wins over --status, which wins over --uninstall.
        if (args.Contains("--install", StringComparer.OrdinalIgnoreCase))
            return Install(args);
        if (args.Contains("--status", StringComparer.OrdinalIgnoreCase))
            return Status();
        if (args.Contains("--uninstall", StringComparer.OrdinalIgnoreCase))
            return BridgeInstall.Uninstall(Console.Out);

        try
        {
            using var input = Console.OpenStandardInput();
            using var output = Console.OpenStandardOutput();

            var message = NativeMessaging.Read(input);
            // When Read yields null, nothing is written and the exit code is still 0.
            if (message is null)
                return 0;

            // A missing action gives null and falls through to Handle; an action that is neither a
            // JSON string nor null makes GetString throw, ending in the bridge_error reply.
            var action = message.Value.TryGetProperty("action", out var a) ? a.GetString() : null;

            // staging a large document: split, so no single frame outgrows Chrome's 1 MiB limit
            object reply = action == "stage_document_begin"
                ? PrintActions.StageDocumentSegmented(input, message.Value)
                : PrintActions.Handle(message.Value);

            NativeMessaging.Write(output, reply);
            return 0;
        }
        catch (Exception ex)
        {
            // Standard output is reopened because the stream from the try block is already
            // disposed here.
            try { NativeMessaging.Write(Console.OpenStandardOutput(), new { ok = false, error = "bridge_error", detail = ex.Message }); }
            catch { /* stdout already gone — nothing useful to add */ }
            return 1;
        }
    }

    static int Status()
    {
        BridgeInstall.Status(Console.Out, Environment.ProcessPath);
        Console.WriteLine("Smart App Control: " + PrintActions.DescribeSmartAppControl());
        return 0;
    }

    static int Install(string[] args)
    {
        // For --install --extension-id abc this yields abc; a missing flag or value yields an
        // empty string, passed on unchanged.
        var id = args.SkipWhile(a => !a.Equals("--extension-id", StringComparison.OrdinalIgnoreCase))
                     .Skip(1).FirstOrDefault() ?? "";

        var result = BridgeInstall.Install(id, Environment.ProcessPath, Console.Error);
        // A non-zero result becomes the exit code and skips the success message and the warning.
        if (result != 0) return result;

        Console.WriteLine("Ponte de impressão instalada.");

        // warn while the bridge is being installed, when the user can still act on it
        if (PrintActions.DescribeSmartAppControl().StartsWith("LIGADO", StringComparison.Ordinal))
            Console.WriteLine("AVISO: o Smart App Control do Windows 11 está ligado e vai bloquear esta ponte enquanto ela não tiver " +
                              "assinatura digital. Veja o passo a passo na Central de Impressão ou rode com --status.");

        return 0;
    }
}
