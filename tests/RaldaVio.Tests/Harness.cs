/*
 * Starts the built bridge and app as the browser and the shell would, against folders of their own:
 * every setting the core reads through TestOverrides points into one temporary folder, and HOME
 * moves there too, since Mono keeps its registry and the user folders under it.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using NUnit.Framework;

namespace RaldaVio.Tests;

[SetUpFixture]
public class Harness
{
	public static string Root = "";
	static string Build => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
	public static string BridgeExe => Path.Combine(Build, "RaldaVio.PrintBridge", "RaldaVio.PrintBridge.exe");
	public static string AppExe => Path.Combine(Build, "RaldaVio.Print", "RaldaVio.Print.exe");
	public static string JobsRoot => Path.Combine(Root, "PrintBridge", "jobs");
	public static string EngineData => Path.Combine(Root, "engine");
	public static string AudioDir => Path.Combine(Root, "audio");

	[OneTimeSetUp]
	public void Prepare()
	{
		Root = Path.Combine(Path.GetTempPath(), "raldavio-tests-" + Guid.NewGuid().ToString("N")[..8]);
		Directory.CreateDirectory(Path.Combine(Root, "home"));
		Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
		foreach (var (name, folder) in new[]
		{
			("RALDAVIO_PRINT_JOBS_ROOT", JobsRoot), ("RALDAVIO_PRINT_ENGINE_DATA", EngineData),
			("RALDAVIO_DRIVER_PROFILES_ROOT", Path.Combine(Root, "profiles")), ("RALDAVIO_PRINT_BRIDGE_DIR", Path.Combine(Root, "bridge")),
			("RALDAVIO_PRINT_DESKTOP_PATH", Path.Combine(Root, "desktop")), ("RALDAVIO_AUDIO_DIR", AudioDir),
			("RALDAVIO_ICC_LIBRARY", Path.Combine(Root, "icc")), ("RALDAVIO_MINIRIP_USERDATA", Path.Combine(Root, "minirip")),
		})
			Environment.SetEnvironmentVariable(name, folder);
		Environment.SetEnvironmentVariable("RALDAVIO_TTS_IDLE_SECONDS", "20");
		// The audio setup step of the README: the data dir's venv python is this machine's python3.
		Directory.CreateDirectory(Path.Combine(AudioDir, "venv", "Scripts"));
		var python = Start("python3", "-c \"import sys; print(sys.executable)\"").Text().Trim();
		Start("ln", $"-s \"{python}\" \"{Path.Combine(AudioDir, "venv", "Scripts", "python.exe")}\"").Wait();
	}

	[OneTimeTearDown]
	public void Clean()
	{
		foreach (var rpc in Directory.GetFiles(Root, "rpc.json", SearchOption.AllDirectories))
			try { Process.GetProcessById(JsonDocument.Parse(File.ReadAllText(rpc)).RootElement.GetProperty("pid").GetInt32()).Kill(); } catch { }
		try { Directory.Delete(Root, true); } catch { }
	}

	/// <summary>A file under the test folder with the given bytes (or text).</summary>
	public static string Document(string name, object content)
	{
		var path = Path.Combine(Root, "docs", name);
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		if (content is byte[] bytes) File.WriteAllBytes(path, bytes); else File.WriteAllText(path, (string)content);
		return path;
	}

	public static string Pdf(string name) => Document(name, "%PDF-1.4\n1 0 obj << /Type /Catalog >> endobj\ntrailer << /Root 1 0 R >>\n%%EOF\n");

	/// <summary>An Office file made by LibreOffice from a text or csv file.</summary>
	public static string Office(string name, string text)
	{
		var source = Document(Path.ChangeExtension(name, name.EndsWith(".xlsx") ? ".csv" : ".txt"), text);
		Start("soffice", $"--headless --norestore --convert-to {Path.GetExtension(name).TrimStart('.')} --outdir \"{Path.GetDirectoryName(source)}\" \"{source}\"").Wait(120000);
		return Path.Combine(Path.GetDirectoryName(source)!, name);
	}

	public static Run Start(string program, string arguments, byte[]? input = null, params (string Name, string? Value)[] settings)
	{
		var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
		foreach (var (name, value) in settings)
			if (value is null) start.EnvironmentVariables.Remove(name); else start.EnvironmentVariables[name] = value;
		return new Run(Process.Start(start)!, input);
	}

	public static Run Mono(string exe, string arguments, byte[]? input = null, params (string, string?)[] settings) =>
		Start("mono", $"--debug \"{exe}\" {arguments}", input, settings);

	/// <summary>One native message or more, each a 4-byte length and its JSON, as the browser writes them.</summary>
	public static byte[] Frames(params object[] messages)
	{
		var frames = new MemoryStream();
		foreach (var message in messages)
		{
			var json = message as byte[] ?? JsonSerializer.SerializeToUtf8Bytes(message);
			frames.Write(BitConverter.GetBytes(json.Length), 0, 4);
			frames.Write(json, 0, json.Length);
		}
		return frames.ToArray();
	}

	/// <summary>Sends the messages to a new bridge process and returns its one reply.</summary>
	public static JsonElement Bridge(object message, params (string, string?)[] settings) => BridgeFrames(Frames(message), settings);

	public static JsonElement BridgeFrames(byte[] input, params (string, string?)[] settings)
	{
		var run = Mono(BridgeExe, "", input, settings);
		Assert.That(run.Wait(120000), Is.EqualTo(0), run.Errors());
		var output = run.Bytes();
		return JsonDocument.Parse(Encoding.UTF8.GetString(output, 4, BitConverter.ToInt32(output, 0))).RootElement.Clone();
	}

	public sealed class Run
	{
		readonly Process process;
		readonly MemoryStream output = new();
		readonly StringBuilder errors = new();
		readonly Task reading;

		public Run(Process process, byte[]? input)
		{
			this.process = process;
			reading = process.StandardOutput.BaseStream.CopyToAsync(output);
			process.ErrorDataReceived += (_, line) => { lock (errors) errors.AppendLine(line.Data); };
			process.BeginErrorReadLine();
			if (input is not null) process.StandardInput.BaseStream.Write(input, 0, input.Length);
			process.StandardInput.Close();
		}

		public int Wait(int timeoutMs = 60000)
		{
			if (!process.WaitForExit(timeoutMs)) { process.Kill(); Assert.Fail("timed out: " + Text()); }
			process.WaitForExit();
			reading.Wait(5000);
			return process.ExitCode;
		}

		public byte[] Bytes() { lock (output) return output.ToArray(); }
		public string Text() { Wait(); return Encoding.UTF8.GetString(Bytes()); }
		public string Errors() { lock (errors) return errors.ToString(); }

		/// <summary>Waits, without ending the process, until its output so far holds <paramref name="part"/>.</summary>
		public bool Shows(string part, int timeoutMs)
		{
			for (var waited = 0; waited < timeoutMs; waited += 100, Thread.Sleep(100))
				if (Encoding.UTF8.GetString(Bytes()).Contains(part)) return true;
			return false;
		}
	}
}
