/*
 * Creates, reads back and deletes a Windows shortcut file in a desktop folder through the
 * WScript.Shell COM object. Create writes the target, working directory, icon and description.
 * TargetOf opens the same file and returns its target, or null on any failure. Remove calls
 * TargetOf and deletes the file only when the target's file name matches the app executable. Each
 * method resolves the folder the same way, from an explicit argument or else DefaultFolder, and
 * releases every COM object it creates in finally blocks.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace RaldaVio.PrintCore.Shell;

/// <summary>Rede de segurança quando o Explorer não oferece a opção no menu.</summary>
public static class DesktopShortcut
{
    public const string FileName = "Imprimir com Melhor Preço.lnk";

    private const string AppExecutable = "RaldaVio.Print.exe";

    /// <summary>Pasta da área de trabalho. <c>SpecialFolder.DesktopDirectory</c> respeita OneDrive e redirecionamento.</summary>
    public static string DefaultFolder =>
        TestOverrides.Get("RALDAVIO_PRINT_DESKTOP_PATH")
        ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    /// <summary>
    /// Create, TargetOf and Remove all build the link path here, so they always address the same
    /// file for a given folder.
    /// </summary>
    public static string PathIn(string folder) => Path.Combine(folder, FileName);

    /// <summary>
    /// Cria o atalho apontando para o executável informado e devolve o caminho do atalho.
    /// </summary>
    public static string Create(string executablePath, string? folder = null)
    {
        // Precondition: the executable path must be absolute and contain no double quote;
        // otherwise nothing is created and ArgumentException is thrown.
        if (!Path.IsPathRooted(executablePath) || executablePath.Contains('"'))
            throw new ArgumentException("Caminho do aplicativo inválido.", nameof(executablePath));

        folder ??= DefaultFolder;
        // An empty result or a missing directory throws, so the shortcut is never saved into a
        // folder that does not exist.
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            throw new DirectoryNotFoundException("A área de trabalho não foi encontrada.");

        var link = PathIn(folder);
        // The ProgID lookup returns null when the COM class is not registered, which is turned
        // into an exception here.
        var type = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("O Windows não oferece o componente de atalhos.");

        dynamic shell = Activator.CreateInstance(type)!;
        try
        {
            dynamic shortcut = shell.CreateShortcut(link);
            // The inner try releases the shortcut even if a property set or Save throws; the outer
            // finally then releases the shell.
            try
            {
                shortcut.TargetPath = executablePath;
                shortcut.WorkingDirectory = Path.GetDirectoryName(executablePath) ?? "";
                // The ",0" suffix selects the first icon resource inside the executable.
                shortcut.IconLocation = executablePath + ",0";
                shortcut.Description = "Arraste um PDF ou imagem para cá para imprimir com o Melhor Preço";
                shortcut.Save();
            }
            finally { Marshal.FinalReleaseComObject(shortcut); }
        }
        finally { Marshal.FinalReleaseComObject(shell); }

        return link;
    }

    /// <summary>Caminho-alvo do atalho, ou nulo se não for possível ler.</summary>
    public static string? TargetOf(string? folder = null)
    {
        var link = PathIn(folder ?? DefaultFolder);
        // A missing file returns null before any COM object is created.
        if (!File.Exists(link)) return null;

        var type = Type.GetTypeFromProgID("WScript.Shell");
        if (type == null) return null;

        dynamic shell = Activator.CreateInstance(type)!;
        // The catch turns failures from CreateShortcut or from the string cast into null, and the
        // finally still releases the shell.
        try
        {
            dynamic shortcut = shell.CreateShortcut(link);
            try { return (string)shortcut.TargetPath; }
            finally { Marshal.FinalReleaseComObject(shortcut); }
        }
        catch { return null; }
        finally { Marshal.FinalReleaseComObject(shell); }
    }

    /// <summary>
    /// Remove o atalho apenas se ele for nosso — outro fabricante ou adesivo feito à mão preservados.
    /// Sem isso, desmarcar a opção apagaria um atalho de mesmo nome que o cliente tivesse colocado na área de trabalho.
    /// </summary>
    public static int Remove(string? folder = null)
    {
        // The folder is resolved once, so the target check and the deletion refer to the same
        // file.
        folder ??= DefaultFolder;
        var target = TargetOf(folder);
        // Only the file name is compared, case-insensitively. For example, a target of
        // D:\Apps\RaldaVio.Print.exe counts as ours, but an unreadable shortcut or one pointing to
        // another program returns 0.
        if (target == null || !string.Equals(Path.GetFileName(target), AppExecutable, StringComparison.OrdinalIgnoreCase))
            return 0;

        File.Delete(PathIn(folder));
        return 1;
    }
}
