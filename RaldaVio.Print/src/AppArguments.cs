/*
 * Turns the process arguments into an AppArguments record holding file paths, one shell command,
 * the quiet and purge flags, or an error. Parse reads tokens left to right and stops at the first
 * malformed one; conflicts between options are checked only after every token is read.
 */
using System.Linq;

namespace RaldaVio.Print;

internal enum AppCommand
{
    Run,
    Install,
    Uninstall,
    Status
}

internal sealed record AppArguments(
    string[] Paths,
    AppCommand Command,
    bool Quiet,
    bool Purge,
    string? Error)
{
    /// <summary>
    /// Le os argumentos recebidos pelo processo: arquivos finais, --shell-print e comandos da extensao Shell.
    /// Falha em opcoes desconhecidas - silenciar digitacao errada virou bug classico em ferramenta CLI.
    /// </summary>
    public static AppArguments Parse(string[] args)
    {
        // A failed parse has no paths and the Run command, so only Error tells it apart from an
        // empty run.
        AppArguments Fail(string message) => new(System.Array.Empty<string>(), AppCommand.Run, false, false, message);

        var paths = new System.Collections.Generic.List<string>();
        var command = AppCommand.Run;
        var quiet = false;
        var purge = false;

        for (var i = 0; i < args.Length; i++)
        {
            var token = args[i];

            // Option names match case-insensitively, and --shell-print takes the next argument as
            // a path even when it begins with "--".
            if (token.Equals("--shell-print", System.StringComparison.OrdinalIgnoreCase))
            {
                if (i + 1 >= args.Length)
                {
                    return Fail("--shell-print sem arquivo");
                }

                paths.Add(args[++i]);
                continue;
            }

            if (token.Equals("--install", System.StringComparison.OrdinalIgnoreCase))
            {
                // A later command overwrites an earlier one, so "--install --status" gives Status
                // with no error.
                command = AppCommand.Install;
                continue;
            }

            if (token.Equals("--uninstall", System.StringComparison.OrdinalIgnoreCase))
            {
                command = AppCommand.Uninstall;
                continue;
            }

            if (token.Equals("--status", System.StringComparison.OrdinalIgnoreCase))
            {
                command = AppCommand.Status;
                continue;
            }

            if (token.Equals("--quiet", System.StringComparison.OrdinalIgnoreCase))
            {
                quiet = true;
                continue;
            }

            if (token.Equals("--purge", System.StringComparison.OrdinalIgnoreCase))
            {
                purge = true;
                continue;
            }

            // Only unrecognised tokens with a double dash fail; a single-dash token such as "-x"
            // is kept as a path.
            if (token.StartsWith("--", System.StringComparison.Ordinal))
            {
                return Fail($"opcao desconhecida {token}");
            }

            paths.Add(token);
        }

        if (command != AppCommand.Run && paths.Count > 0)
        {
            return Fail("arquivos nao combinam com --install, --uninstall ou --status");
        }

        if (purge && command != AppCommand.Uninstall)
        {
            return Fail("--purge so vale com --uninstall");
        }

        // Blank paths are dropped only here, after the conflict check, so "--install" followed by
        // an empty argument still fails.
        return new AppArguments(paths.Where(path => !string.IsNullOrWhiteSpace(path)).ToArray(), command, quiet, purge, null);
    }
}
