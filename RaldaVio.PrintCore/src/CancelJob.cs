/*
 * Checks an extension request to cancel a Windows print spooler job, sends it to an injected
 * engine callback with a 20-second limit, and normalizes the engine's JSON reply. Handle calls
 * TryReadArgs, then runEngine, then Translate. Every failure path returns the shape built by Fail,
 * with ok false, a code and an error text. A success reply echoes the requested printer and job ID
 * and reports cancelled and found only when the engine's state is one of four known values.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace RaldaVio.PrintCore;

/// <summary>Cancelamento de um trabalho do Windows Print Spooler a pedido da extensão.</summary>
public static class CancelJob
{
    public const string Capability = "cancel_print_job_v1";

    /// <summary>
    /// Milliseconds, passed as the second argument to runEngine.
    /// </summary>
    public const int EngineTimeoutMs = 20000;

    private static readonly HashSet<string> States = new(StringComparer.Ordinal) { "deleted", "deleting", "still-present", "not-found" };
    /// <summary>
    /// Engine codes outside this set become CANCEL_FAILED, so the extension only ever sees these
    /// three.
    /// </summary>
    private static readonly HashSet<string> RefusalCodes = new(StringComparer.Ordinal) { "BAD_ARGS", "NOT_SUBMITTED_BY_BRIDGE", "CANCEL_FAILED" };

    public static object Fail(string code, string message) => new { ok = false, code, error = message };

    /// <summary>Valida o pedido da extensão: qual impressora e qual trabalho do Windows Print Spooler cancelar.</summary>
    public static bool TryReadArgs(JsonElement message, out string printer, out int spoolerJobId)
    {
        printer = "";
        spoolerJobId = 0;
        // message must be a JSON object, because TryGetProperty throws on other value kinds.
        if (message.TryGetProperty("printerName", out var name) && name.ValueKind == JsonValueKind.String)
            printer = name.GetString()?.Trim() ?? "";
        // A fractional or out-of-range number fails TryGetInt32, and a quoted number is not a
        // Number; either way the ID stays 0 and the request is rejected.
        if (message.TryGetProperty("spoolerJobId", out var id) && id.ValueKind == JsonValueKind.Number &&
            id.TryGetInt32(out var parsed))
            spoolerJobId = parsed;
        // Example: printer "  HP  " trims to "HP" (length 2) and with ID 17 passes; an empty name,
        // a name over 260 characters, or an ID of 0 or below fails.
        return printer.Length is > 0 and <= 260 && spoolerJobId > 0;
    }

    /// <summary>Entrega o pedido ao motor e traduz a devolutiva na forma que a extensão entende.</summary>
    public static object Handle(JsonElement message, Func<object, int, JsonElement> runEngine)
    {
        if (!TryReadArgs(message, out var printer, out var spoolerJobId))
            return Fail("BAD_ARGS", "Identificação do trabalho de impressão inválida.");

        JsonElement result;
        try
        {
            result = runEngine(new { action = "cancel_print_job", printer, spoolerJobId }, EngineTimeoutMs);
        }
        catch (TimeoutException)
        {
            // This handler comes before the general one; its text warns that the job may still be
            // queued, so resending blindly could print twice.
            return Fail("CANCEL_FAILED", "O cancelamento demorou mais que o esperado e foi interrompido. Confira a fila do Windows antes de reenviar para não imprimir em duplicidade.");
        }
        catch (Exception exception)
        {
            // Any other engine error sends its own message to the extension.
            return Fail("CANCEL_FAILED", exception.Message);
        }
        return Translate(result, printer, spoolerJobId);
    }

    public static object Translate(JsonElement result, string printer, int spoolerJobId)
    {
        if (result.ValueKind != JsonValueKind.Object)
            return Fail("CANCEL_FAILED", "Resposta inválida do motor de impressão.");

        var code = result.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() ?? "" : "";
        // Only an explicit false counts as a refusal; a missing or true ok goes on to the state
        // check.
        if (result.TryGetProperty("ok", out var okProp) && okProp.ValueKind == JsonValueKind.False)
        {
            var message = result.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                ? m.GetString() ?? ""
                : "";
            // A blank engine message is replaced with a generic text.
            return Fail(RefusalCodes.Contains(code) ? code : "CANCEL_FAILED",
                string.IsNullOrWhiteSpace(message) ? "Não foi possível cancelar o trabalho." : message);
        }

        var state = result.TryGetProperty("state", out var s) && s.ValueKind == JsonValueKind.String
            ? s.GetString() ?? ""
            : "";
        // Also rejects a missing or non-string state, which reads as empty.
        if (!States.Contains(state))
            return Fail("CANCEL_FAILED", "Resposta inesperada do motor de impressão.");

        var cancelled = result.TryGetProperty("cancelled", out var cp) && cp.ValueKind == JsonValueKind.True;
        var found = result.TryGetProperty("found", out var fp) && fp.ValueKind == JsonValueKind.True;
        // Example: state still-present with cancelled true gives cancelled false, and state
        // not-found with found true gives found false.
        cancelled = cancelled && (state == "deleted" || state == "deleting");
        found = found && state != "not-found";

        // printer and spoolerJobId come from the request, not from the engine reply.
        return new
        {
            ok = true,
            printer,
            spoolerJobId,
            cancelled,
            found,
            state
        };
    }
}
