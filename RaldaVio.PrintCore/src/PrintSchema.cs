/*
 * Fetches a printer driver's PrintCapabilities XML through the PrintTicket provider and turns it
 * into trays, quality levels, media types and duplex options. ReadXml runs ReadXmlCore on a
 * background thread and waits a bounded time, while ReadXmlCore opens a provider, has it write
 * into an in-memory COM stream and decodes the bytes as UTF-8. Parse loads that text, looks up
 * top-level Feature elements by the local part of their name and builds plain records, falling
 * back to an unavailable result on any failure. QualityTier, FullTrayName and DecideDuplex then
 * use parsed data to bucket quality options, complete truncated tray names and settle two-sided
 * printing. ToResponse and Unavailable shape the answers sent back, both tagged with Source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace RaldaVio.PrintCore;

/// <summary>
/// Driver truth about a printer's paper feeds, photo qualities and duplex, read from the
/// PrintTicket provider (prntvpt: PTOpenProvider/PTGetPrintCapabilities).
/// </summary>
public static class PrintSchema
{
    /// <summary>
    /// Stamped into both response shapes and used as the whole Source of the one-sided duplex
    /// decision.
    /// </summary>
    public const string Source = "print-capabilities";
    public const int ReadTimeoutMs = 5000;
    /// <summary>
    /// Parse rejects longer text outright; this is a character count, separate from the
    /// 12,000,000-byte limit in ReadXmlCore.
    /// </summary>
    private const int MaxXmlChars = 4000000;

    /// <summary>Below this many characters a tray-name prefix is ignored - two letters must not complete anything.</summary>
    private const int MinCharsToCompleteTray = 20;

    /// <summary>
    /// Every import returns an HRESULT; ReadXmlCore treats any nonzero value as failure.
    /// </summary>
    [DllImport("prntvpt.dll", CharSet = CharSet.Unicode)]
    private static extern int PTOpenProvider(string printerName, uint version, out nint provider);
    [DllImport("prntvpt.dll")]
    private static extern int PTGetPrintCapabilities(nint provider, IStream? printTicket, IStream capabilities, out nint errorMessage);
    [DllImport("prntvpt.dll")]
    private static extern int PTCloseProvider(nint provider);
    [DllImport("prntvpt.dll")]
    private static extern int PTReleaseMemory(nint buffer);
    [DllImport("ole32.dll")]
    private static extern int CreateStreamOnHGlobal(nint hGlobal, bool deleteOnRelease, out IStream stream);

    /// <summary>Reads the driver's fresh PrintCapabilities XML on a worker thread, bounded by a timeout (a physical spooler can hang).</summary>
    public static string? ReadXml(string printer, int timeoutMs = ReadTimeoutMs)
        => ReadXml(printer, timeoutMs, out _);

    /// <summary>Same read, with a reason on failure ("timeout", "error" or "empty") so the service can log why a probe failed.</summary>
    public static string? ReadXml(string printer, int timeoutMs, out string? reason)
    {
        // Both locals are written by the worker and only read after Join reports that it finished.
        string? xml = null;
        var failed = false;
        var worker = new Thread(() =>
        {
            try { xml = ReadXmlCore(printer); } catch { failed = true; }
        })
        { IsBackground = true, Name = "print-schema-read" };
        worker.Start();
        // The wait never drops below 500 ms (timeoutMs 100 still waits 500); on timeout the thread
        // is left running, and as a background thread it does not keep the process alive.
        if (!worker.Join(Math.Max(500, timeoutMs)))
        {
            reason = "timeout";
            return null;
        }
        // Only an exception sets this; a null return from ReadXmlCore, such as a failed HRESULT,
        // is reported as "empty" instead.
        if (failed)
        {
            reason = "error";
            return null;
        }
        if (string.IsNullOrWhiteSpace(xml))
        {
            reason = "empty";
            return null;
        }
        // Success is marked with an empty string, not null.
        reason = "";
        return xml;
    }

    private static string? ReadXmlCore(string printer)
    {
        // The provider must have both a zero HRESULT and a nonzero handle before it is used.
        if (PTOpenProvider(printer, 1, out var provider) != 0 || provider == 0) return null;
        try
        {
            // A zero handle makes the stream allocate its own memory, and deleteOnRelease frees it
            // when the stream is released in the finally below.
            if (CreateStreamOnHGlobal(0, true, out var stream) != 0) return null;
            try
            {
                var hr = PTGetPrintCapabilities(provider, null, stream, out var errorMessage);
                // The error text is freed whenever the provider returns one, before the HRESULT is
                // checked, so failures do not leak it.
                if (errorMessage != 0) PTReleaseMemory(errorMessage);
                if (hr != 0) return null;
                stream.Stat(out var stat, 1);
                var size = stat.cbSize;
                // Empty output and anything above 12,000,000 bytes are treated as no result.
                if (size <= 0 || size > 12_000_000) return null;
                // Writing leaves the position past the data, so it is moved back before the single
                // read of size bytes.
                stream.Seek(0, 0, (nint)0);
                var bytes = new byte[size];
                stream.Read(bytes, bytes.Length, (nint)0);
                // A leading byte-order mark is stripped so the XML reader starts at the
                // declaration.
                return Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
            }
            finally
            {
                Marshal.ReleaseComObject(stream);
            }
        }
        finally
        {
            // Runs after the stream's finally, so the stream is released before the provider is
            // closed.
            PTCloseProvider(provider);
        }
    }

    /// <summary>
    /// Scope is "page", "document" or "job", depending on which input-bin feature listed the tray.
    /// </summary>
    public sealed record BinInfo(string Key, string Name, string Scope);
    /// <summary>
    /// Tier is the QualityTier result: draft, normal, high or other.
    /// </summary>
    public sealed record QualityInfo(string Key, string Name, string Tier);
    public sealed record MediaInfo(string Key, string Name);
    /// <summary>
    /// Options hold local option names such as "TwoSidedLongEdge"; the flags are derived from them
    /// in Parse.
    /// </summary>
    public sealed record DuplexInfo(List<string> Options, bool Automatic, bool LongEdge, bool ShortEdge);
    public sealed record Parsed(bool Available, List<BinInfo> InputBins, List<QualityInfo> Quality, DuplexInfo Duplex, List<MediaInfo> MediaTypes);

    /// <summary>The driver's capabilities as a plain result - nothing here needs the system spool queue.</summary>
    public static Parsed Parse(string xml)
    {
        // Null, blank or oversized text gives the unavailable result without parsing.
        if (string.IsNullOrWhiteSpace(xml) || xml.Length > MaxXmlChars) return Empty();
        try
        {
            // DTDs are prohibited and no resolver is set, so a DOCTYPE throws and ends in the
            // catch below.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using var reader = XmlReader.Create(new StringReader(xml), settings);
            var doc = XDocument.Load(reader);
            var root = doc.Root;
            if (root is null) return Empty();

            // Only direct children of the root are searched, in any namespace, so nested features
            // are not seen.
            var features = root.Elements().Where(e => e.Name.LocalName == "Feature").ToList();
            if (features.Count == 0) return Empty();

            // Matching uses the local part of the name attribute, so "psk:PageInputBin" matches
            // "PageInputBin"; the first match wins.
            XElement? Find(string local) => features.FirstOrDefault(f => LocalName((string?)f.Attribute("name") ?? "") == local);

            var bins = new List<BinInfo>();
            // A tray listed under several of these features is added once per scope.
            var binFeatures = new (string Feature, string Scope)[] { ("PageInputBin", "page"), ("DocumentInputBin", "document"), ("JobInputBin", "job") };
            foreach (var (feature, scope) in binFeatures)
            {
                foreach (var option in Options(Find(feature)))
                {
                    var key = (string?)option.Attribute("name") ?? "";
                    var name = DisplayName(option);
                    // Trays need both a key and a display name, whereas quality and media fall
                    // back to the key's local part.
                    if (key.Length == 0 || name.Length == 0) continue;
                    bins.Add(new BinInfo(key, name, scope));
                }
            }

            var quality = new List<QualityInfo>();
            foreach (var option in Options(Find("PageOutputQuality")))
            {
                var key = (string?)option.Attribute("name") ?? "";
                if (key.Length == 0) continue;
                var name = DisplayName(option);
                // With no display name, key "psk:Draft" is shown as "Draft".
                if (name.Length == 0) name = LocalName(key);
                quality.Add(new QualityInfo(key, name, QualityTier(key, name)));
            }

            var mediaTypes = new List<MediaInfo>();
            foreach (var option in Options(Find("PageMediaType")))
            {
                var key = (string?)option.Attribute("name") ?? "";
                if (key.Length == 0) continue;
                var name = DisplayName(option);
                mediaTypes.Add(new MediaInfo(key, name.Length > 0 ? name : LocalName(key)));
            }

            // DocumentDuplex is used only when the contiguous job feature is missing altogether,
            // not when it has no options.
            var duplexFeature = Find("JobDuplexAllDocumentsContiguously") ?? Find("DocumentDuplex");
            var duplexOptions = Options(duplexFeature).Select(option => LocalName((string?)option.Attribute("name"))).Where(name => name.Length > 0).ToList();
            // Automatic is true for any option starting with "TwoSided", e.g. ["OneSided",
            // "TwoSidedShortEdge"] gives Automatic and ShortEdge true, LongEdge false.
            var duplex = new DuplexInfo(
                duplexOptions,
                duplexOptions.Any(name => name.StartsWith("TwoSided", StringComparison.Ordinal)),
                duplexOptions.Contains("TwoSidedLongEdge"),
                duplexOptions.Contains("TwoSidedShortEdge"));

            // Available is true once any Feature exists, even if every list is empty.
            return new Parsed(true, bins, quality, duplex, mediaTypes);
        }
        catch
        {
            // Malformed XML or any other exception yields the unavailable result.
            return Empty();
        }
    }

    /// <summary>
    /// Fresh lists on each call, so no two results share a collection.
    /// </summary>
    private static Parsed Empty() => new(false, new List<BinInfo>(), new List<QualityInfo>(), new DuplexInfo(new List<string>(), false, false, false), new List<MediaInfo>());

    /// <summary>The portion of a qualified PrintTicket name after its first colon ("psk:ROTATED90" -> "ROTATED90", a plain name unchanged).</summary>
    private static string LocalName(string? qualified)
    {
        if (string.IsNullOrEmpty(qualified)) return "";
        var colon = qualified.IndexOf(':');
        // Only the first colon splits: "a:b:c" becomes "b:c".
        return colon < 0 ? qualified : qualified[(colon + 1)..];
    }

    internal static List<XElement> Options(XElement? feature) =>
        feature is null ? new() : feature.Elements().Where(e => e.Name.LocalName == "Option").ToList();

    /// <summary>A feature option's human name - empty when the driver reports none.</summary>
    private static string DisplayName(XElement option)
    {
        // Takes the first Property whose name ends in DisplayName, then the text of its first
        // Value child; either missing gives an empty name.
        var value = option.Elements()
            .FirstOrDefault(e => e.Name.LocalName == "Property" && LocalName((string?)e.Attribute("name")) == "DisplayName")
            ?.Elements()
            .FirstOrDefault(e => e.Name.LocalName == "Value")
            ?.Value;
        return value?.Trim() ?? "";
    }

    // Marketing labels that belong to no tier - checked before the prefixes.
    private static readonly string[] OtherMarkers = { "vivid", "custom", "personaliz", "advanced", "definic" };
    /// <summary>
    /// Entries are compared with Squash output, so they are written lowercase and without spaces or
    /// accents; the three lists are prefix matches.
    /// </summary>
    private static readonly string[] DraftPrefixes = { "draft", "rascunho", "fast", "rapid", "econom" };
    private static readonly string[] NormalPrefixes = { "standard", "normal", "padrao", "textimage", "textandimage", "textoeimagem", "textoimagem" };
    private static readonly string[] HighPrefixes = { "high", "alta", "alto", "photo", "foto", "best", "melhor" };

    /// <summary>draft | normal | high | other - the service buckets its profiles by this, so "other" is the contract that keeps marketing labels out.</summary>
    public static string QualityTier(string key, string name)
    {
        var keyNorm = Squash(LocalName(key));
        var nameNorm = Squash(name);
        // Markers match anywhere in key or name and win over the prefixes: "Photo Vivid" is other,
        // not high.
        if (OtherMarkers.Any(marker => keyNorm.Contains(marker) || nameNorm.Contains(marker))) return "other";
        // The key decides before the name: key "psk:Draft" named "Foto" is draft; no match in
        // either gives other.
        return ClassifyQuality(keyNorm) ?? ClassifyQuality(nameNorm) ?? "other";
    }

    private static string? ClassifyQuality(string normalized)
    {
        if (normalized.Length == 0) return null;
        // "text" and "texto" count as draft only as whole words; "textimage" fails here and lands
        // in normal.
        if (normalized is "text" or "texto" || DraftPrefixes.Any(prefix => normalized.StartsWith(prefix, StringComparison.Ordinal))) return "draft";
        if (NormalPrefixes.Any(prefix => normalized.StartsWith(prefix, StringComparison.Ordinal))) return "normal";
        // Draft is tested before high, so "fastphoto" is draft.
        if (HighPrefixes.Any(prefix => normalized.StartsWith(prefix, StringComparison.Ordinal))) return "high";
        return null;
    }

    /// <summary>Strips non-letters/digits, lower-cases and removes accents - so "Foto de Alta Qualidade", "Foto de alta qualidade" and "FotoDeAltaQualidade" all become "fotodealtaqualidade".</summary>
    private static string Squash(string text)
    {
        var builder = new StringBuilder();
        // FormD splits accented letters into base letter plus combining mark, and the mark is
        // dropped: "Padrão" becomes "padrao".
        foreach (var ch in text.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsLetterOrDigit(ch)) builder.Append(char.ToLowerInvariant(ch));
        }
        return builder.ToString();
    }

    /// <summary>Lower-cases and removes accents, keeps punctuation and collapses whitespace runs to one space: "Manual  (1st)" -> "manual (1st)".</summary>
    private static string Spaced(string text)
    {
        var builder = new StringBuilder();
        foreach (var ch in text.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            // Punctuation survives here, unlike in Squash, so brackets in tray names still have to
            // match.
            builder.Append(char.IsWhiteSpace(ch) ? ' ' : char.ToLowerInvariant(ch));
        }
        // Splitting with empty entries removed and rejoining collapses inner runs and trims both
        // ends.
        return string.Join(' ', builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// The driver's full name for a tray that was reported only as a prefix ("Manual (1s" of
    /// "Manual (1st Page)") - or null when the match is not unique.
    /// </summary>
    public static string? FullTrayName(string dcName, IEnumerable<string> schemaNames)
    {
        var prefix = Spaced(dcName);
        // A prefix of 19 characters after normalisation returns null without looking at any name.
        if (prefix.Length < MinCharsToCompleteTray) return null;
        // A name equal to the prefix does not count, names differing only in case, accents or
        // spacing count once, and the first such name is returned trimmed.
        var matches = schemaNames
            .Select(name => (Name: name.Trim(), Spaced: Spaced(name)))
            .Where(item => item.Spaced.Length > prefix.Length && item.Spaced.StartsWith(prefix, StringComparison.Ordinal))
            .DistinctBy(item => item.Spaced)
            .ToList();
        return matches.Count == 1 ? matches[0].Name : null;
    }

    /// <summary>
    /// Rejected marks a declared duplex that the probe turned down; Reason is set only for a
    /// one-sided schema, and Source lists what decided.
    /// </summary>
    public readonly record struct DuplexDecision(bool Duplex, bool Rejected, string? Reason, string Source);

    /// <summary>
    /// Unavailable schema, declared duplex and a probe answering null gives Duplex true with Source
    /// "device-capabilities"; an available two-sided schema with the probe answering false gives
    /// Rejected with Source "print-capabilities+driver-probe".
    /// </summary>
    public static DuplexDecision DecideDuplex(Parsed schema, bool declared, Func<bool?> probe)
    {
        // Driver truth is final: a one-sided schema is never overridden.
        if (schema.Available && !schema.Duplex.Automatic) return new DuplexDecision(false, false, "schema_one_sided", Source);
        var sources = schema.Available ? "print-capabilities+" : "";
        // The probe is never called when the device does not declare duplex.
        if (!declared) return new DuplexDecision(false, false, null, sources + "device-capabilities");
        var ticket = SafePrintTicketProbe(probe);
        if (ticket is null) return new DuplexDecision(true, false, null, sources + "device-capabilities");
        if (ticket == false) return new DuplexDecision(false, true, null, sources + "driver-probe");
        return new DuplexDecision(true, false, null, sources + "driver-probe");
    }

    /// <summary>
    /// External probe closure. An exception must not abort the enclosing
    /// update job - it is "unknown", keeping the declared face (already duplex here).
    /// </summary>
    private static bool? SafePrintTicketProbe(Func<bool?> probe)
    {
        // Any exception becomes null, which DecideDuplex treats like a probe with no answer.
        try { return probe(); }
        catch { return null; }
    }

    /// <summary>
    /// Lists are copied to arrays and properties renamed to lower camel case for the response.
    /// </summary>
    public static object ToResponse(Parsed parsed) => new
    {
        available = parsed.Available,
        inputBins = parsed.InputBins.Select(bin => new { key = bin.Key, name = bin.Name, scope = bin.Scope }).ToArray(),
        quality = parsed.Quality.Select(item => new { key = item.Key, name = item.Name, tier = item.Tier }).ToArray(),
        duplex = new
        {
            options = parsed.Duplex.Options.ToArray(),
            automatic = parsed.Duplex.Automatic,
            longEdge = parsed.Duplex.LongEdge,
            shortEdge = parsed.Duplex.ShortEdge
        },
        mediaTypes = parsed.MediaTypes.Select(item => new { key = item.Key, name = item.Name }).ToArray(),
        source = Source
    };

    /// <summary>
    /// Shape for a failed read, typically carrying a reason such as "timeout" from ReadXml.
    /// </summary>
    public static object Unavailable(string reason) => new { available = false, reason, source = Source };
}
