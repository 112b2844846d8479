/*
 * Moves printed source files into a fixed subfolder of an inbox folder and records print details
 * in a JSON sidecar beside each file. MoveJobs and Candidates take a parsed app message and read
 * its job ids, then check each job's stored size and SHA-256 against the file on disk through
 * Eligibility. MoveJobs then calls Move for each job that passes. Move resolves name clashes with
 * UniquePath. When a move fails it writes a "printed" record into the source's sidecar so that a
 * later run can retry, and it clears that record after a successful move. The inbox folder comes
 * from the message, then from the host's preferences file, or from PickFolder.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RaldaVio.PrintCore;

/// <summary>
/// Destino de montagem em disco: apos um trabalho imprimir, move o arquivo de
/// origem para a pasta de entrada do MiniRip (<c>Concluidos</c>), carimbando o
/// sidecar preservando a identidade do trabalho.
/// </summary>
public static class CompletedFolder
{
    /// <summary>Nome da pasta de montagem dentro da pasta de entrada escolhida.</summary>
    public const string FolderName = "Concluídos";

    /// <summary>Variavel de ambiente usada pelo teste isolado de preferencias.</summary>
    public const string PrefsEnv = "RALDAVIO_MINIRIP_PREFS";


    /// <summary>
    /// Resultado do movimento: <c>moved</c> com o destino, <c>source_missing</c>
    /// (operador ja tirou o arquivo) ou <c>pending</c> (trava/erro — o trabalho
    /// continua marcado como pendente de movimento).
    /// </summary>
    public sealed record MoveOutcome(string Status, string? Destination, string? Detail, bool InUse = false);

    /// <summary>
    /// Treats the low 16 bits of HResult as a Win32 error code; 32 (sharing violation) and 33 (lock
    /// violation) mean another process holds the file, which MoveJobs reports as "in_use" instead
    /// of "blocked".
    /// </summary>
    static bool IsInUse(Exception error) => error is IOException io
        && (io.HResult & 0xFFFF) is 32 or 33;

    /// <summary>Nome unico na pasta: drawing.pdf, drawing_01.pdf, drawing_02.pdf…</summary>
    public static string UniquePath(string folder, string fileName)
    {
        // Directories count as taken too, so a file is never moved onto a folder path, and so does
        // a name whose sidecar exists (drawing.png's drawing.minirip.json takes drawing.pdf too).
        var candidate = Path.Combine(folder, fileName);
        if (!File.Exists(candidate) && !Directory.Exists(candidate) && !File.Exists(SidecarPath(candidate))) return candidate;
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        // Suffixes are two-digit and zero-padded from _01: if drawing.pdf and drawing_01.pdf
        // exist, this returns drawing_02.pdf. The loop has no upper bound and after _99 it
        // produces _100.
        for (var counter = 1; ; counter++)
        {
            candidate = Path.Combine(folder, $"{stem}_{counter:00}{ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate) && !File.Exists(SidecarPath(candidate))) return candidate;
        }
    }

    /// <summary>
    /// Caminho do sidecar para um arquivo arbitrario na pasta (o metodo
    /// <c>SidecarPath</c> do App so aceita nomes de arquivo de jobs).
    /// </summary>
    public static string SidecarPath(string filePath) =>
        Path.Combine(Path.GetDirectoryName(filePath) ?? "",
            Path.GetFileNameWithoutExtension(filePath) + ".minirip.json");

    static JsonObject ReadSidecar(string filePath)
    {
        try
        {
            // A missing file, unreadable text, invalid JSON or a non-object root all give an empty
            // object, so callers can always index into the result.
            return JsonNode.Parse(File.ReadAllText(SidecarPath(filePath))) as JsonObject ?? new JsonObject();
        }
        catch
        {
            return new JsonObject();
        }
    }

    static void WriteSidecar(string filePath, JsonObject value)
    {
        try
        {
            File.WriteAllText(SidecarPath(filePath), value.ToJsonString(new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }));
        }
        catch
        {
            // sidecar e identidade derivada: nunca atrapalha montagem
        }
    }

    /// <summary>Marca o trabalho como impresso-mas-a-espera-de-mover (reinicio re-tenta).</summary>
    public static void MarkPrinted(string filePath, string jobId, string printer, string pendingMove, string? lastError)
    {
        // Keeps any other keys already in the sidecar and replaces only the "printed" record.
        var sidecar = ReadSidecar(filePath);
        var previous = sidecar["printed"] as JsonObject;
        // The retry counter survives across calls. With no previous record, attempts is 0 and gets
        // written as 1; after two failed moves it reads 2. A non-numeric value restarts it at 1.
        var attempts = previous?["attempts"] is JsonNode node && node.GetValueKind() == JsonValueKind.Number
            ? node.GetValue<int>() : 0;
        // printedAt is copied from the first record, so it keeps the time of the first failed
        // attempt, not the latest one.
        var record = new JsonObject
        {
            ["printedAt"] = previous?["printedAt"]?.ToString() ?? DateTimeOffset.UtcNow.ToString("o"),
            ["jobId"] = jobId,
            ["printer"] = printer,
            ["pendingMove"] = pendingMove,
            ["attempts"] = attempts + 1
        };
        // Empty or null errors leave lastError out, and the earlier lastError goes with the
        // replaced record.
        if (!string.IsNullOrEmpty(lastError)) record["lastError"] = lastError;
        sidecar["printed"] = record;
        WriteSidecar(filePath, sidecar);
    }

    /// <summary>
    /// Runs only after a successful move. It removes the retry marker that MarkPrinted left on the
    /// source's sidecar.
    /// </summary>
    static void ClearPrinted(string filePath)
    {
        var path = SidecarPath(filePath);
        if (!File.Exists(path)) return;
        var sidecar = ReadSidecar(filePath);
        if (sidecar["printed"] is null) return;
        sidecar.Remove("printed");
        try
        {
            // If "printed" was the only key, the sidecar file is deleted instead of being left as
            // an empty "{}". Failures are swallowed because the move has already happened.
            if (sidecar.Count == 0) File.Delete(path);
            else WriteSidecar(filePath, sidecar);
        }
        catch
        {
        }
    }

    /// <summary>Caminho do preferences.json do host.</summary>
    static string PrefsPath()
    {
        // A non-empty environment variable replaces the per-user AppData location. An empty value
        // falls through to the default.
        var overridePath = Environment.GetEnvironmentVariable(PrefsEnv);
        if (!string.IsNullOrEmpty(overridePath)) return overridePath;
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "raldavio", "minirip", "preferences.json");
    }

    /// <summary>Pasta de entrada do modo atual: a guardada no app (Mac ou Windows) ou a informada na mensagem.</summary>
    public static string? ResolveBase(string? requested)
    {
        try
        {
            // Surrounding whitespace and quotes are stripped before the check, so ` "C:\Inbox" `
            // resolves to C:\Inbox. An invalid path throws, the catch swallows it, and the
            // preferences lookup runs instead.
            if (!string.IsNullOrWhiteSpace(requested) && Directory.Exists(requested.Trim().Trim('"')))
                return Path.GetFullPath(requested.Trim().Trim('"'));
        }
        catch { }
        try
        {
            if (!File.Exists(PrefsPath())) return null;
            using var document = JsonDocument.Parse(File.ReadAllText(PrefsPath()));
            // The dashed key is tried first. A key only wins if its value is a non-blank string
            // naming an existing directory, otherwise the next key is tried.
            foreach (var key in new[] { "minirip:inbox-folder", "minirip:inboxFolder" })
            {
                if (document.RootElement.ValueKind != JsonValueKind.Object) break;
                if (document.RootElement.TryGetProperty(key, out var folder)
                    && folder.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(folder.GetString())
                    && Directory.Exists(folder.GetString()!))
                    return Path.GetFullPath(folder.GetString()!);
            }
        }
        catch
        {
            // preferencias corrompidas: a UI escolhe a pasta
        }
        // Null means no usable folder. FolderInfo turns that into state "no_base".
        return null;
    }

    /// <summary>Move um arquivo para <c>base/Concluidos</c> (cria sob demanda) e carimba o sidecar.</summary>
    public static MoveOutcome Move(string source, string baseFolder, bool createFolder,
        string jobId, string printer)
    {
        // Checks run in order: source, base folder, then the subfolder. needs_folder carries
        // "no_base", "missing" or "cannot_create" in Detail, and MoveJobs passes it on as the
        // reason.
        if (!File.Exists(source))
            return new MoveOutcome("source_missing", null, null);

        if (!Directory.Exists(baseFolder))
            return new MoveOutcome("needs_folder", null, "no_base");

        var folder = Path.Combine(baseFolder, FolderName);
        if (!Directory.Exists(folder))
        {
            // The subfolder is created only when the caller asked for it. Otherwise the operator
            // is asked first.
            if (!createFolder) return new MoveOutcome("needs_folder", null, "missing");
            try { Directory.CreateDirectory(folder); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { return new MoveOutcome("needs_folder", null, "cannot_create"); }
        }

        var destination = UniquePath(folder, Path.GetFileName(source));
        try
        {
            File.Move(source, destination);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // If the source and the target both exist after a failed move, the target is taken as
            // a partial copy and deleted so the source stays the only copy.
            try { if (File.Exists(source) && File.Exists(destination)) File.Delete(destination); }
            catch { }
            // The failure is recorded on the source's sidecar, which bumps the attempts count, and
            // the job is reported as pending instead of being lost.
            MarkPrinted(source, jobId, printer, "concluidos", error.Message);
            return new MoveOutcome("pending", null, error.Message, IsInUse(error));
        }

        // Reads the sidecar beside the new name, or starts an empty one, and stamps it. The
        // source's own sidecar stays in place and only its "printed" record is cleared below.
        var moved = ReadSidecar(destination);
        moved["printer"] = printer;
        moved["printedAt"] = DateTimeOffset.UtcNow.ToString("o");
        moved["origin"] = "ponte";
        WriteSidecar(destination, moved);
        ClearPrinted(source);
        return new MoveOutcome("moved", destination, null);
    }

    // ---------------- mensagens do app ----------------

    const int MaxJobs = 200;

    /// <summary>
    /// Allows only 8–64 ASCII letters, digits and hyphens, so an id cannot add separators or dots
    /// when it is combined into a path under jobsRoot.
    /// </summary>
    static bool ValidJobId(string id) =>
        id is { Length: >= 8 and <= 64 } && id.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '-');

    static IEnumerable<string> JobIds(JsonElement message)
    {
        // Ids are read lazily, each time this is enumerated. A missing or non-array "jobIds" gives
        // none.
        if (!message.TryGetProperty("jobIds", out var ids) || ids.ValueKind != JsonValueKind.Array) yield break;
        var count = 0;
        foreach (var id in ids.EnumerateArray())
        {
            if (id.ValueKind != JsonValueKind.String) continue;
            // The cap counts every string entry, including ones that fail validation, so at most
            // 200 strings are examined. Non-string entries are skipped without counting.
            if (++count > MaxJobs) yield break;
            var text = id.GetString() ?? "";
            if (ValidJobId(text)) yield return text;
        }
    }

    static string Text(JsonElement message, string property)
    {
        if (!message.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.String) return "";
        return value.GetString() ?? "";
    }

    /// <summary>
    /// Confirmacao de que o arquivo que saiu da impressora e o da origem: o host
    /// guarda o sha256 no job.json na chegada. Trabalhos antigos (sem hash) valem
    /// pelo tamanho. Retorno: motivo da recusa ou nulo se pode mover.
    /// </summary>
    static string? Eligibility(string jobsRoot, string jobId, out string source)
    {
        // source is set before the checks that can refuse the job, but callers use it only when
        // the result is null.
        source = "";
        try
        {
            var file = Path.Combine(jobsRoot, jobId, "job.json");
            if (!File.Exists(file)) return "job_gone";
            using var job = JsonDocument.Parse(File.ReadAllText(file));
            var root = job.RootElement;
            if (!root.TryGetProperty("sourcePath", out var sourceElement) || sourceElement.ValueKind != JsonValueKind.String
                || string.IsNullOrWhiteSpace(sourceElement.GetString()))
                return "not_user_file";
            source = sourceElement.GetString()!;
            var info=new FileInfo(source);
            // Size is compared first. For example, a stored size of 1000 against 1024 bytes on
            // disk gives "changed" without hashing the file.
            if (!info.Exists) return "missing";
            if (root.TryGetProperty("size", out var size) && size.ValueKind == JsonValueKind.Number
                && size.GetInt64() != info.Length) return "changed";
            if (root.TryGetProperty("sha256", out var hash) && hash.ValueKind == JsonValueKind.String)
            {
                try
                {
                    // Opening with ReadWrite and Delete sharing lets the file be hashed while
                    // another process still has it open.
                    using var stream = new FileStream(source, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete);
                    var digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
                    if (!digest.Equals(hash.GetString(), StringComparison.OrdinalIgnoreCase)) return "changed";
                }
                catch (IOException)
                {
                    // trava momentanea: o movimento final decide pelo codigo de erro
                }
            }
            return null;
        }
        catch
        {
            // Any other failure, such as malformed job.json, is reported as "job_gone".
            return "job_gone";
        }
    }

    /// <summary>
    /// state is "no_base" when there is no base folder, "ready" when the subfolder exists, and
    /// "missing" otherwise. path always points at the subfolder.
    /// </summary>
    static object FolderInfo(string? baseFolder) =>
        baseFolder is null ? new { state = "no_base", path = (string?)null }
        : new
        {
            state = Directory.Exists(Path.Combine(baseFolder, FolderName)) ? "ready" : "missing",
            path = (string?)Path.Combine(baseFolder, FolderName)
        };

    /// <summary>
    /// Runs the same eligibility checks as MoveJobs but moves nothing. It returns the movable jobs'
    /// file names and the folder state for the app to show.
    /// </summary>
    public static object Candidates(string jobsRoot, JsonElement message)
    {
        var baseFolder = ResolveBase(Text(message, "baseFolder"));
        var candidates = new List<object>();
        foreach (var id in JobIds(message))
        {
            if (Eligibility(jobsRoot, id, out var source) is null)
                candidates.Add(new { jobId = id, name = Path.GetFileName(source) });
        }
        return new { ok = true, candidates, folder = FolderInfo(baseFolder) };
    }

    public static object MoveJobs(string jobsRoot, JsonElement message)
    {
        var baseFolder = ResolveBase(Text(message, "baseFolder"));
        // createFolder counts only when the message holds the JSON literal true; strings or
        // numbers are ignored.
        var createFolder = message.TryGetProperty("createFolder", out var cf) && cf.ValueKind == JsonValueKind.True;
        var printer = Text(message, "printerName");
        var skipped = new List<object>();
        var eligible = new List<(string id, string source)>();
        foreach (var id in JobIds(message))
        {
            var reason = Eligibility(jobsRoot, id, out var source);
            if (reason is null) eligible.Add((id, source));
            else skipped.Add(new { jobId = id, reason });
        }
        var moved = new List<object>();
        var pending = new List<object>();
        // With nothing eligible it returns before the folder check, so the operator is never
        // prompted for a folder when there are no jobs to move.
        if (eligible.Count == 0)
            return new { ok = true, moved, pending, skipped };

        var folderInfo = FolderInfo(baseFolder);
        // Reads the state back out of the anonymous object by serializing it. Moving goes ahead
        // when the subfolder exists, or when it is missing and creation was allowed.
        var state = JsonSerializer.SerializeToElement(folderInfo).GetProperty("state").GetString();
        if (state != "ready" && !(state == "missing" && createFolder))
            return new { ok = true, needsFolder = true, reason = state, folder = folderInfo, moved, pending, skipped };

        foreach (var (id, source) in eligible)
        {
            var name = Path.GetFileName(source);
            var outcome = Move(source, baseFolder!, createFolder, id, printer);
            switch (outcome.Status)
            {
                case "moved":
                    moved.Add(new { jobId = id, name, path = outcome.Destination });
                    break;
                case "pending":
                    pending.Add(new { jobId = id, name, detail = outcome.Detail, reason = outcome.InUse ? "in_use" : "blocked" });
                    break;
                case "source_missing":
                    skipped.Add(new { jobId = id, reason = "missing" });
                    break;
                // Any other status stops the loop. Jobs already moved or pending stay in the
                // returned lists, and the rest of the eligible jobs are left untouched.
                default:
                    // needs_folder e outros codigos
                    return new { ok = true, needsFolder = true, reason = outcome.Detail, folder = folderInfo, moved, pending, skipped };
            }
        }
        return new { ok = true, moved, pending, skipped };
    }

    public static object PickFolder()
    {
        try
        {
            string? selected = null;
            Exception? failure = null;
            // The folder dialog needs a single-threaded apartment, so it runs on its own STA
            // thread. Join blocks the caller until the operator closes it.
            var dialogThread = new Thread(() =>
            {
                try
                {
                    using var dialog = new System.Windows.Forms.FolderBrowserDialog
                    {
                        Description = "Escolha a pasta de entrada do MiniRip (ela guarda a pasta Concluídos)",
                    };
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        selected = dialog.SelectedPath;
                }
                catch (Exception error)
                {
                    failure = error;
                }
            });
            dialogThread.SetApartmentState(ApartmentState.STA);
            dialogThread.Start();
            dialogThread.Join();
            // An exception from the dialog thread is rethrown here, so the outer catch reports it
            // as { ok = false, error }.
            if (failure is not null) throw failure;
            // A cancelled or blank selection reports cancelled instead of an error.
            if (string.IsNullOrWhiteSpace(selected)) return new { ok = false, cancelled = true };
            return new { ok = true, baseFolder = selected, folder = FolderInfo(selected) };
        }
        catch (Exception error)
        {
            return new { ok = false, error = error.Message };
        }
    }
}
