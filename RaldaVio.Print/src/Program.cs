/*
 * Parses the arguments and runs any non-window command directly. Otherwise only one window process
 * is kept per named instance. The first process to acquire it starts its server, repairs verbs in
 * the background and runs MainForm. Later processes forward their paths to it and exit.
 */
using RaldaVio.PrintCore.Shell;

namespace RaldaVio.Print;

internal static class Program
{
	internal const int ExitOk = 0;
	internal const int ExitFailed = 1;
	internal const int ExitBadArguments = 2;
	/// <summary>
	/// Set by MainForm when the WebView2 runtime cannot start.
	/// </summary>
	internal const int ExitNoWebView = 3;

	[STAThread]
	private static int Main(string[] args)
	{
		var arguments = AppArguments.Parse(args);
		AppLog.Trace($"processo iniciou com {arguments.Paths.Length} arquivo(s)");
		if (arguments.Error is not null)
		{
			AppLog.Write("argumentos invalidos: " + arguments.Error);
			return ExitBadArguments;
		}

		if (arguments.Command != AppCommand.Run) return AppCommands.Execute(arguments);

		ApplicationConfiguration.Initialize();
		var mutexName = SingleInstance.DefaultName;
		SingleInstance.Trace = AppLog.Trace;

		// Up to 12 rounds, pausing 150 between failed deliveries, cover an owner that is closing
		// while this process starts.
		for (var attempt = 0; attempt < 12; attempt++)
		{
			var instance = SingleInstance.Acquire(mutexName);
			if (instance.IsPrimary)
			{
				using var owner = instance;
				owner.StartServer();
				_ = Task.Run(() => AppCommands.RepairVerbs());
				using var form = new MainForm(owner, arguments.Paths);
				Application.Run(form);
				return form.ExitCode;
			}

			// Esta instancia estava fechando e perdeu o mutex antes de criar o
			// pipe: aqui o pipe ja pode existir, entao tenta entregar de novo.
			instance.Dispose();
			// A launch with no files exits once the owner answers on its pipe. An owner that is
			// closing does not answer, and the next rounds wait to take over from it.
			if (arguments.Paths.Length == 0 && SingleInstance.TrySend(mutexName, arguments.Paths, 5000))
			{
				// Abertura so para a tela: a instancia existente ja a mostra.
				AppLog.Trace("entregou e saiu");
				return ExitOk;
			}
			if (arguments.Paths.Length > 0 && SingleInstance.TrySend(mutexName, arguments.Paths, 5000))
			{
				AppLog.Trace("entregou e saiu");
				return ExitOk;
			}

			AppLog.Trace($"entrega falhou na tentativa {attempt + 1}");
			Thread.Sleep(150);
		}

		// Dono do mutex travado ou nao respondendo: melhor nao travar o usuario.
		AppLog.Write("nao foi possivel entregar os arquivos a instancia aberta");
		// Even an undelivered batch ends with ExitOk.
		return ExitOk;
	}
}
