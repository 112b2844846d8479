/*
 * The one dispatcher of the bridge and the app: each native message is routed by its "action" to the
 * core code that does the work, and that code's reply goes back unchanged. Documents are staged into
 * a job folder under JobsRootPath with a job.json (jobId, fileName, sourcePath, size, sha256) that
 * CompletedFolder and JobsPurge read. The print engine (printers, their DEVMODE and the spooler) is a
 * separate program reached by RunEngine: one JSON request on its standard input, one JSON reply on its
 * standard output; RALDAVIO_PRINT_ENGINE names it.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using RaldaVio.AudioCore;

namespace RaldaVio.PrintCore;

/// <summary>
/// Handle routes each message, and exceptions of a few listed kinds become error replies with a
/// code. Audio actions leave before any printer text is read. PrintJob runs a fixed sequence. It
/// finds the staged file through StagedFile, then reads the live DEVMODE and resolutions through
/// the engine. It then picks the saved settings, which DriftGate may block or replace. Finally it
/// patches the chosen DEVMODE, sends it with the file to the engine, and compares what the driver
/// reports back against the request. RunEngine starts a fresh engine process for every request.
/// </summary>
public static class PrintActions
{
    /// <summary>
    /// 512 MiB, that is 536,870,912 bytes, the limit for documents staged from a path or in
    /// segments.
    /// </summary>
    const long MaxDocumentBytes = 512L * 1024 * 1024;
    const int EngineTimeoutMs = 60000;
    static readonly string[] Accepted = { ".pdf", ".jpg", ".jpeg", ".png", ".webp", ".bmp", ".tif", ".tiff", ".gif", ".txt" };

    public static string JobsRootPath => JobsPurge.EffectiveRoot;

    /// <summary>
    /// The environment override wins; otherwise the engine executable is expected beside the app's
    /// base directory.
    /// </summary>
    static string EnginePath => TestOverrides.Get("RALDAVIO_PRINT_ENGINE") ?? Path.Combine(AppContext.BaseDirectory, "RaldaVio.PrintEngine.exe");

    static object Error(string code, string message) => new { ok = false, code, error = message };

    /// <summary>
    /// A present value that is not a string reads as null, so a numeric printerName counts as
    /// absent.
    /// </summary>
    static string? Text(JsonElement message, string name) =>
        message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    static double? Number(JsonElement message, string name) =>
        message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;

    public static object Handle(JsonElement message)
    {
        // The action is read only from an object message; for any other kind it stays null.
        var action = message.ValueKind == JsonValueKind.Object ? Text(message, "action") : null;
        if (AudioActions.IsAudioAction(action)) return AudioActions.Handle(message);
        // A missing printerName becomes "", which PrintJob refuses itself.
        var printer = Text(message, "printerName")?.Trim() ?? "";
        try
        {
            return action switch
            {
                "get_bridge_info" => new { ok = true, capabilities = new[] { CancelJob.Capability, DriverProfiles.Capability }, smartAppControl = DescribeSmartAppControl() },
                "stage_document" => StageDocumentFromPath(Text(message, "path")),
                "convert_office_to_pdf" => ConvertStagedOffice(message),
                "list_printers" => ListPrinters(),
                "print_job" => PrintJob(message, printer),
                "print_job_status" => JobStatus(printer, message),
                "cancel_print_job" => CancelJob.Handle(message, RunEngine),
                "get_printer_capabilities" => Capabilities(printer),
                "save_driver_profile" => SaveProfile(message, printer),
                "list_driver_profiles" => ListProfiles(printer),
                "load_driver_profile" => LoadProfile(message, printer),
                "delete_driver_profile" => new { ok = DriverProfiles.Delete(printer, Text(message, "key") ?? "") },
                "list_icc_profiles" => new { ok = true, profiles = IccLibrary.List().Select(item => new { name = item.Name, path = item.Path }).ToArray() },
                "import_icc_profile" => new { ok = true, path = IccLibrary.Import(Text(message, "path") ?? "") },
                "completed_candidates" => CompletedFolder.Candidates(JobsRootPath, message),
                "move_completed_jobs" => CompletedFolder.MoveJobs(JobsRootPath, message),
                "pick_completed_folder" => CompletedFolder.PickFolder(),
                "read_minirip_pools" => MiniRipStore.ReadPools(),
                _ => Error("unknown_action", "Ação desconhecida."),
            };
        }
        catch (PrintOptionException ex) { return Error(ex.Code, ex.Message); }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // FileNotFoundException derives from IOException, so it is tested first to get its own
            // code. Every other caught kind except InvalidDataException maps to failed.
            return Error(ex is FileNotFoundException ? "file_not_found" : ex is InvalidDataException ? "invalid_request" : "failed", ex.Message);
        }
    }

    /// <summary>Smart App Control state as Windows reports it in the CI policy key; unknown elsewhere.</summary>
    public static string DescribeSmartAppControl()
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CI\Policy");
        // A registry DWORD comes back boxed as an int, so only the values 0, 1 and 2 match. A
        // missing key or value falls to the last arm.
        return key?.GetValue("VerifiedAndReputablePolicyState") switch
        {
            1 => "LIGADO",
            2 => "em avaliação",
            0 => "desligado",
            _ => "desconhecido (o Windows não informa)",
        };
    }

    // ---------------- preparo ----------------

    public static object StageDocumentFromPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return Error("missing_path", "Caminho ausente.");
        string full;
        // The path is trimmed of spaces and surrounding quotes before it is resolved, so a quoted
        // shell argument works.
        try { full = Path.GetFullPath(path!.Trim().Trim('"')); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return Error("invalid_path", "Caminho inválido."); }
        // A path ending in a separator resolves to an empty file name and is refused here.
        if (Path.GetFileName(full).Length == 0) return Error("invalid_path", "Caminho inválido.");
        if (!File.Exists(full)) return Error("file_not_found", "Arquivo não encontrado.");
        if (!IsAccepted(full)) return Error("unsupported_format", "Formato não aceito.");
        try
        {
            // The size check runs before the file is opened. A denied read becomes access_denied,
            // and other I/O errors reach Handle's catch.
            if (new FileInfo(full).Length > MaxDocumentBytes) return Error("document_too_large", "O arquivo passa de 512 MB.");
            using var source = File.OpenRead(full);
            return Stage(JobsRootPath, Path.GetFileName(full), full, source);
        }
        catch (UnauthorizedAccessException) { return Error("access_denied", "Sem permissão para ler o arquivo."); }
    }

    static bool IsAccepted(string path) =>
        Accepted.Concat(OfficeConvert.Extensions).Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>Copies the bytes into a new job folder and writes its job.json; returns the staged reply.</summary>
    internal static object Stage(string jobsRoot, string fileName, string? sourcePath, Stream source)
    {
        // A new GUID folder is created on every call, so staging the same file twice makes two
        // jobs.
        var jobId = Guid.NewGuid().ToString("N");
        var folder = Path.Combine(jobsRoot, jobId);
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, fileName);
        using (var sha = SHA256.Create())
        using (var output = File.Create(target))
        using (var hashing = new CryptoStream(output, sha, CryptoStreamMode.Write))
        {
            // The CryptoStream hashes the bytes on their way to the file, so the document is read
            // only once.
            source.CopyTo(hashing);
            // FlushFinalBlock completes the hash before sha.Hash is read, and the size is taken
            // from the file written so far.
            hashing.FlushFinalBlock();
            var size = output.Length;
            var hash = Convert.ToHexString(sha.Hash!).ToLowerInvariant();
            // job.json is written only after the document is complete, so a job.json beside a file
            // means that file is whole.
            File.WriteAllText(Path.Combine(folder, "job.json"), JsonSerializer.Serialize(new { jobId, fileName, sourcePath, size, sha256 = hash, stagedAt = DateTimeOffset.UtcNow.ToString("o") }));
            return new { ok = true, jobId, fileName, size, sha256 = hash };
        }
    }

    /// <summary>
    /// A document too large for one native message: the first message gives fileName, size and
    /// sha256, the next ones on the same input carry base64 "data" until size bytes arrived.
    /// </summary>
    public static object StageDocumentSegmented(Stream input, JsonElement first)
    {
        // GetFileName keeps only the last segment of the sender's name, so "..\\x.pdf" becomes
        // "x.pdf".
        var fileName = Path.GetFileName(Text(first, "fileName") ?? "");
        // The size comes from a JSON number, cast to long; when it is absent it becomes -1 and is
        // refused as invalid_size.
        var size = (long)(Number(first, "size") ?? -1);
        if (fileName.Length == 0) return Error("missing_path", "Nome do arquivo ausente.");
        if (!IsAccepted(fileName)) return Error("unsupported_format", "Formato não aceito.");
        if (size < 0) return Error("invalid_size", "Tamanho ausente.");
        if (size > MaxDocumentBytes) return Error("document_too_large", "O arquivo passa de 512 MB.");
        // Segments are collected in a temp file first, so an interrupted transfer never creates a
        // job folder.
        var temp = Path.GetTempFileName();
        try
        {
            using (var buffer = File.Create(temp))
            {
                // Segments are read until exactly size bytes have arrived; a size of 0 skips the
                // loop and stages an empty file.
                while (buffer.Length < size)
                {
                    var segment = NativeMessaging.Read(input);
                    if (segment is null) return Error("incomplete_document", "O documento chegou incompleto.");
                    var bytes = Convert.FromBase64String(Text(segment.Value, "data") ?? "");
                    // Every segment must be non-empty and must not pass the announced size. With
                    // size 10, segments of 6 and then 5 bytes are refused at the second.
                    if (bytes.Length == 0 || buffer.Length + bytes.Length > size) return Error("invalid_segment", "Parte do documento inválida.");
                    buffer.Write(bytes, 0, bytes.Length);
                }
            }
            using var staged = File.OpenRead(temp);
            // Stage returns an anonymous object, so it is round-tripped through JSON to read jobId
            // and sha256 back.
            var result = JsonSerializer.SerializeToElement(Stage(JobsRootPath, fileName, null, staged));
            var expected = Text(first, "sha256");
            // The checksum is optional and is compared without regard to case against the
            // lower-case hex. On a mismatch the job just staged is deleted.
            if (expected is not null && !expected.Equals(result.GetProperty("sha256").GetString(), StringComparison.OrdinalIgnoreCase))
            {
                Directory.Delete(Path.Combine(JobsRootPath, result.GetProperty("jobId").GetString()!), true);
                return Error("checksum_mismatch", "O documento chegou diferente do enviado.");
            }
            return result;
        }
        finally { File.Delete(temp); }
    }

    /// <summary>The staged file of a job, from its job.json, or null.</summary>
    static string? StagedFile(string? jobId)
    {
        // Only an id that DriverProfiles.ValidKey accepts in lower case is joined into a path.
        if (jobId is null || !DriverProfiles.ValidKey(jobId.ToLowerInvariant())) return null;
        var file = Path.Combine(JobsRootPath, jobId, "job.json");
        if (!File.Exists(file)) return null;
        using var job = JsonDocument.Parse(File.ReadAllText(file));
        // Only the last segment of the recorded fileName is joined to the job folder, and a file
        // that no longer exists gives null.
        var path = Path.Combine(JobsRootPath, jobId, Path.GetFileName(job.RootElement.GetProperty("fileName").GetString() ?? ""));
        return File.Exists(path) ? path : null;
    }

    static object ConvertStagedOffice(JsonElement message)
    {
        // This refusal uses the same field layout as OfficeConvert's refusals, not Error's.
        if (StagedFile(Text(message, "jobId")) is not { } path)
            return new { ok = false, error = "missing_document", message = "Nenhum arquivo para converter." };
        if (!OfficeConvert.TryParseRequest(message, out var office, out var error)) return error!;
        // The limit is 20 MiB (20971520 bytes) and the timeout is 90 seconds, so the unpacked
        // ceiling is 200 MiB.
        return OfficeConvert.ConvertFile(path, JobsRootPath, 20971520L, 90000, office!);
    }

    // ---------------- motor de impressão ----------------

    /// <summary>Sends one request to the print engine and returns its JSON reply.</summary>
    public static JsonElement RunEngine(object request, int timeoutMs)
    {
        var start = new ProcessStartInfo(EnginePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(start) ?? throw new InvalidOperationException("O motor de impressão não iniciou.");
        // Closing standard input after the single write tells the engine the whole request has
        // arrived.
        process.StandardInput.Write(JsonSerializer.Serialize(request));
        process.StandardInput.Close();
        // The reply is read asynchronously so that the wait can time out. A timeout kills the
        // engine and throws TimeoutException.
        var reply = process.StandardOutput.ReadToEndAsync();
        if (!reply.Wait(timeoutMs))
        {
            try { process.Kill(); } catch { }
            throw new TimeoutException("O motor de impressão não respondeu a tempo.");
        }
        using var document = JsonDocument.Parse(reply.Result);
        // Clone detaches the root from the JsonDocument, which is disposed on return.
        return document.RootElement.Clone();
    }

    /// <summary>The printer's live DEVMODE and the resolutions its driver offers.</summary>
    static (byte[]? Devmode, List<PrintOptions.NativeQuality> Offered) ReadDriver(string printer)
    {
        var reply = RunEngine(new { action = "get_devmode", printer }, EngineTimeoutMs);
        // Only an explicit ok:false is treated as a failure; a reply without ok passes.
        if (reply.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False)
            throw new InvalidOperationException(Text(reply, "message") ?? "Impressora não encontrada.");
        // Resolutions arrive as an array of two-number pairs; when that array is absent, the list
        // is empty.
        var resolutions = reply.TryGetProperty("resolutions", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(pair => (pair[0].GetInt32(), pair[1].GetInt32())).ToList()
            : [];
        return (Text(reply, "devmode") is { } text ? Convert.FromBase64String(text) : null, PrintOptions.NativeQualities(resolutions));
    }

    static object ListPrinters()
    {
        var names = RunEngine(new { action = "list_printers" }, EngineTimeoutMs).GetProperty("printers").EnumerateArray().Select(item => item.GetString() ?? "").ToList();
        // Printers are read through MapParallel, one per entry. A printer whose DEVMODE
        // DriverSettings cannot read gets a null driver.
        var drivers = PrinterReads.MapParallel<object?>(names, name =>
        {
            var (devmode, offered) = ReadDriver(name);
            return DriverSettings.Read(devmode) is { } state ? DriverSettings.ToPayload(state, offered, []) : null;
        }, null);
        return new { ok = true, printers = drivers.Select(item => new { name = item.Key, thermal = PrintExecutors.IsThermalPos(item.Key), driver = item.Value }).ToArray() };
    }

    static object Capabilities(string printer)
    {
        var xml = PrintSchema.ReadXml(printer, PrintSchema.ReadTimeoutMs, out var reason);
        // A missing reason is reported as "error".
        return xml is null ? PrintSchema.Unavailable(reason ?? "error") : PrintSchema.ToResponse(PrintSchema.Parse(xml));
    }

    static object JobStatus(string printer, JsonElement message)
    {
        // A missing spoolerJobId is sent as 0. An engine timeout becomes PrintOptions' timeout
        // reply instead of an exception.
        try { return RunEngine(new { action = "job_status", printer, spoolerJobId = (int)(Number(message, "spoolerJobId") ?? 0) }, PrintOptions.JobStatusTimeoutMs); }
        catch (TimeoutException) { return PrintOptions.JobStatusTimeoutError(printer); }
    }

    /// <summary>The folder of one printer's saved settings and drift baseline.</summary>
    static string DriftFolder(string printer)
    {
        // The folder is named by the first 16 characters of Hash over the lower-cased name in
        // UTF-8, so names differing only in case share one folder.
        var folder = Path.Combine(DriverProfiles.Root, "drift", DriverProfiles.Hash(System.Text.Encoding.UTF8.GetBytes(printer.ToLowerInvariant()))[..16]);
        Directory.CreateDirectory(folder);
        return folder;
    }

    static object PrintJob(JsonElement message, string printer)
    {
        if (printer.Length == 0) return Error("BAD_ARGS", "Impressora ausente.");
        if (StagedFile(Text(message, "jobId")) is not { } path) return Error("job_gone", "Documento não encontrado. Abra de novo.");

        var (live, offered) = ReadDriver(printer);
        if (DriverSettings.Read(live) is not { } state) return Error("driver_unreadable", "O driver não devolveu configurações legíveis.");
        var paperId = Text(message, "paper");
        var paper = DriverSettings.Paper(state);
        // The size comes from the message first, then the driver's current paper, then 210 by 297
        // mm (A4).
        var widthMm = Number(message, "widthMm") ?? paper.WidthMm ?? 210;
        var heightMm = Number(message, "heightMm") ?? paper.HeightMm ?? 297;
        var margins = PrintOptions.ReadMarginsMm(message, widthMm, heightMm);
        // The second argument is true when a uniform margin above zero or per-side margins were
        // read.
        var borderless = PrintExecutors.ReadBorderless(message, margins.Uniform > 0 || margins.Sides is not null);
        string? binding = null;
        // Booklet handling applies only when booklet is the JSON value true.
        if (message.TryGetProperty("booklet", out var booklet) && booklet.ValueKind == JsonValueKind.True)
        {
            binding = PrintExecutors.ReadBookletBinding(message);
            PrintExecutors.RequirePdfForBooklet(Path.GetExtension(path));
        }
        var quality = Text(message, "quality") ?? "";
        var native = PrintOptions.ResolveNativeQuality(quality, offered);

        // Saved settings: a chosen driver profile, else the ones kept for this printer.
        var folder = DriftFolder(printer);
        var source = DriftGate.ReadRequest(message).Source;
        var savedFile = Path.Combine(folder, "devmode.bin");
        var profileKey = Text(message, "profileKey");
        // A chosen profile is loaded first; without one, the printer's stored devmode.bin is used;
        // otherwise saved stays null.
        var saved = profileKey is not null ? DriverProfiles.Load(printer, profileKey) : File.Exists(savedFile) ? File.ReadAllBytes(savedFile) : null;
        // A named profile that is missing is an error; it does not fall back to the stored
        // settings.
        if (profileKey is not null && saved is null) return Error("profile_gone", "O perfil do driver não foi encontrado.");
        // On a printer's first print with no profile, the live DEVMODE is stored as its saved
        // settings.
        if (saved is null) File.WriteAllBytes(savedFile, saved = live!);
        // A baseline is written once per folder and source; later prints evaluate against it.
        if (!DriftGate.HasBaseline(folder, source)) DriftGate.WriteBaseline(folder, live, source);
        var drift = DriftGate.Evaluate(saved, folder, live, source, message);
        // A blocked drift returns DriftGate's reply before anything is sent to the engine.
        if (drift.Blocked) return drift.Response!;

        // DriverChange receives the raw message values, so widthMm and heightMm stay null when
        // they were not sent, unlike the defaulted sizes above.
        var change = new DriverChange(paperId!, Number(message, "widthMm"), Number(message, "heightMm"), Text(message, "orientation") ?? "", quality,
            native, Text(message, "color"), Text(message, "duplex"), (short?)Number(message, "tray"), (uint?)Number(message, "mediaType"));
        // The patch is applied to the DEVMODE DriftGate settled on, not directly to the live one.
        var devmode = DriverSettings.Patch(drift.Devmode!, change);
        var thermal = PrintExecutors.IsThermalPos(printer);
        var marginsMm = new { uniform = margins.Uniform, sides = margins.Sides };
        var compensation = borderless is { } b ? new { bleedMm = b.BleedMm, driverExpansionPercent = b.DriverExpansionPercent } : null;
        // copies defaults to 1 when absent.
        var reply = RunEngine(new { action = "print", printer, path, devmode = Convert.ToBase64String(devmode), copies = (int)(Number(message, "copies") ?? 1),
            margins = marginsMm, borderless = compensation, binding, thermal }, EngineTimeoutMs);
        // Here, unlike ReadDriver, success requires ok to be true.
        if (!reply.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            return Error("print_failed", Text(reply, "message") ?? "A impressão falhou.");
        // The engine's returned DEVMODE is preferred; when it does not read, the settings that
        // were sent are used.
        var applied = DriverSettings.Read(Convert.FromBase64String(Text(reply, "devmode") ?? "")) ?? DriverSettings.Read(devmode)!;
        // The paper compared against is the requested id, else the driver's current paper id, else
        // "".
        var divergences = DriverSettings.Diverge(applied, paperId ?? paper.Id ?? "", widthMm, heightMm, change.Orientation, quality, offered);
        return new
        {
            ok = true,
            jobId = Text(message, "jobId"),
            printer,
            spoolerJobId = reply.GetProperty("spoolerJobId").GetInt32(),
            thermal,
            margins = marginsMm,
            borderless = compensation,
            binding,
            driver = DriverSettings.ToPayload(applied, offered, divergences),
            notKept = DriverSettings.NotKept(applied, change, offered),
            drift = drift.Report,
        };
    }

    // ---------------- perfis do driver ----------------

    static object SaveProfile(JsonElement message, string printer)
    {
        var (live, _) = ReadDriver(printer);
        // A driver with no DEVMODE is saved as an empty buffer; key and source default to "".
        var info = DriverProfiles.Save(printer, Text(message, "key") ?? "", Text(message, "label"), live ?? [], Text(message, "source") ?? "");
        return new { ok = true, profile = DriverProfiles.ToPayload(info, false, DriverProfiles.Summary(live!, _ => null)) };
    }

    static object ListProfiles(string printer)
    {
        // Only the live DEVMODE's length is used, to mark saved profiles as stale.
        var liveSize = ReadDriver(printer).Devmode?.Length;
        return new
        {
            ok = true,
            profiles = DriverProfiles.List(printer).Select(info =>
                DriverProfiles.ToPayload(info, DriverProfiles.IsStale(info, liveSize), DriverProfiles.Summary(DriverProfiles.Load(printer, info.Key)!, _ => null))).ToArray(),
        };
    }

    static object LoadProfile(JsonElement message, string printer)
    {
        var key = Text(message, "key") ?? "";
        // Both the bytes and the profile info must exist; either missing gives profile_gone.
        if (DriverProfiles.Load(printer, key) is not { } devmode || DriverProfiles.Info(printer, key) is not { } info)
            return Error("profile_gone", "O perfil do driver não foi encontrado.");
        return new { ok = true, profile = DriverProfiles.ToPayload(info, false, DriverProfiles.Summary(devmode, _ => null)), devmode = Convert.ToBase64String(devmode) };
    }
}
