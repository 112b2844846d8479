/*
 * The app's shell commands: --install registers the "Imprimir com Melhor Preço" verb for each accepted
 * file type under the user's SystemFileAssociations (it starts the app with --shell-print PATH) and
 * puts the desktop shortcut; --uninstall removes both, and with --purge empties the jobs spool;
 * --status prints what is registered. --quiet prints nothing. RepairVerbs points verbs that exist at
 * this executable again after the app moved.
 */
using Microsoft.Win32;
using RaldaVio.PrintCore;
using RaldaVio.PrintCore.Shell;

namespace RaldaVio.Print;

internal static class AppCommands
{
	private const string Verb = "RaldaVioPrint";
	private const string VerbText = "Imprimir com Melhor Preço";

	private static readonly string[] FileTypes =
		new[] { ".pdf", ".jpg", ".jpeg", ".png", ".webp", ".bmp", ".tif", ".tiff", ".gif" }.Concat(OfficeConvert.Extensions).ToArray();

	private static string ExecutablePath => typeof(AppCommands).Assembly.Location;

	private static string KeyPath(string fileType) => $@"Software\Classes\SystemFileAssociations\{fileType}\shell\{Verb}";

	private static string Command => $"\"{ExecutablePath}\" --shell-print \"%1\"";

	public static int Execute(AppArguments arguments)
	{
		var output = arguments.Quiet ? TextWriter.Null : Console.Out;
		try
		{
			switch (arguments.Command)
			{
				case AppCommand.Install:
					foreach (var fileType in FileTypes) WriteVerb(fileType);
					output.WriteLine($"Menu do Explorer registrado para {FileTypes.Length} tipo(s) de arquivo.");
					output.WriteLine(Shortcut(() => "Atalho criado: " + DesktopShortcut.Create(ExecutablePath)));
					return Program.ExitOk;
				case AppCommand.Uninstall:
					var removed = 0;
					foreach (var fileType in FileTypes)
					{
						using var key = Registry.CurrentUser.OpenSubKey(KeyPath(fileType));
						if (key is null) continue;
						key.Dispose();
						Registry.CurrentUser.DeleteSubKeyTree(KeyPath(fileType), false);
						removed++;
					}
					output.WriteLine($"Menu do Explorer removido de {removed} tipo(s) de arquivo.");
					output.WriteLine(Shortcut(() => $"Atalhos removidos: {DesktopShortcut.Remove()}"));
					if (arguments.Purge)
					{
						if (!JobsPurge.Purge(JobsPurge.EffectiveRoot))
						{
							output.WriteLine("Nao foi possivel apagar os trabalhos em " + JobsPurge.EffectiveRoot);
							return Program.ExitFailed;
						}
						output.WriteLine("Trabalhos apagados.");
					}
					return Program.ExitOk;
				default:
					foreach (var fileType in FileTypes)
					{
						using var key = Registry.CurrentUser.OpenSubKey(KeyPath(fileType) + @"\command");
						var command = key?.GetValue("") as string;
						output.WriteLine($"Menu {fileType}: {(command is null ? "NAO REGISTRADO" : command == Command ? "ok" : "aponta para " + command)}");
					}
					output.WriteLine(Shortcut(() => "Atalho: " + (DesktopShortcut.TargetOf() ?? "NAO EXISTE")));
					return Program.ExitOk;
			}
		}
		catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
		{
			AppLog.Write("comando falhou: " + ex.GetType().Name);
			output.WriteLine("Falhou: " + ex.Message);
			return Program.ExitFailed;
		}
	}

	/// <summary>The shortcut needs the Windows shell; where it is missing the verbs still count.</summary>
	private static string Shortcut(Func<string> action)
	{
		try { return action(); }
		catch (Exception ex) when (ex is NotImplementedException or InvalidOperationException or System.Runtime.InteropServices.COMException or ArgumentException or DirectoryNotFoundException)
		{
			return "Atalho na area de trabalho indisponivel: " + ex.Message;
		}
	}

	private static void WriteVerb(string fileType)
	{
		using var verb = Registry.CurrentUser.CreateSubKey(KeyPath(fileType));
		verb.SetValue("", VerbText);
		verb.SetValue("MultiSelectModel", "Player");
		using var command = verb.CreateSubKey("command");
		command.SetValue("", Command);
	}

	public static void RepairVerbs()
	{
		try
		{
			foreach (var fileType in FileTypes)
			{
				using var key = Registry.CurrentUser.OpenSubKey(KeyPath(fileType) + @"\command");
				if (key?.GetValue("") is string command && command != Command) WriteVerb(fileType);
			}
		}
		catch (Exception ex)
		{
			AppLog.Write("reparo do menu falhou: " + ex.GetType().Name);
		}
	}
}
