/*
 * The app's jobs, each through the built RaldaVio.Print.exe under Xvfb. The WebView2 stand-in plays
 * the page from a script file and writes every message the app posts to standard output.
 */
using System.Text.Json;
using NUnit.Framework;
using static RaldaVio.Tests.Harness;

namespace RaldaVio.Tests;

public class AppTests
{
	const string Ready = """{"kind":"app","op":"ready"}""";
	const string Close = """{"kind":"app","op":"close"}""";

	/// <summary>Starts the app with files to open while the page plays <paramref name="script"/>.</summary>
	static Run App(string[] script, int stepMs, params string[] files)
	{
		var path = Document("script-" + Guid.NewGuid().ToString("N") + ".txt", string.Join("\n", script));
		return Mono(AppExe, string.Join(" ", files.Select(file => $"\"{file}\"")), null,
			("RALDAVIO_WEBVIEW_SCRIPT", path), ("RALDAVIO_WEBVIEW_STEP_MS", stepMs.ToString()));
	}

	/// <summary>The messages the app posted to its page, one JSON object a line.</summary>
	static List<JsonElement> Posted(Run run)
	{
		// Lines that do not start with "{" are not messages and are skipped. Clone makes each
		// element independent of the JsonDocument it was parsed from.
		var text = run.Text();
		return text.Split('\n').Where(line => line.StartsWith("{")).Select(line => JsonDocument.Parse(line).RootElement.Clone()).ToList();
	}

	/// <summary>
	/// Enumerable.Last throws when no message has this event, so a missing event makes the test
	/// fail with an exception rather than an assertion.
	/// </summary>
	static JsonElement Event(List<JsonElement> posted, string name) =>
		posted.Last(message => message.TryGetProperty("event", out var e) && e.GetString() == name);

	static IEnumerable<string?> FileNames(JsonElement documents) =>
		documents.GetProperty("items").EnumerateArray().Select(item => item.GetProperty("fileName").GetString());

	[Test]
	public void TwoFilesAreStagedAndListed()
	{
		var documents = Event(Posted(App([Ready, Close], 2000, Pdf("a.pdf"), Pdf("b.pdf"))), "documents");
		Assert.That(FileNames(documents), Is.EquivalentTo(new[] { "a.pdf", "b.pdf" }));
		// Each listed item must exist as a staged copy at JobsRoot/jobId/fileName.
		foreach (var item in documents.GetProperty("items").EnumerateArray())
			Assert.That(File.Exists(Path.Combine(JobsRoot, item.GetProperty("jobId").GetString()!, item.GetProperty("fileName").GetString()!)), Is.True);
	}

	[Test]
	public void ASecondStartHandsItsFileToTheFirstWindow()
	{
		// The 6000 ms step keeps the first instance running for about 18 s, which is long enough
		// for the second start to run and hand over its file.
		var first = App([Ready, Ready, Close], 6000, Pdf("first.pdf"));
		Assert.That(first.Shows("first.pdf", 30000), Is.True, first.Errors());
		var second = Mono(AppExe, $"\"{Pdf("third.pdf")}\"");
		Assert.That(second.Wait(), Is.EqualTo(0));
		Assert.That(Posted(first).Where(message => message.GetProperty("event").GetString() == "documents").SelectMany(FileNames), Does.Contain("third.pdf"));
	}

	[Test]
	public void AnEmptyStartShowsTheEmptyPage()
	{
		Assert.That(Posted(App([Ready, Close], 2000)).Select(message => message.GetProperty("event").GetString()), Does.Contain("empty"));
	}

	[Test]
	public void DroppedFilesAreStagedAndADropWithoutFilesPostsNothing()
	{
		const string Drop = """{"kind":"app","op":"dropFiles"}""";
		var posted = Posted(App([Ready, Drop, Drop + "\t" + Pdf("dropped.pdf") + "\t" + Office("dropped.docx", "Texto") + "\t" + Document("drop.csv", "a;b"), Close], 2000));
		var documents = posted.Where(message => message.GetProperty("event").GetString() == "documents").ToList();
		Assert.That(documents, Has.Count.EqualTo(1));
		var items = documents[0].GetProperty("items").EnumerateArray().ToList();
		Assert.That(items.Take(2).Select(item => item.GetProperty("fileName").GetString()), Is.EqualTo(new[] { "dropped.pdf", "dropped.docx" }));
		Assert.That(items[0].TryGetProperty("jobId", out _), Is.True, items[0].ToString());
		Assert.That(items[1].GetProperty("office").GetBoolean(), Is.True);
		// The CSV is not staged. Its item carries only a message that begins with its file name.
		Assert.That(items[2].GetProperty("message").GetString(), Does.StartWith("drop.csv: formato não aceito"));
	}

	[Test]
	public void ShellCommandsInstallReportAndUninstall()
	{
		Assert.That(Mono(AppExe, "--install").Text(), Does.Contain("Menu do Explorer registrado"));
		var status = Mono(AppExe, "--status").Text();
		Assert.That(status, Does.Contain("Menu .pdf: ok"));
		Assert.That(Mono(AppExe, "--status --quiet").Text(), Is.Empty);
		var kept = Pdf("kept.pdf");
		// Pointing the jobs root at an ordinary folder must make the purge stop with exit code 1.
		// It must also leave kept.pdf in place.
		var unsafeRoot = Mono(AppExe, "--uninstall --purge", null, ("RALDAVIO_PRINT_JOBS_ROOT", Path.Combine(Root, "docs")));
		Assert.That(unsafeRoot.Wait(), Is.EqualTo(1), "only a PrintBridge/jobs folder is purged");
		Assert.That(File.Exists(kept), Is.True);
		Directory.CreateDirectory(Path.Combine(JobsRoot, "old"));
		var uninstall = Mono(AppExe, "--uninstall --purge");
		Assert.That(uninstall.Wait(), Is.EqualTo(0), uninstall.Text());
		Assert.That(Directory.Exists(Path.Combine(JobsRoot, "old")), Is.False);
		Assert.That(Mono(AppExe, "--status").Text(), Does.Contain("Menu .pdf: NAO REGISTRADO"));
	}

	[Test]
	public void AScriptedPrintRequestComesBackAsAResult()
	{
		var print = """{"kind":"native","id":7,"request":{"action":"print_job","jobId":"{{jobId}}","printerName":"RaldaVio Laser","quality":"normal","copies":1}}""";
		var result = Event(Posted(App([Ready, print, Close], 1500, Pdf("page.pdf"))), "result");
		Assert.That(result.GetProperty("id").GetInt32(), Is.EqualTo(7));
		Assert.That(result.GetProperty("result").GetProperty("spoolerJobId").GetInt32(), Is.GreaterThan(0), result.ToString());
	}

	[Test]
	public void AnOfficeFileIsConvertedFromThePage()
	{
		var convert = """{"kind":"native","id":3,"request":{"action":"convert_office_to_pdf","localRef":"{{ref}}"}}""";
		// The 15000 ms step gives the conversion time to finish before Close arrives. "{{ref}}" is
		// filled from the ref the app posted.
		var result = Event(Posted(App([Ready, convert, Close], 15000, Office("memo.docx", "Memorando interno"))), "result");
		Assert.That(result.GetProperty("result").GetProperty("fileName").GetString(), Is.EqualTo("memo.pdf"), result.ToString());
	}
}
