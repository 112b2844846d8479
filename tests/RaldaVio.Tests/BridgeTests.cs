/*
 * The bridge's jobs, each through the built RaldaVio.PrintBridge.exe with native messages on its
 * standard input, as the browser extension sends them.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NUnit.Framework;
using static RaldaVio.Tests.Harness;

namespace RaldaVio.Tests;

public class BridgeTests
{
	const string Laser = "RaldaVio Laser";

	/// <summary>
	/// A failure reply names its reason either as "code" or as "error". If a reply has neither,
	/// GetProperty throws.
	/// </summary>
	static string Code(JsonElement reply) => reply.TryGetProperty("code", out var code) ? code.GetString()! : reply.GetProperty("error").GetString()!;

	/// <summary>The name the engine stand-in files a printer's DEVMODE and spooler jobs under.</summary>
	static string EngineName(string printer) => Convert.ToBase64String(Encoding.UTF8.GetBytes(printer.ToLowerInvariant())).Replace('/', '_');

	/// <summary>
	/// Stages a document for tests that need a job. It fails the test at once if staging is
	/// refused.
	/// </summary>
	static string Stage(string path)
	{
		var reply = Bridge(new { action = "stage_document", path });
		Assert.That(reply.GetProperty("ok").GetBoolean(), Is.True, reply.ToString());
		return reply.GetProperty("jobId").GetString()!;
	}

	[Test]
	public void SetupInstallsReportsAndUninstalls()
	{
		// The id is 32 letters from a to p, the form a Chrome extension id takes.
		var install = Mono(BridgeExe, "--install --extension-id abcdefghijklmnopabcdefghijklmnop");
		Assert.That(install.Wait(), Is.EqualTo(0), install.Errors());
		var status = Mono(BridgeExe, "--status").Text();
		Assert.That(status, Does.Contain("Extensao autorizada: chrome-extension://abcdefghijklmnopabcdefghijklmnop/"));
		Assert.That(status, Does.Contain("Registro Google\\Chrome: ok"));
		Assert.That(status, Does.Contain("Smart App Control: desconhecido"));
		Assert.That(Mono(BridgeExe, "--uninstall").Text(), Does.Contain("manifesto removido"));
		Assert.That(Mono(BridgeExe, "--status").Text(), Does.Contain("NAO REGISTRADO"));
	}

	[Test]
	public void InstallRefusesAnIdThatIsNotAnExtensionId()
	{
		var install = Mono(BridgeExe, "--install --extension-id ABC");
		// Exit code 2 means the argument was refused. The error text names the option at fault.
		Assert.That(install.Wait(), Is.EqualTo(2));
		Assert.That(install.Errors(), Does.Contain("--extension-id"));
	}

	[Test]
	public void StagingCopiesTheDocumentIntoAJobFolder()
	{
		var path = Pdf("staged.pdf");
		var reply = Bridge(new { action = "stage_document", path });
		var jobId = reply.GetProperty("jobId").GetString()!;
		Assert.That(File.ReadAllBytes(Path.Combine(JobsRoot, jobId, "staged.pdf")), Is.EqualTo(File.ReadAllBytes(path)));
		// The reply's sha256 is compared with the file's SHA-256 computed here, in lowercase hex.
		Assert.That(reply.GetProperty("sha256").GetString(), Is.EqualTo(Hex(File.ReadAllBytes(path))));
		using var job = JsonDocument.Parse(File.ReadAllText(Path.Combine(JobsRoot, jobId, "job.json")));
		Assert.That(job.RootElement.GetProperty("sourcePath").GetString(), Is.EqualTo(path));
	}

	/// <summary>
	/// BitConverter gives dash-separated uppercase pairs such as "AB-CD". Removing the dashes and
	/// lowercasing turns this into "abcd".
	/// </summary>
	static string Hex(byte[] bytes) { using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }

	[Test]
	public void StagingRefusesWhatItCannotTake()
	{
		var large = Document("large.pdf", "");
		// The length is set without writing any data, one byte over 512 MiB. The refusal is
		// therefore expected from the size alone.
		using (var file = File.OpenWrite(large)) file.SetLength(512L * 1024 * 1024 + 1);
		Assert.That(Code(Bridge(new { action = "stage_document", path = " " })), Is.EqualTo("missing_path"));
		Assert.That(Code(Bridge(new { action = "stage_document", path = "/" })), Is.EqualTo("invalid_path"));
		Assert.That(Code(Bridge(new { action = "stage_document", path = Path.Combine(Root, "none.pdf") })), Is.EqualTo("file_not_found"));
		// The file is named .exe and starts with "MZ", and it must be refused as a format.
		Assert.That(Code(Bridge(new { action = "stage_document", path = Document("tool.exe", "MZ") })), Is.EqualTo("unsupported_format"));
		Assert.That(Code(Bridge(new { action = "stage_document", path = large })), Is.EqualTo("document_too_large"));
		Assert.That(Code(Bridge(new { action = "no_such_action" })), Is.EqualTo("unknown_action"));
	}

	[Test]
	public void SegmentedStagingChecksSizeAndChecksum()
	{
		// The buffer holds 27 ASCII bytes. Begin declares that size and its checksum, and each
		// Part frame carries a base64 slice.
		var bytes = Encoding.ASCII.GetBytes("%PDF-1.4 segmented document");
		object Begin(string sha256) => new { action = "stage_document_begin", fileName = "big.pdf", size = bytes.Length, sha256 };
		object Part(int from, int count) => new { data = Convert.ToBase64String(bytes, from, count) };

		// The parts cover bytes 0–9 and then 10–26, and together they rebuild the file exactly.
		var staged = BridgeFrames(Frames(Begin(Hex(bytes)), Part(0, 10), Part(10, bytes.Length - 10)));
		Assert.That(File.ReadAllBytes(Path.Combine(JobsRoot, staged.GetProperty("jobId").GetString()!, "big.pdf")), Is.EqualTo(bytes));
		// The declared checksum here is that of a single zero byte, so the real bytes cannot match
		// it.
		Assert.That(Code(BridgeFrames(Frames(Begin(Hex(new byte[1])), Part(0, bytes.Length)))), Is.EqualTo("checksum_mismatch"));
		Assert.That(Code(BridgeFrames(Frames(Begin(Hex(bytes)), Part(0, 10)))), Is.EqualTo("incomplete_document"));
		// The second part starts again at byte 0. That sends 37 bytes for a 27-byte document.
		Assert.That(Code(BridgeFrames(Frames(Begin(Hex(bytes)), Part(0, 10), Part(0, bytes.Length)))), Is.EqualTo("invalid_segment"));
	}

	[Test]
	public void PrintingSendsTheJobWithItsDriverSettingsToTheEngine()
	{
		var printers = Bridge(new { action = "list_printers" }).GetProperty("printers");
		Assert.That(printers.EnumerateArray().Select(item => item.GetProperty("name").GetString()), Does.Contain(Laser));
		var jobId = Stage(Pdf("print.pdf"));
		var reply = Bridge(new { action = "print_job", jobId, printerName = Laser, quality = "draft", copies = 2, marginMm = 5, color = "monochrome", duplex = "long" });
		Assert.That(reply.GetProperty("ok").GetBoolean(), Is.True, reply.ToString());
		var spooled = Path.Combine(EngineData, "spool", EngineName(Laser), reply.GetProperty("spoolerJobId") + ".json");
		using var job = JsonDocument.Parse(File.ReadAllText(spooled));
		Assert.That(job.RootElement.GetProperty("copies").GetInt32(), Is.EqualTo(2));
		var devmode = Convert.FromBase64String(job.RootElement.GetProperty("devmode").GetString()!);
		Assert.That(BitConverter.ToInt16(devmode, 92), Is.EqualTo(1), "dmColor mono");
		Assert.That(BitConverter.ToInt16(devmode, 94), Is.EqualTo(2), "dmDuplex long edge");
		Assert.That(job.RootElement.GetProperty("margins").GetProperty("uniform").GetDouble(), Is.EqualTo(5), "the margin reaches the engine");
		Assert.That(Bridge(new { action = "print_job_status", printerName = Laser, spoolerJobId = reply.GetProperty("spoolerJobId").GetInt32() }).GetProperty("found").GetBoolean(), Is.True);
	}

	[Test]
	public void PrintingRefusesOptionsThePrinterOrDocumentCannotTake()
	{
		var pdf = Stage(Pdf("options.pdf"));
		var png = Stage(Document("options.png", "png"));
		// A 60 mm margin is refused as invalid_request, while 5 mm is accepted in the printing
		// test above.
		Assert.That(Code(Bridge(new { action = "print_job", jobId = pdf, printerName = Laser, quality = "normal", marginMm = 60 })), Is.EqualTo("invalid_request"));
		Assert.That(Code(Bridge(new { action = "print_job", jobId = png, printerName = Laser, quality = "normal", booklet = true })), Is.EqualTo("booklet_needs_pdf"));
		Assert.That(Code(Bridge(new { action = "print_job", jobId = pdf, printerName = Laser, quality = "normal", booklet = true, binding = "top" })), Is.EqualTo("invalid_binding"));
		Assert.That(Code(Bridge(new { action = "print_job", jobId = pdf, printerName = Laser, quality = "normal", marginMm = 5, borderlessCompensation = new { bleedMm = 2 } })), Is.EqualTo("borderless_with_margins"));
		// The id is well-formed but has never been staged.
		Assert.That(Code(Bridge(new { action = "print_job", jobId = "0123456789abcdef0123456789abcdef", printerName = Laser, quality = "normal" })), Is.EqualTo("job_gone"));
		Assert.That(Code(Bridge(new { action = "print_job", jobId = pdf, quality = "normal" })), Is.EqualTo("BAD_ARGS"));
		Assert.That(Code(Bridge(new { action = "print_job", jobId = pdf, printerName = "Nenhuma", quality = "normal" })), Is.EqualTo("failed"));
	}

	[Test]
	public void ADriverChangedSinceTheBaselineIsAskedAboutBeforePrinting()
	{
		const string Thermal = "POS-80 Termica";
		var jobId = Stage(Pdf("drift.pdf"));
		// This first plain print is the one whose driver settings the later drift check compares
		// against.
		Assert.That(Bridge(new { action = "print_job", jobId, printerName = Thermal, quality = "normal" }).GetProperty("ok").GetBoolean(), Is.True);
		var file = Path.Combine(EngineData, "printers", EngineName(Thermal) + ".devmode");
		var devmode = File.ReadAllBytes(file);
		devmode[76] = 2; // the driver now defaults to landscape
		File.WriteAllBytes(file, devmode);

		var asked = Bridge(new { action = "print_job", jobId, printerName = Thermal, quality = "normal", driftAware = true });
		Assert.That(Code(asked), Is.EqualTo("DRIVER_DRIFT"));
		var hash = asked.GetProperty("devmodeHash").GetString();
		// Sending back the devmodeHash from the drift reply together with use-live lets the print
		// go ahead. Afterwards a drift-aware print succeeds without asking again.
		var printed = Bridge(new { action = "print_job", jobId, printerName = Thermal, quality = "normal", driftChoice = "use-live", driftLiveHash = hash });
		Assert.That(printed.GetProperty("ok").GetBoolean(), Is.True, printed.ToString());
		Assert.That(Bridge(new { action = "print_job", jobId, printerName = Thermal, quality = "normal", driftAware = true }).GetProperty("ok").GetBoolean(), Is.True);
	}

	[Test]
	public void CancellingRemovesTheSpoolerJob()
	{
		var jobId = Stage(Pdf("cancel.pdf"));
		var spoolerJobId = Bridge(new { action = "print_job", jobId, printerName = Laser, quality = "normal" }).GetProperty("spoolerJobId").GetInt32();
		var reply = Bridge(new { action = "cancel_print_job", printerName = Laser, spoolerJobId });
		Assert.That(reply.GetProperty("cancelled").GetBoolean(), Is.True, reply.ToString());
		Assert.That(Bridge(new { action = "print_job_status", printerName = Laser, spoolerJobId }).GetProperty("found").GetBoolean(), Is.False);
	}

	[Test]
	public void CapabilitiesComeFromTheDriversPrintTicket()
	{
		var laser = Bridge(new { action = "get_printer_capabilities", printerName = Laser });
		Assert.That(laser.GetProperty("available").GetBoolean(), Is.True, laser.ToString());
		Assert.That(laser.GetProperty("inputBins").EnumerateArray().Select(bin => bin.GetProperty("scope").GetString()), Is.EqualTo(new[] { "page", "page", "job" }));
		Assert.That(laser.GetProperty("quality").EnumerateArray().Select(item => item.GetProperty("tier").GetString()), Is.EqualTo(new[] { "draft", "normal", "high" }));
		Assert.That(laser.GetProperty("duplex").GetProperty("longEdge").GetBoolean(), Is.True);
		Assert.That(laser.GetProperty("mediaTypes").GetArrayLength(), Is.EqualTo(2));
		var thermal = Bridge(new { action = "get_printer_capabilities", printerName = "POS-80 Termica" });
		Assert.That(thermal.GetProperty("inputBins").GetArrayLength(), Is.EqualTo(1), thermal.ToString());
		// The thermal printer's only duplex option is OneSided, under DocumentDuplex.
		Assert.That(thermal.GetProperty("duplex").GetProperty("automatic").GetBoolean(), Is.False, "one-sided, from DocumentDuplex");
		var unknown = Bridge(new { action = "get_printer_capabilities", printerName = "Nenhuma" });
		Assert.That(unknown.GetProperty("available").GetBoolean(), Is.False);
		// An unknown printer gives no capabilities, and the reply says so with reason "empty".
		Assert.That(unknown.GetProperty("reason").GetString(), Is.EqualTo("empty"));
	}

	[Test]
	public void DriverProfilesAreSavedListedLoadedAndDeleted()
	{
		var saved = Bridge(new { action = "save_driver_profile", printerName = Laser, key = "fotos", label = "Fotos", source = "printer-defaults" });
		Assert.That(saved.GetProperty("ok").GetBoolean(), Is.True, saved.ToString());
		var listed = Bridge(new { action = "list_driver_profiles", printerName = Laser }).GetProperty("profiles");
		Assert.That(listed.GetArrayLength(), Is.EqualTo(1));
		Assert.That(listed[0].GetProperty("stale").GetBoolean(), Is.False);
		var loaded = Bridge(new { action = "load_driver_profile", printerName = Laser, key = "fotos" });
		Assert.That(Convert.FromBase64String(loaded.GetProperty("devmode").GetString()!).Length, Is.EqualTo(220));
		Assert.That(Bridge(new { action = "delete_driver_profile", printerName = Laser, key = "fotos" }).GetProperty("ok").GetBoolean(), Is.True);
		// After deletion, loading the same key must report profile_gone.
		Assert.That(Code(Bridge(new { action = "load_driver_profile", printerName = Laser, key = "fotos" })), Is.EqualTo("profile_gone"));
	}

	[Test]
	public void IccProfilesAreImportedAndListed()
	{
		var profile = new byte[128];
		// "acsp" at offset 36 is the ICC profile signature. The all-zero 128 bytes imported below
		// lack it and are refused.
		Encoding.ASCII.GetBytes("acsp").CopyTo(profile, 36);
		var imported = Bridge(new { action = "import_icc_profile", path = Document("papel.icc", profile) });
		Assert.That(imported.GetProperty("ok").GetBoolean(), Is.True, imported.ToString());
		var listed = Bridge(new { action = "list_icc_profiles" }).GetProperty("profiles");
		Assert.That(listed.EnumerateArray().Select(item => item.GetProperty("path").GetString()), Does.Contain(imported.GetProperty("path").GetString()));
		Assert.That(Code(Bridge(new { action = "import_icc_profile", path = Document("falso.icc", new byte[128]) })), Is.EqualTo("invalid_request"));
		Assert.That(Code(Bridge(new { action = "import_icc_profile", path = Document("papel.txt", "x") })), Is.EqualTo("invalid_request"));
		Assert.That(Code(Bridge(new { action = "import_icc_profile", path = Path.Combine(Root, "none.icc") })), Is.EqualTo("file_not_found"));
	}

	[Test]
	public void FinishedJobsMoveIntoTheCompletedFolder()
	{
		var inbox = Path.Combine(Root, "inbox");
		Directory.CreateDirectory(inbox);
		var source = Path.Combine(inbox, "pedido.pdf");
		File.Copy(Pdf("pedido.pdf"), source);
		var jobId = Stage(source);
		var candidates = Bridge(new { action = "completed_candidates", jobIds = new[] { jobId }, baseFolder = inbox });
		Assert.That(candidates.GetProperty("candidates")[0].GetProperty("name").GetString(), Is.EqualTo("pedido.pdf"));
		// Without createFolder the move does not happen. Instead it reports that the destination
		// folder is needed.
		Assert.That(Bridge(new { action = "move_completed_jobs", jobIds = new[] { jobId }, baseFolder = inbox }).GetProperty("needsFolder").GetBoolean(), Is.True);
		var moved = Bridge(new { action = "move_completed_jobs", jobIds = new[] { jobId }, baseFolder = inbox, createFolder = true });
		Assert.That(moved.GetProperty("moved").GetArrayLength(), Is.EqualTo(1), moved.ToString());
		Assert.That(File.Exists(Path.Combine(inbox, "Concluídos", "pedido.pdf")), Is.True);
		// The move takes the source out of the inbox. A repeated move therefore skips the job with
		// reason "missing".
		Assert.That(File.Exists(source), Is.False);
		var again = Bridge(new { action = "move_completed_jobs", jobIds = new[] { jobId }, baseFolder = inbox });
		Assert.That(again.GetProperty("skipped")[0].GetProperty("reason").GetString(), Is.EqualTo("missing"));
	}

	[Test]
	public void MiniRipPoolsKeepOnlyTheRegistryFields()
	{
		var folder = Path.Combine(Root, "minirip");
		Directory.CreateDirectory(folder);
		// This first read happens before hot_folders.json is written.
		Assert.That(Bridge(new { action = "read_minirip_pools" }).GetProperty("registryFound").GetBoolean(), Is.False);
		File.WriteAllText(Path.Combine(folder, "hot_folders.json"), """{"folders":[{"id":"a","displayName":"Fotos","folderName":"fotos","secret":"x","printerPool":{"printers":["RaldaVio Laser"]}}]}""");
		var folders = Bridge(new { action = "read_minirip_pools" }).GetProperty("folders");
		Assert.That(folders[0].GetProperty("displayName").GetString(), Is.EqualTo("Fotos"));
		// Fields outside the expected set, such as "secret", must not appear in the reply.
		Assert.That(folders[0].TryGetProperty("secret", out _), Is.False);
		File.WriteAllText(Path.Combine(folder, "hot_folders.json"), "{broken");
		// Unparsable JSON yields a warning in the reply.
		Assert.That(Bridge(new { action = "read_minirip_pools" }).TryGetProperty("warning", out _), Is.True);
	}

	[Test]
	public void OfficeFilesAreConvertedToAStagedPdf()
	{
		var jobId = Stage(Office("planilha.xlsx", "Produto,Qtd\nPapel,10\n"));
		var reply = Bridge(new { action = "convert_office_to_pdf", jobId, options = new { singlePageSheets = true } });
		Assert.That(reply.GetProperty("fileName").GetString(), Is.EqualTo("planilha.pdf"), reply.ToString());
		// The PDF is read from the jobId in the reply, which may differ from the staged job. The
		// file is checked by its "%PDF-" header.
		var pdf = File.ReadAllBytes(Path.Combine(JobsRoot, reply.GetProperty("jobId").GetString()!, "planilha.pdf"));
		Assert.That(Encoding.ASCII.GetString(pdf, 0, 5), Is.EqualTo("%PDF-"));
	}

	[Test]
	public void OfficeConversionRefusesBadRequests()
	{
		var jobId = Stage(Office("carta.docx", "Prezado cliente"));
		Assert.That(Code(Bridge(new { action = "convert_office_to_pdf", jobId, options = new { quality = 500 } })), Is.EqualTo("bad_request"));
		Assert.That(Code(Bridge(new { action = "convert_office_to_pdf", jobId, engine = "word" })), Is.EqualTo("bad_request"));
		Assert.That(Code(Bridge(new { action = "convert_office_to_pdf", jobId = "0123456789abcdef0123456789abcdef" })), Is.EqualTo("missing_document"));
		// The converter setting points at a path that does not exist, so the converter is reported
		// as unavailable.
		Assert.That(Code(Bridge(new { action = "convert_office_to_pdf", jobId }, ("RALDAVIO_OFFICE_CONVERTER", Path.Combine(Root, "none")))), Is.EqualTo("converter_unavailable"));
	}

	[Test]
	public void SpeechIsSynthesizedForASentence()
	{
		var status = Bridge(new { action = "tts_status" });
		Assert.That(status.GetProperty("state").GetString(), Is.EqualTo("ready"), status.ToString());
		Assert.That(Bridge(new { action = "tts_list_voices" }).GetProperty("voices").GetArrayLength(), Is.GreaterThan(0));
		// an engine that logs while loading (Python's verbose imports, more than a pipe holds) still gets ready
		var loud = Directory.CreateDirectory(Path.Combine(Root, "loud-audio")).FullName;
		// The new audio folder shares the real engine's venv through a symbolic link, so only the
		// logging differs between the two runs.
		Start("ln", $"-s \"{Path.Combine(AudioDir, "venv")}\" \"{Path.Combine(loud, "venv")}\"").Wait();
		Assert.That(Bridge(new { action = "tts_status" }, ("RALDAVIO_AUDIO_DIR", loud), ("PYTHONVERBOSE", "2")).GetProperty("state").GetString(), Is.EqualTo("ready"));
		var jobId = Bridge(new { action = "tts_speak", text = "Documento pronto para imprimir." }).GetProperty("jobId").GetString();
		JsonElement result;
		var deadline = DateTime.UtcNow.AddSeconds(60);
		// Polls every 300 ms for up to 60 s. If the deadline passes first, reading "audio" below
		// fails the test.
		do { Thread.Sleep(300); result = Bridge(new { action = "tts_result", jobId }); }
		while (result.GetProperty("state").GetString() != "done" && DateTime.UtcNow < deadline);
		var audio = Convert.FromBase64String(result.GetProperty("audio").GetString()!);
		// "RIFF" is the WAV header. More than 10000 bytes shows real audio was produced.
		Assert.That(Encoding.ASCII.GetString(audio, 0, 4), Is.EqualTo("RIFF"));
		Assert.That(audio.Length, Is.GreaterThan(10000));
	}

	[Test]
	public void SpeechRefusesLongTextsUnknownVoicesAndAMissingEngine()
	{
		// 4001 characters must be refused as too long.
		Assert.That(Code(Bridge(new { action = "tts_speak", text = new string('a', 4001) })), Is.EqualTo("texto_longo"));
		Assert.That(Code(Bridge(new { action = "tts_speak", text = "Olá", voiceId = "xx-none" })), Is.EqualTo("unknown_voice"));
		Assert.That(Code(Bridge(new { action = "tts_cancel", jobId = "nenhum" })), Is.EqualTo("job_not_found"));
		var empty = ("RALDAVIO_AUDIO_DIR", Path.Combine(Root, "no-audio"));
		// A folder with no engine makes status report not_installed, and speech is then refused.
		Assert.That(Bridge(new { action = "tts_status" }, empty).GetProperty("state").GetString(), Is.EqualTo("not_installed"));
		Assert.That(Code(Bridge(new { action = "tts_speak", text = "Olá" }, empty)), Is.EqualTo("tts_not_installed"));
	}
}
