/*
 * Writes a native-messaging manifest for the print bridge and points per-user browser registry
 * keys at it, then reports or undoes that setup. Install checks the extension ID, merges its
 * origin into the origins already in the manifest through ReadAllowedOrigins, rewrites the file
 * and registers it for Chrome and Edge. Status and Uninstall walk a wider list of four browser
 * keys and compare each key's default value with ManifestPath. Uninstall deletes only keys that
 * point at this manifest. All paths derive from InstallDir and RegistryRoot, which fall back to
 * fixed defaults when the override lookup returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Win32;

namespace RaldaVio.PrintCore;

/// <summary>
/// Instalação, status e remoção da ponte nos navegadores do usuário. Cada função recebe o texto de
/// saída como parâmetro.
/// </summary>
public static class BridgeInstall
{
    /// <summary>
    /// Appears both as the manifest's name field and as the last segment of every registry key
    /// path.
    /// </summary>
    public const string HostName = "com.raldavio.printbridge";

    /// <summary>
    /// Used by Status and Uninstall; it is wider than InstalledBrowsers, so Brave or Chromium keys
    /// that point at this manifest are also reported and removed.
    /// </summary>
    public static readonly string[] RegisteredBrowsers =
    {
        "Google\\Chrome", "Microsoft\\Edge", "BraveSoftware\\Brave-Browser", "Chromium"
    };

    /// <summary>Navegadores registrados na instalação.</summary>
    private static readonly string[] InstalledBrowsers = { "Google\\Chrome", "Microsoft\\Edge" };

    /// <summary>
    /// Per-user folder under local application data unless the override lookup returns a value.
    /// </summary>
    public static string InstallDir => TestOverrides.Get("RALDAVIO_PRINT_BRIDGE_DIR")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RaldaVio", "PrintBridge");

    public static string ManifestPath => Path.Combine(InstallDir, "chrome-native-host.json");

    private static string RegistryRoot => TestOverrides.Get("RALDAVIO_PRINT_BROWSERS_ROOT") ?? "Software";

    /// <summary>
    /// Relative to HKEY_CURRENT_USER; with the default root, Microsoft\Edge gives
    /// Software\Microsoft\Edge\NativeMessagingHosts\com.raldavio.printbridge.
    /// </summary>
    private static string KeyPath(string browser) => $"{RegistryRoot}\\{browser}\\NativeMessagingHosts\\{HostName}";

    public static int Install(string extensionId, string executablePath, TextWriter error)
    {
        // ID de extensão Chrome: 32 letras minúsculas na faixa a–p. Validar aqui evita aceitar um
        // parâmetro qualquer e aumentar a lista de origens permitidas com lixo.
        extensionId = extensionId.Trim();
        // Trimming happens first, so surrounding spaces are tolerated; an uppercase letter, a 'q'
        // or any length other than 32 is rejected.
        if (extensionId.Length != 32 || extensionId.Any(ch => ch < 'a' || ch > 'p'))
        {
            error.WriteLine("Use --extension-id com o ID publicado da extensão Chrome.");
            // Exit code 2 means bad arguments, and nothing has been written yet.
            return 2;
        }

        // The folder must exist before WriteAllText, which does not create directories.
        Directory.CreateDirectory(InstallDir);

        // Lê as origens existentes e acrescenta a nova; reinstalar para outro ID de extensão
        // mantém os dois válidos.
        var allowed = ReadAllowedOrigins(ManifestPath);
        // The set ignores case, so reinstalling with an ID already listed adds no duplicate.
        allowed.Add("chrome-extension://" + extensionId + "/");

        // Ordinal sorting keeps the array order the same across reinstalls, whatever order the
        // origins were read in.
        var manifest = new
        {
            name = HostName,
            description = "ZaltaRo Print Bridge",
            path = executablePath,
            type = "stdio",
            allowed_origins = allowed.OrderBy(origin => origin, StringComparer.Ordinal).ToArray()
        };
        // The whole file is replaced, so any manifest fields other than these are dropped.
        File.WriteAllText(ManifestPath, JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));

        // Only Chrome and Edge get keys here; each key's default (empty-name) value holds the
        // manifest path the browser reads.
        foreach (var browser in InstalledBrowsers)
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath(browser));
            // CreateSubKey opens an existing key, so reinstalling just rewrites the value.
            key?.SetValue("", ManifestPath, RegistryValueKind.String);
        }
        return 0;
    }

    public static void Status(TextWriter output, string executablePath)
    {
        output.WriteLine("Executavel desta ponte: " + executablePath);
        output.WriteLine($"Manifesto: {ManifestPath} ({(File.Exists(ManifestPath) ? "existe" : "NAO EXISTE")})");
        if (File.Exists(ManifestPath))
        {
            // Stays null when the JSON is unreadable or has no path, which then prints as NAO
            // EXISTE.
            string? bridgePath = null;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(ManifestPath));
                if (doc.RootElement.TryGetProperty("path", out var pathElement)) bridgePath = pathElement.GetString();
            }
            catch (JsonException) { output.WriteLine("Manifesto invalido (JSON ilegivel)."); }
            output.WriteLine($"Executavel no manifesto: {bridgePath} ({(bridgePath != null && File.Exists(bridgePath) ? "existe" : "NAO EXISTE")})");
            // ReadAllowedOrigins also swallows JSON errors and returns an empty set, so a broken
            // manifest lists no extensions.
            foreach (var origin in ReadAllowedOrigins(ManifestPath).OrderBy(origin => origin, StringComparer.Ordinal))
                output.WriteLine("Extensao autorizada: " + origin);
        }
        foreach (var browser in RegisteredBrowsers)
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath(browser));
            var registered = key?.GetValue("") as string;
            // Paths are compared ignoring case; a key holding any other path is shown with that
            // path instead of being counted as this bridge's.
            var state = registered == null
                ? "NAO REGISTRADO"
                : (registered.Equals(ManifestPath, StringComparison.OrdinalIgnoreCase) ? "ok" : "aponta para outro manifesto: " + registered);
            output.WriteLine("Registro " + browser + ": " + state);
        }
    }

    /// <summary>
    /// Returns 0 on success and 1 when the manifest cannot be deleted; registry keys removed before
    /// that failure stay removed.
    /// </summary>
    public static int Uninstall(TextWriter output)
    {
        int removed = 0;
        foreach (var browser in RegisteredBrowsers)
        {
            var path = KeyPath(browser);
            string? pointedTo;
            using (var key = Registry.CurrentUser.OpenSubKey(path))
                pointedTo = key?.GetValue("") as string;
            if (pointedTo == null || !pointedTo.Equals(ManifestPath, StringComparison.OrdinalIgnoreCase))
                continue; // nao era nossa
            // Passing false suppresses the error if the key is already gone; only the host key is
            // deleted, and its NativeMessagingHosts parent remains.
            Registry.CurrentUser.DeleteSubKey(path, false);
            removed++;
        }

        var manifestRemoved = false;
        try
        {
            // The manifest is deleted even when no browser key pointed at it.
            if (File.Exists(ManifestPath))
            {
                File.Delete(ManifestPath);
                manifestRemoved = true;
            }
        }
        catch (IOException)
        {
            output.WriteLine("Nao foi possivel apagar o manifesto (em uso).");
            return 1;
        }
        output.WriteLine($"Ponte desregistrada de {removed} navegador(es){(manifestRemoved ? " e manifesto removido" : "")}.");
        return 0;
    }

    /// <summary>
    /// Returns an empty case-insensitive set when the file is missing, unparsable or lacks an
    /// allowed_origins array; non-string and blank entries are skipped.
    /// </summary>
    public static HashSet<string> ReadAllowedOrigins(string manifestPath)
    {
        var origins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(manifestPath)) return origins;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(manifestPath));
            if (!doc.RootElement.TryGetProperty("allowed_origins", out var list) ||
                list.ValueKind != JsonValueKind.Array)
                return origins;
            foreach (var item in list.EnumerateArray())
                if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                    origins.Add(item.GetString()!);
        }
        catch (JsonException) { /* manifesto ilegivel: começa do zero, o JSON ja não era servivel */ }
        return origins;
    }
}
