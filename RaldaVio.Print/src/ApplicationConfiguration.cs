/*
 * The WinForms start-up settings that newer .NET generates, written out for net48.
 */
namespace RaldaVio.Print;

internal static class ApplicationConfiguration
{
	public static void Initialize()
	{
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
	}
}
