/*
 * Stores named DEVMODE captures for each printer as a pair of files: key.bin holds the raw bytes
 * and key.json holds a DriverProfileInfo with the SHA-256 hash, sizes and display label. Save
 * checks the key and header, enforces the per-printer limit, then writes the pair. Load and List
 * hand back only pairs whose metadata names the requested key and printer and whose bytes still
 * match the recorded hash. IsStale, Summary and ToPayload shape a stored profile for the caller's
 * response.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RaldaVio.PrintCore;

// The verified capture behind a saved pré-ajuste. "label" and "printer" are
// display text only.
public sealed record DriverProfileInfo(
    string Key,
    string Label,
    string Printer,
    DateTime CapturedAtUtc,
    string Hash,
    int Size,
    int DriverExtra,
    string Source);

// Pré-ajustes: the driver's own DEVMODE, stored per printer next to the bridge.
public static class DriverProfiles
{
    public const string Capability = "driver_profiles_v1";
    /// <summary>
    /// Counted as .bin files in a printer's folder; Save refuses a new key beyond it, and List
    /// returns at most this many.
    /// </summary>
    public const int MaxPerPrinter = 32;
    // Smallest dmSize accepted as a DEVMODE.
    const int MinPublicSize = 156, MaxDevmodeBytes = 65_536, LabelMax = 48, KeyMax = 48;

    // User-scoped store. Saves write the bin before the json, so a lister
    // never names a key whose bytes are not there yet.
    public static string Root => TestOverrides.Get("RALDAVIO_DRIVER_PROFILES_ROOT")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RaldaVio", "PrintBridge", "driver-profiles");

    // Keys travel the frontend -> bridge boundary on the command line; a site
    // profile is a label and never this.
    public static bool ValidKey(string? key) =>
        key is { Length: > 0 and <= KeyMax } && key.All(ch => ch is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-');

    public static (int Size, int DriverExtra)? Header(byte[]? devmode)
    {
        // Fewer than 72 bytes cannot hold the two size fields, and buffers over 65,536 bytes are
        // refused outright.
        if (devmode is not { Length: >= 72 } || devmode.Length > MaxDevmodeBytes) return null;
        int size = BitConverter.ToUInt16(devmode, 68), extra = BitConverter.ToUInt16(devmode, 70);
        // Reads dmSize at offset 68 and dmDriverExtra at offset 70 as unsigned 16-bit values. The
        // buffer must be exactly their sum: dmSize 220 with dmDriverExtra 1000 needs 1220 bytes,
        // so a 1219- or 1221-byte buffer yields null.
        return size >= MinPublicSize && devmode.Length == size + extra ? (size, extra) : null;
    }

    public static string Hash(byte[] devmode) => Convert.ToHexString(SHA256.HashData(devmode)).ToLowerInvariant();

    // One folder per printer, named by a hash of its normalized name.
    static string PrinterFolder(string printer) =>
        Path.Combine(Root, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(printer.Trim().ToLowerInvariant())))[..16].ToLowerInvariant());

    public static DriverProfileInfo Save(string printer, string key, string? label, byte[] devmode, string source)
    {
        // Keys are 1 to 48 lowercase letters, digits or hyphens, so "front-a4" passes while
        // "Front_A4" or a path fragment never reaches a file name.
        if (!ValidKey(key)) throw new InvalidDataException("Pré-ajuste inválido para o perfil do driver.");
        // Refuse anything that does not carry a valid DEVMODE header.
        if (Header(devmode) is not { } header) throw new InvalidDataException("O driver devolveu configurações incompletas; nada foi salvo.");
        // The folder is named by the first 16 hex characters of the SHA-256 of the trimmed,
        // lowercased printer name, so " HP Front " and "hp front" share one folder.
        var folder = PrinterFolder(printer);
        Directory.CreateDirectory(folder);
        // Overwriting an existing key is allowed even at the limit; only a new key is counted
        // against it.
        if (!File.Exists(Path.Combine(folder, key + ".bin")) && Directory.GetFiles(folder, "*.bin").Length >= MaxPerPrinter)
            // Bounded, not evicting: silently dropping another site's pré-ajuste
            // is worse than a clear answer the operator can act on.
            throw new InvalidOperationException($"Limite de {MaxPerPrinter} perfis do driver nesta impressora. Remova um antes.");

        // Control characters are stripped, then the text is trimmed and cut to 48 characters; an
        // empty result displays the key instead.
        var display = new string((label ?? "").Where(ch => !char.IsControl(ch)).ToArray()).Trim();
        if (display.Length > LabelMax) display = display[..LabelMax];
        // Any source other than "dialog" is recorded as "preferences".
        var info = new DriverProfileInfo(key, display.Length > 0 ? display : key, printer,
            DateTime.UtcNow, Hash(devmode), header.Size, header.DriverExtra,
            source == "dialog" ? "dialog" : "preferences");

        File.WriteAllBytes(Path.Combine(folder, key + ".bin"), devmode);
        File.WriteAllText(Path.Combine(folder, key + ".json"), JsonSerializer.Serialize(info), new UTF8Encoding(false));
        return info;
    }

    public static byte[]? Load(string printer, string key)
    {
        // Four checks must all pass: the json parses and names this key and printer, the bin
        // exists, its header is valid, and its hash matches the recorded one.
        if (Info(printer, key) is not { } info) return null;
        var file = Path.Combine(PrinterFolder(printer), key + ".bin");
        if (!File.Exists(file)) return null;
        var bytes = File.ReadAllBytes(file);
        // A bin that lost its header or no longer matches its metadata is not a profile.
        return Header(bytes) is not null && Hash(bytes) == info.Hash ? bytes : null;
    }

    public static DriverProfileInfo? Info(string printer, string key)
    {
        if (!ValidKey(key)) return null;
        var path = Path.Combine(PrinterFolder(printer), key + ".json");
        if (!File.Exists(path)) return null;
        try
        {
            var info = JsonSerializer.Deserialize<DriverProfileInfo>(File.ReadAllText(path, Encoding.UTF8));
            // A json moved to another key or another printer's folder is rejected. The printer
            // name is compared case-insensitively. Parse failures also return null.
            return info is not null && info.Key == key && string.Equals(info.Printer, printer, StringComparison.OrdinalIgnoreCase) ? info : null;
        }
        catch { return null; }
    }

    // Only complete pairs are listed: the same rule Load applies.
    public static List<DriverProfileInfo> List(string printer)
    {
        var folder = PrinterFolder(printer);
        if (!Directory.Exists(folder)) return [];
        // Each key is checked through Load before its metadata is read. The results are sorted
        // ordinally and capped at MaxPerPrinter.
        return Directory.GetFiles(folder, "*.json")
            .Select(path => Path.GetFileNameWithoutExtension(path))
            .Select(key => Load(printer, key) is null ? null : Info(printer, key))
            .OfType<DriverProfileInfo>()
            .OrderBy(info => info.Key, StringComparer.Ordinal)
            .Take(MaxPerPrinter).ToList();
    }

    // Removes both files of the key, so a half-written pair can be cleared too.
    public static bool Delete(string printer, string key)
    {
        if (!ValidKey(key)) return false;
        var folder = PrinterFolder(printer);
        var deleted = false;
        foreach (var suffix in new[] { ".bin", ".json" })
        {
            var file = Path.Combine(folder, key + suffix);
            // Returns true when either file existed; an invalid key, or one with neither file,
            // gives false.
            if (File.Exists(file)) { File.Delete(file); deleted = true; }
        }
        return deleted;
    }

    // A live DEVMODE whose size differs from the one this profile was captured against.
    public static bool IsStale(DriverProfileInfo info, int? liveDevmodeSize) =>
        liveDevmodeSize is { } size && size != info.Size + info.DriverExtra;

    // A readable digest of the profile's settings: paper, media type, color and duplex.
    public static object? Summary(byte[] devmode, Func<uint, string?> mediaName)
    {
        // When DriverSettings cannot read the bytes, every field comes out null. mediaName is
        // called only when a media type is present.
        var state = DriverSettings.Read(devmode);
        var paper = state is null ? null : DriverSettings.Paper(state);
        // Color and duplex values outside the known constants map to null.
        return new
        {
            paper = paper?.Name, mediaTypeId = state?.MediaType, mediaType = state?.MediaType is { } medium ? mediaName(medium) : null,
            color = state?.Color switch { (short)DriverSettings.Color.Mono => "grayscale", (short)DriverSettings.Color.Color => "color", _ => null },
            duplex = state?.Duplex switch { (short)DriverSettings.Duplex.Simplex => "none", (short)DriverSettings.Duplex.Long => "long", (short)DriverSettings.Duplex.Short => "short", _ => null },
        };
    }

    // Dates in round-trip ISO form; the hash shortened to 12 characters.
    public static object ToPayload(DriverProfileInfo info, bool stale, object? summary) => new
    {
        key = info.Key, label = info.Label, capturedAt = info.CapturedAtUtc.ToString("o"),
        hash = info.Hash[..12], source = info.Source, stale, summary,
    };
}
