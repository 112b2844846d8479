/*
 * Builds a diagnostic JSON object from two files in a data folder: the hot-folder registry and the
 * print-queue snapshot. Only a fixed set of fields is copied from each file, and size caps and
 * caught read errors keep a missing, oversized or corrupt file from failing the call.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RaldaVio.PrintCore;

public static class MiniRipStore
{
    public const string EnvOverride = "RALDAVIO_MINIRIP_USERDATA";
    private const long MaxRegistryBytes = 2 * 1024 * 1024;
    private const long MaxQueueBytes = 64 * 1024 * 1024;

    /// <summary>
    /// An override value replaces the default folder, and both file names are joined onto whatever
    /// this returns.
    /// </summary>
    public static string Directory() => TestOverrides.Get(EnvOverride) ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "raldavio");

    public static object ReadPools()
    {
        var filePath = Path.Combine(Directory(), "hot_folders.json");
        var folders = new JsonArray();
        string? warning = null;
        var registryFound = File.Exists(filePath);
        if (registryFound)
        {
            try
            {
                // A file over 2 MiB is rejected before it is read and takes the same warning path
                // as a parse error.
                if (new FileInfo(filePath).Length > MaxRegistryBytes)
                    throw new InvalidDataException("hot_folders.json grande demais");
                var payload = JsonNode.Parse(ReadShared(filePath)) as JsonObject;
                // A payload that isn't an object, or that lacks a folders array, gives an empty
                // list instead of an error.
                var rows = payload?["folders"] as JsonArray ?? new JsonArray();
                foreach (var node in rows)
                {
                    if (node is not JsonObject item) continue;
                    // DeepClone is required because a System.Text.Json node can belong to only one
                    // parent; copying just these keys drops every other field of the entry.
                    var clean = new JsonObject
                    {
                        ["id"] = item["id"]?.DeepClone(),
                        ["displayName"] = item["displayName"]?.DeepClone(),
                        ["folderName"] = item["folderName"]?.DeepClone()
                    };
                    if (item["printerPool"] is JsonObject pool) clean["printerPool"] = pool.DeepClone();
                    folders.Add(clean);
                }
            }
            catch (Exception ex) when (ex is JsonException or InvalidDataException or IOException or UnauthorizedAccessException)
            {
                // On a caught error the partial list is discarded but ok stays true. A missing
                // registry gives registryFound false with no warning, while an unreadable one
                // gives true plus the warning.
                folders = new JsonArray();
                warning = "Não foi possível ler os pools do MiniRip neste computador.";
            }
        }
        var result = new JsonObject
        {
            ["ok"] = true,
            ["registryFound"] = registryFound,
            ["folders"] = folders,
            ["queueSnapshot"] = ReadQueueSnapshot()
        };
        if (warning != null) result["warning"] = warning;
        return result;
    }

    /// <summary>
    /// Returns null when the file is missing, over 64 MiB, not a JSON object, or unreadable.
    /// Otherwise it returns version plus each queue's printerName and isPaused.
    /// </summary>
    private static JsonObject? ReadQueueSnapshot()
    {
        var filePath = Path.Combine(Directory(), "print_queue.json");
        try
        {
            if (!File.Exists(filePath) || new FileInfo(filePath).Length > MaxQueueBytes) return null;
            var payload = JsonNode.Parse(ReadShared(filePath)) as JsonObject;
            if (payload == null) return null;
            var queues = new JsonArray();
            foreach (var node in payload["queues"] as JsonArray ?? new JsonArray())
            {
                if (node is not JsonObject item) continue;
                queues.Add(new JsonObject
                {
                    ["printerName"] = item["printerName"]?.DeepClone(),
                    ["isPaused"] = item["isPaused"]?.DeepClone()
                });
            }
            return new JsonObject { ["version"] = payload["version"]?.DeepClone(), ["queues"] = queues };
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string ReadShared(string path)
    {
        // Sharing read, write and delete lets this read a file that another process still holds
        // open for writing.
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
