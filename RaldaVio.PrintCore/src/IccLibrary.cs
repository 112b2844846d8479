/*
 * Maintains a local library of ICC colour profiles and empties the print-job spool. IccLibrary
 * collects .icc/.icm files from one or two folders and checks each file's header signature. Its
 * Import method returns an existing library path when the profile is already present, and copies
 * the file into the primary folder otherwise. JobsPurge checks a spool path by its last two folder
 * names, then deletes the folder depth-first, removing links without following them.
 */
using System.Security.Cryptography;
using System.Text;

namespace RaldaVio.PrintCore;

public static class IccLibrary
{
    public const string EnvOverride = "RALDAVIO_ICC_LIBRARY";

    /// <summary>
    /// When the environment variable is set to anything but whitespace, it replaces the default
    /// path entirely and is returned without normalising.
    /// </summary>
    public static string PrimaryDirectory()
    {
        var environment = Environment.GetEnvironmentVariable(EnvOverride);
        if (!string.IsNullOrWhiteSpace(environment)) return environment;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "raldavio", "minirip", "icc-profiles");
    }

    /// <summary>
    /// The saved-profiles folder is only searched when no override is set, so an override confines
    /// both listing and Import's inside-library check to that one folder; Import never writes to
    /// the second folder.
    /// </summary>
    private static IEnumerable<string> Directories()
    {
        yield return PrimaryDirectory();
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(EnvOverride)))
        {
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "raldavio", "icc-profiles", "minirip-saved");
        }
    }

    private static bool IsIccFile(string path)
    {
        var extension = Path.GetExtension(path);
        return extension.Equals(".icc", StringComparison.OrdinalIgnoreCase) || extension.Equals(".icm", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// ICC profiles carry the signature acsp at bytes 36–39 of their header, so only the first 40
    /// bytes are read; a shorter file, an unopenable one or any exception yields false.
    /// </summary>
    public static bool HasValidHeader(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var buffer = new byte[40];
            if (stream.Read(buffer, 0, buffer.Length) != buffer.Length) return false;
            return Encoding.ASCII.GetString(buffer, 36, 4) == "acsp";
        }
        catch { return false; }
    }

    public static IReadOnlyList<(string Name, string Path)> List()
    {
        // Entries are keyed by full path, ignoring case, so the same file reached twice is listed
        // once; the result is sorted by name without extension, ignoring case in the current
        // culture.
        var profiles = new Dictionary<string, (string Name, string Path)>(StringComparer.OrdinalIgnoreCase);
        foreach (var directory in Directories())
        {
            if (!Directory.Exists(directory)) continue;
            string[] files;
            // A folder that exists but can't be enumerated is skipped instead of failing the whole
            // listing.
            try { files = Directory.GetFiles(directory); }
            catch { continue; }
            foreach (var file in files)
            {
                if (!IsIccFile(file)) continue;
                profiles[Path.GetFullPath(file)] = (Path.GetFileNameWithoutExtension(file), Path.GetFullPath(file));
            }
        }
        return profiles.Values.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Appending one separator to the root stops a sibling with a longer name from matching: a file
    /// in icc-profiles2 is not inside icc-profiles.
    /// </summary>
    private static bool IsInside(string path, string directory)
    {
        var separator = Path.DirectorySeparatorChar;
        var normalized = Path.GetFullPath(path);
        var root = Path.GetFullPath(directory).TrimEnd(separator) + separator;
        return normalized.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Checks run from cheapest to costliest, and invalid input throws before anything is hashed or
    /// copied. The result is the source's own full path if it already lies in a library folder, or
    /// the path of a byte-identical existing profile, or else a new copy.
    /// </summary>
    public static string Import(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            throw new FileNotFoundException("O perfil ICC selecionado não foi encontrado.", sourcePath);
        if (!IsIccFile(sourcePath))
            throw new InvalidDataException("O perfil de cor deve ser um arquivo .icc ou .icm.");
        if (!HasValidHeader(sourcePath))
            throw new InvalidDataException("O arquivo selecionado não é um perfil ICC válido.");
        if (Directories().Any(directory => IsInside(sourcePath, directory)))
            return Path.GetFullPath(sourcePath);

        var digest = Hash(sourcePath);
        var length = new FileInfo(sourcePath).Length;
        // Lengths are compared first, so an existing file is only hashed when its size matches.
        foreach (var existing in List())
        {
            if (new FileInfo(existing.Path).Length == length && Hash(existing.Path) == digest)
                return existing.Path;
        }

        var directory = PrimaryDirectory();
        Directory.CreateDirectory(directory);
        var stem = Path.GetFileNameWithoutExtension(sourcePath);
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        var destination = Path.Combine(directory, stem + extension);
        // A taken name gets a numbered suffix: Proof.ICC becomes Proof.icc, then Proof (1).icc,
        // Proof (2).icc. Once suffix 999 is reached the loop stops, and Copy, which never
        // overwrites, throws.
        for (var suffix = 1; File.Exists(destination) && suffix < 1000; suffix++)
            destination = Path.Combine(directory, $"{stem} ({suffix}){extension}");
        File.Copy(sourcePath, destination, overwrite: false);
        return destination;
    }
}

/// <summary>
/// Esvaziamento do spool do PrintBridge (<c>%LOCALAPPDATA%\RaldaVio\PrintBridge\jobs</c>).
///
/// <c>EffectiveRoot</c> respeita <c>RALDAVIO_PRINT_JOBS_ROOT</c> para a suíte de testes não
/// precisar encostar no <c>%LOCALAPPDATA%</c> real.
/// </summary>
public static class JobsPurge
{
    /// <summary>Pasta padrão do spool do PrintBridge.</summary>
    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RaldaVio", "PrintBridge", "jobs");

    /// <summary>
    /// Pasta que vale apagar agora: o override da suíte quando ele está definido, o padrão
    /// caso contrário.
    /// </summary>
    public static string EffectiveRoot =>
        TestOverrides.Get("RALDAVIO_PRINT_JOBS_ROOT") ?? DefaultRoot;

    /// <summary>
    /// Aceita apenas um caminho absoluto que termina em <c>PrintBridge\jobs</c>. É a última
    /// barreira antes do apagamento, para um override vazio ou relativo qualquer não virar,
    /// por acidente, <c>C:\</c> ou o diretório de trabalho da própria tela.
    /// </summary>
    public static bool IsSafeRoot(string root)
    {
        // A blank or relative root is rejected before GetFullPath could resolve it against the
        // current directory.
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathRooted(root)) return false;
        var normalized = Path.GetFullPath(root)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!string.Equals(Path.GetFileName(normalized), "jobs", StringComparison.OrdinalIgnoreCase))
            return false;
        // The PrintBridge folder must itself have a parent, so the shortest accepted path is a
        // drive root, then PrintBridge, then jobs.
        var parent = Path.GetDirectoryName(normalized);
        return parent is not null
            && string.Equals(Path.GetFileName(parent), "PrintBridge", StringComparison.OrdinalIgnoreCase)
            && Path.GetDirectoryName(parent) is not null;
    }

    /// <summary>
    /// Apaga o conteúdo do spool inteiro, mais o próprio diretório <c>jobs</c>.
    ///
    /// Recusa um caminho inseguro ou um <c>jobs</c> que seja reparse point. Pasta ausente conta
    /// como sucesso; qualquer falha durante o apagamento devolve <c>false</c>.
    /// </summary>
    public static bool Purge(string root)
    {
        if (!IsSafeRoot(root)) return false;
        var normalized = Path.GetFullPath(root)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        try
        {
            if (!Directory.Exists(normalized)) return true;
            var directory = new DirectoryInfo(normalized);
            // A jobs folder that is itself a link is refused, instead of deleting what it points
            // to.
            if (directory.Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
            DeleteTree(directory);
            // Success means the folder is gone afterwards. Any exception during deletion, such as
            // a locked file, becomes false and may leave the spool partly deleted.
            return !Directory.Exists(normalized);
        }
        catch { return false; }
    }

    /// <summary>
    /// Every child is removed before the folder itself, because DirectoryInfo.Delete without
    /// recursion fails on a folder that isn't empty.
    /// </summary>
    private static void DeleteTree(DirectoryInfo directory)
    {
        foreach (var entry in directory.EnumerateFileSystemInfos())
        {
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                // Nunca desce dentro de um junction/symlink: apaga o link em si e segue adiante.
                entry.Attributes = FileAttributes.Normal;
                entry.Delete();
                continue;
            }
            if (entry is DirectoryInfo subdirectory)
            {
                DeleteTree(subdirectory);
                continue;
            }
            // Attributes are reset so that read-only files can be deleted.
            entry.Attributes = FileAttributes.Normal;
            entry.Delete();
        }
        directory.Delete();
    }
}
