/*
 * Converts Word, Excel and PowerPoint files to PDF with LibreOffice in headless mode, the request's
 * options passed as its PDF export filter settings, and stages the PDF as a new job. A request is
 * checked first (TryParseRequest); the file is then checked for its size and, being a zip, for the
 * size its entries unpack to. Replies are the staged document or { ok:false, error, message }.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RaldaVio.PrintCore;

/// <summary>
/// TryParseRequest turns a message into an OfficeRequest, and FilterSettings later writes its
/// options into the converter's --convert-to argument. ConvertFile runs the size checks first, then
/// looks for soffice. It converts inside a throwaway temp folder that holds its own LibreOffice
/// profile and passes the resulting PDF to PrintActions.Stage. An unpack overflow, a missing
/// converter, a timeout or a missing output comes back as a refusal object instead of an exception.
/// The finally block deletes the temp folder on every way out.
/// </summary>
public static class OfficeConvert
{
    public static readonly string[] Extensions = { ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx" };

    /// <summary>Entries of an Office zip may unpack to at most this many times the file limit.</summary>
    const int MaxUnpackRatio = 10;

    /// <summary>
    /// The path is trimmed of spaces and quotes first, so a quoted "Report.DOCX" matches ".docx".
    /// </summary>
    public static bool NeedsConversion(string path) =>
        Extensions.Contains(Path.GetExtension(path.Trim().Trim('"')).ToLowerInvariant());

    /// <summary>
    /// The code goes in error and the text in message, the other way round from the fields
    /// PrintActions.Error uses.
    /// </summary>
    static object Refuse(string code, string message) => new { ok = false, error = code, message };

    public static bool TryParseRequest(JsonElement request, out OfficeRequest? office, out object? error)
    {
        office = null;
        error = null;
        try
        {
            // An absent or null engine means auto. Any value other than auto or libreoffice is
            // refused.
            var engine = request.TryGetProperty("engine", out var e) ? e.GetString() ?? "auto" : "auto";
            if (engine is not ("auto" or "libreoffice")) throw new FormatException("engine");
            var requestId = request.TryGetProperty("requestId", out var id) ? id.GetString() : null;
            // requestId may be absent or null, but one longer than 64 characters is refused.
            if (requestId is { Length: > 64 }) throw new FormatException("requestId");
            var options = new OfficeOptions();
            // A null options value counts as absent, and every option then stays null, so no
            // filter setting is sent.
            if (request.TryGetProperty("options", out var o) && o.ValueKind != JsonValueKind.Null)
            {
                if (o.ValueKind != JsonValueKind.Object) throw new FormatException("options");
                // GetBoolean, GetString and GetInt32 throw InvalidOperationException on a wrong
                // JSON kind, and GetInt32 throws FormatException on a number that is not an Int32.
                // The catch turns both into bad_request.
                bool? Flag(string name) => o.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null ? v.GetBoolean() : null;
                // An out-of-range value throws FormatException carrying the option's name. For
                // example, quality 101 gives the message "Opção de conversão inválida: quality."
                int? Whole(string name, int min, int max) => o.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null
                    ? v.GetInt32() is var n && n >= min && n <= max ? n : throw new FormatException(name) : null;
                options.PageRange = o.TryGetProperty("pageRange", out var range) && range.ValueKind != JsonValueKind.Null ? range.GetString() : null;
                // Accepts page numbers or ranges separated by commas or semicolons, and a range
                // may be open-ended: "1-3, 5; 7-" passes, while "-3" or "a" is refused.
                if (options.PageRange is not null && !Regex.IsMatch(options.PageRange, @"^\s*\d+(\s*-\s*\d*)?(\s*[,;]\s*\d+(\s*-\s*\d*)?)*\s*$"))
                    throw new FormatException("pageRange");
                options.Landscape = Flag("landscape");
                options.SinglePageSheets = Flag("singlePageSheets");
                options.ExportFormFields = Flag("exportFormFields");
                options.PdfA = Whole("pdfA", 1, 3);
                options.PdfUa = Flag("pdfUa");
                options.Lossless = Flag("lossless");
                options.Quality = Whole("quality", 1, 100);
                options.ReduceImageResolution = Flag("reduceImageResolution");
                options.MaxImageResolution = Whole("maxImageResolution", 75, 1200);
            }
            office = new OfficeRequest(engine, requestId, options);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException)
        {
            error = Refuse("bad_request", "Opção de conversão inválida: " + ex.Message + ".");
            return false;
        }
    }

    /// <summary>The export filter settings, in the JSON form LibreOffice takes after the filter name.</summary>
    static string FilterSettings(OfficeOptions options)
    {
        var settings = new Dictionary<string, object>();
        // Null options are skipped, so only the options that were set reach LibreOffice. Flags
        // become the strings "true" or "false" and numbers are written with ToString, so Quality
        // 90 gives {"Quality":{"type":"long","value":"90"}}.
        void Add(string name, string type, object? value) { if (value is not null) settings[name] = new { type, value = value is bool flag ? (object)(flag ? "true" : "false") : value.ToString()! }; }
        Add("PageRange", "string", options.PageRange);
        Add("SinglePageSheets", "boolean", options.SinglePageSheets);
        Add("ExportFormFields", "boolean", options.ExportFormFields);
        Add("SelectPdfVersion", "long", options.PdfA);
        Add("PDFUACompliance", "boolean", options.PdfUa);
        Add("UseLosslessCompression", "boolean", options.Lossless);
        Add("Quality", "long", options.Quality);
        Add("ReduceImageResolution", "boolean", options.ReduceImageResolution);
        Add("MaxImageResolution", "long", options.MaxImageResolution);
        return JsonSerializer.Serialize(settings);
    }

    static string? FindConverter()
    {
        // A configured converter path overrides the search entirely. If that file does not exist,
        // the result is null even when soffice is on PATH.
        if (TestOverrides.Get("RALDAVIO_OFFICE_CONVERTER") is { } configured) return File.Exists(configured) ? configured : null;
        var folders = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Append(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LibreOffice", "program"));
        // Each PATH folder is tried in order, then the LibreOffice folder under Program Files.
        // Within each folder soffice is tried before soffice.exe, and the first file that exists
        // wins.
        return folders.SelectMany(folder => new[] { Path.Combine(folder, "soffice"), Path.Combine(folder, "soffice.exe") }).FirstOrDefault(File.Exists);
    }

    public static object ConvertFile(string path, string jobsRoot, long maxBytes, int timeoutMs, OfficeRequest office)
    {
        // The folder name is unique per call; it holds both the converter profile and the output
        // PDF.
        var work = Path.Combine(Path.GetTempPath(), "raldavio-office-" + Guid.NewGuid().ToString("N"));
        try
        {
            if (!File.Exists(path)) return Refuse("missing_document", "Nenhum arquivo para converter. Abra o documento de novo.");
            if (new FileInfo(path).Length > maxBytes) return Refuse("file_too_large", "O arquivo passa do limite para conversão.");
            // The unpack ceiling is ten times the file limit. With the 20 MiB limit
            // ConvertStagedOffice passes, that is 200 MiB.
            CheckUnpackedSize(path, maxBytes * MaxUnpackRatio);
            // The size checks run before the converter lookup, so an oversized file is refused
            // even where LibreOffice is absent.
            var converter = FindConverter() ?? throw new SandboxUnavailableException("LibreOffice não encontrado.");

            Directory.CreateDirectory(work);
            // The extension picks the export filter: spreadsheets use calc and presentations use
            // impress. .doc, .docx and any other extension fall back to writer.
            var filter = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".xls" or ".xlsx" => "calc_pdf_Export",
                ".ppt" or ".pptx" => "impress_pdf_Export",
                _ => "writer_pdf_Export",
            };
            var start = new ProcessStartInfo(converter) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // The UserInstallation file URI gives each run a fresh profile inside the work folder,
            // deleted with it. ArgumentList passes each item as one argument, so spaces in the
            // path or the filter JSON need no quoting.
            foreach (var argument in new[] { "--headless", "--norestore", "-env:UserInstallation=" + new Uri(Path.Combine(work, "profile")).AbsoluteUri,
                         "--convert-to", "pdf:" + filter + ":" + FilterSettings(office.Options), "--outdir", work, Path.GetFullPath(path) })
                start.ArgumentList.Add(argument);
            Process process;
            try { process = Process.Start(start)!; }
            catch (System.ComponentModel.Win32Exception ex) { throw new SandboxUnavailableException(ex.Message); }
            using (process)
            {
                // The redirected output is drained and discarded, so the converter cannot block on
                // a full pipe while WaitForExit is waiting.
                process.OutputDataReceived += (_, _) => { };
                process.ErrorDataReceived += (_, _) => { };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // The wait is bounded by timeoutMs, which is 90000 ms from ConvertStagedOffice.
                // When it runs out, the process is killed and a timeout refusal is returned.
                if (!process.WaitForExit(timeoutMs))
                {
                    try { process.Kill(); } catch { }
                    return Refuse("timeout", "A conversão demorou demais.");
                }
            }
            // The converter names its output after the input's base name. Success is judged by
            // that file existing with a non-zero length.
            var pdf = Path.Combine(work, Path.GetFileNameWithoutExtension(path) + ".pdf");
            if (!File.Exists(pdf) || new FileInfo(pdf).Length == 0) return Refuse("conversion_failed", "Não foi possível converter o documento.");
            using var stream = File.OpenRead(pdf);
            // The PDF is staged as a new job with no sourcePath, and the reply is that job's
            // staged reply.
            return PrintActions.Stage(jobsRoot, Path.GetFileName(pdf), null, stream);
        }
        catch (UncompressedLimitException ex) { return Refuse("uncompressed_too_large", ex.Message); }
        catch (SandboxUnavailableException ex) { return Refuse("converter_unavailable", ex.Message); }
        finally
        {
            try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch { }
        }
    }

    /// <summary>An Office file that is a zip is refused when its entries unpack past the limit.</summary>
    static void CheckUnpackedSize(string path, long limit)
    {
        ZipArchive archive;
        // An InvalidDataException here means the file is not a zip, as with the older binary
        // formats, and the unpack check is skipped.
        try { archive = ZipFile.OpenRead(path); }
        catch (InvalidDataException) { return; }
        using (archive)
        {
            // The sum uses each entry's declared uncompressed Length from the zip directory; no
            // entry data is inflated.
            if (archive.Entries.Sum(entry => entry.Length) > limit)
                throw new UncompressedLimitException("O documento descompactado passa do limite.");
        }
    }
}
