/*
 * Decides, before a print job, whether the driver's live DEVMODE snapshot has drifted from a
 * baseline kept on disk, and whether to print with the saved settings, switch to the live ones, or
 * stop and ask. ReadRequest parses the client's message. Evaluate then loads the baseline for the
 * normalized source, compares it through DevmodeDrift and picks an outcome. The directory holds
 * the shared state: devmode.live, devmode.source and devmode.hash form the baseline that
 * WriteBaseline maintains, and devmode.bin receives the live bytes when the user adopts them.
 */
using System.Text.Json;

namespace RaldaVio.PrintCore;

public sealed record DriftRequest(bool CanAsk, string? Choice, string? LiveHash, string Source);
public sealed record DriftGateOutcome(bool Blocked, object? Response, byte[]? Devmode, object? Report, string? LiveHash);

public static class DriftGate
{
    public const string DefaultSource = "document-properties";
    private static readonly string[] Sources = { "document-properties", "printer-defaults" };

    /// <summary>
    /// Matches the trimmed text case-insensitively and returns the canonical spelling, so "
    /// Printer-Defaults " becomes "printer-defaults"; null, empty or unknown text falls back to
    /// DefaultSource.
    /// </summary>
    public static string NormalizeSource(string? source) =>
        Sources.FirstOrDefault(known => known.Equals(source?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? DefaultSource;

    // A request may ask about drift when it names a decision ("use-live" or
    // "keep-saved") or sends "driftAware": true. Clients that send only the
    // boolean keep reaching the conflict below; a named decision must carry the
    // snapshot hash it was made against.
    public static DriftRequest ReadRequest(JsonElement message)
    {
        // A property that is present but not a string, such as a number, reads as null instead of
        // throwing.
        string? Text(string name) => message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        // Only the two exact lowercase spellings count, so "Use-Live" is treated as no decision.
        var choice = Text("driftChoice") is "use-live" or "keep-saved" ? Text("driftChoice") : null;
        // driftAware counts only as the JSON literal true; the string "true" leaves CanAsk false.
        return new DriftRequest(
            choice is not null || (message.TryGetProperty("driftAware", out var aware) && aware.ValueKind is JsonValueKind.True),
            choice,
            Text("driftLiveHash"),
            NormalizeSource(Text("driftSource")));
    }

    public static string? WriteBaseline(string directory, byte[]? live, string source)
    {
        var hash = DevmodeDrift.ComputeHash(live);
        var encoding = new System.Text.UTF8Encoding(false);
        if (hash is null || live is null)
        {
            // No readable snapshot: clear the old baseline so nothing is
            // compared against a stale file.
            foreach (var file in new[] { "devmode.live", "devmode.source", "devmode.hash" })
            {
                // A failure on one file is swallowed so the remaining files are still attempted.
                try { File.Delete(Path.Combine(directory, file)); } catch { }
            }

            return null;
        }

        File.WriteAllBytes(Path.Combine(directory, "devmode.live"), live);
        File.WriteAllText(Path.Combine(directory, "devmode.source"), source, encoding);
        // The hash is written last, as the mark of a complete pair.
        File.WriteAllText(Path.Combine(directory, "devmode.hash"), hash, encoding);
        return hash;
    }

    static byte[]? ReadBaseline(string directory, string source)
    {
        var file = Path.Combine(directory, "devmode.live");
        var marker = Path.Combine(directory, "devmode.source");
        if (!File.Exists(file) || !File.Exists(marker)) return null;
        // The stored source must equal the requested one exactly after trimming, so a
        // printer-defaults baseline is never compared with a document-properties snapshot.
        if (!File.ReadAllText(marker, System.Text.Encoding.UTF8).Trim().Equals(source, StringComparison.Ordinal)) return null;
        return File.ReadAllBytes(file);
    }

    public static bool HasBaseline(string directory, string source) => ReadBaseline(directory, source) is not null;

    // The hash written alongside the last baseline. A missing seal, or one
    // that is not 64 characters long, reads as unknown (null).
    public static string? ReadCapturedHash(string directory)
    {
        var seal = Path.Combine(directory, "devmode.hash");
        if (!File.Exists(seal)) return null;
        var captured = File.ReadAllText(seal, System.Text.Encoding.UTF8).Trim();
        return captured.Length == 64 ? captured : null;
    }

    // Compares the stored baseline with the live snapshot and decides whether
    // the job prints, with which settings, or stops to ask the user.
    public static DriftGateOutcome Evaluate(byte[] saved, string directory, byte[]? live, string source, JsonElement message)
    {
        var request = ReadRequest(message);
        var baseline = ReadBaseline(directory, source);
        // Without a baseline for this source there is nothing to compare, so the job prints with
        // the saved settings and no report.
        if (baseline is null) return new(false, null, saved, null, null);

        var result = DevmodeDrift.Compare(baseline, live);
        object? payload = DevmodeDrift.ToPayload(result);
        // An unreadable comparison or a snapshot with no differences never blocks, but the report
        // is still returned.
        if (result.Status is DevmodeDriftStatus.Unreadable || result.Differences.Count == 0)
            return new(false, null, saved, payload, result.LiveHash);
        // A client that cannot answer a prompt prints with the saved settings even when drift
        // exists.
        if (!request.CanAsk) return new(false, null, saved, payload, result.LiveHash);

        // A choice must be about the snapshot it was read from.
        var choiceIsCurrent = request.Choice != null && result.LiveHash != null
            && string.Equals(request.LiveHash, result.LiveHash, StringComparison.OrdinalIgnoreCase);
        // This covers a missing choice, a request that sends only driftAware, and a choice sent
        // with an older or absent hash. Each gets DRIVER_DRIFT with the current hash, which the
        // client must echo in driftLiveHash with its decision.
        if (!choiceIsCurrent)
            return new(true, new { ok = false, code = "DRIVER_DRIFT", error = "O driver da impressora mudou.", driftReport = payload, devmodeHash = result.LiveHash }, saved, payload, result.LiveHash);

        // A current decision makes the live snapshot the new baseline; with
        // "use-live" it also replaces the saved settings and drives this job.
        WriteBaseline(directory, live, source);
        if (request.Choice == "use-live")
        {
            File.WriteAllBytes(Path.Combine(directory, "devmode.bin"), live!);
            return new(false, null, live, payload, result.LiveHash);
        }

        // With keep-saved, the baseline now follows the live snapshot, while the job and
        // devmode.bin keep the saved settings.
        return new(false, null, saved, payload, result.LiveHash);
    }
}
