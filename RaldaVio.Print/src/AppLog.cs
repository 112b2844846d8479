/*
 * The app's log file, app.log, under the user's local application data folder; the WebView2 data
 * lives under the same Folder. Write always records; Trace only when RALDAVIO_PRINT_TRACE is "1".
 */
using RaldaVio.PrintCore;

namespace RaldaVio.Print;

internal static class AppLog
{
	private static readonly object Gate = new();

	public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RaldaVio", "Print");

	public static void Write(string message)
	{
		try
		{
			lock (Gate)
			{
				Directory.CreateDirectory(Folder);
				File.AppendAllText(Path.Combine(Folder, "app.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.ProcessId}] {message}{Environment.NewLine}");
			}
		}
		catch
		{
			// log e so diagnostico: nunca derruba o aplicativo
		}
	}

	public static void Trace(string message)
	{
		if (TestOverrides.Get("RALDAVIO_PRINT_TRACE") == "1") Write(message);
	}
}
