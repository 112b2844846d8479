/*
 * Hosts a local web page in WebView2, served from embedded resources under a private https origin,
 * and connects it to local printing work. File paths arrive from the command line, from other
 * launches, from drops and from the file dialog. They are staged on pool threads and posted to the
 * page as one "documents" event. Batches that come in before the page sends "ready" wait in a list
 * and are flushed in order. "native" messages run PrintActions off the UI thread and are answered
 * with a "result" event carrying the same id. Office files get a random reference kept in a map,
 * and only a request carrying such a reference converts the file.
 */
using System.Collections.Concurrent;
using RaldaVio.PrintCore;
using RaldaVio.PrintCore.Shell;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RaldaVio.Print;

internal sealed class MainForm : Form
{
	// Janela propria na mesma casa do aplicativo principal e dos endpoints que
	// ja chamam o agente local, para nao criar uma origem com permissao extra de
	// rede. A pagina nao pode navegar para outros hosts nem abrir janelas.
	private const string Host = "raldavio-print.local";
	/// <summary>
	/// Every prefix check appends "/" to this origin, so a longer host name that merely begins with
	/// this one does not pass.
	/// </summary>
	private const string Origin = "https://" + Host;

	// CSP reescrita na hora para nao carregar a do HTML. A pagina so fala com
	// este processo por chamadas de host com metodo, origem e argumentos
	// validados; a fronteira de confianca do servidor web nao muda.
	private const string ContentSecurityPolicy =
		"default-src 'none'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data: blob:; frame-src about: data: blob:; connect-src 'none'; base-uri 'none'; form-action 'none'";

	private readonly WebView2 web = new()
	{
		Dock = DockStyle.Fill,
		DefaultBackgroundColor = System.Drawing.Color.FromArgb(8, 19, 22)
	};

	private readonly SingleInstance instance;
	private readonly FileBatcher batcher;
	private readonly string[] initialPaths;
	/// <summary>
	/// Batches handed over by OnBatch before the page reported ready; only read and written on the
	/// UI thread.
	/// </summary>
	private readonly List<string[]> waitingForPage = [];
	/// <summary>
	/// Set by the page's "ready" message and never reset here.
	/// </summary>
	private bool pageReady;
	/// <summary>The last batch being staged; only read and written on the UI thread.</summary>
	private Task staging = Task.CompletedTask;

	// Referencias de conversao emitidas pela SAIDA do preparo. O agente so
	// converte um OpenXml ja preparado se o pedido trouxer a referencia que ele
	// mesmo devolveu: o que veio de uma mensagem da pagina nao vale documento.
	private readonly ConcurrentDictionary<string, string> officeRefs = new();
	/// <summary>
	/// DescribeOffice checks this before each insert: when 64 references are held the whole map is
	/// emptied, so any older reference then answers missing_document.
	/// </summary>
	private const int MaxOfficeRefs = 64;

	/// <summary>
	/// Stays 0 unless WebView2 cannot start; Main returns it after Application.Run ends.
	/// </summary>
	internal int ExitCode { get; private set; }

	public MainForm(SingleInstance instance, string[] initialPaths)
	{
		this.instance = instance;
		this.initialPaths = initialPaths;
		Text = "Imprimir com Melhor Preço";

		try
		{
			var icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
			if (icon is not null) Icon = icon;
		}
		catch
		{
			// a janela fica sem icone, nada mais
		}

		StartPosition = FormStartPosition.CenterScreen;
		// 92% da area util do monitor, no maximo 1280x860: fica melhor que
		// 1060x820 no monitor comum e nunca passa da tela em monitor pequeno.
		var workingArea = Screen.PrimaryScreen?.WorkingArea ?? new System.Drawing.Rectangle(0, 0, 1280, 800);
		// Example: a 1920x1040 working area gives 1766 and 956, capped to 1280x860; a 1366x728
		// area gives 1256x669.
		Size = new System.Drawing.Size(Math.Min(1280, (int)(workingArea.Width * 0.92)), Math.Min(860, (int)(workingArea.Height * 0.92)));
		MinimumSize = new System.Drawing.Size(880, 600);
		Controls.Add(web);

		// OnBatch is the single exit for command-line and pipe deliveries; drops and the file
		// dialog call StageAndSend directly.
		batcher = new FileBatcher(OnBatch, 1000, 8000);
		// Paths que chegaram na linha de comando entram direto no lote comum,
		// para haver um unico envio a pagina mesmo se a rajada do shell trouxer
		// outros arquivos na mesma janela de poucos milissegundos.
		if (initialPaths.Length > 0) batcher.Add(initialPaths);

		// Subscribed before the page exists; anything delivered meanwhile is held in
		// waitingForPage by OnBatch.
		instance.PathsReceived += OnPathsFromOtherInstance;
		// Starts WebView2 only once the window is first shown, so the form and its handle already
		// exist.
		Shown += async (_, _) => await InitializeWebAsync();
		// Unsubscribing stops later pipe deliveries from reaching a closed form, and the batcher
		// is disposed with it.
		FormClosed += (_, _) =>
		{
			instance.PathsReceived -= OnPathsFromOtherInstance;
			batcher.Dispose();
		};
	}

	private static string UserDataFolder => Path.Combine(AppLog.Folder, "webview");

	private async Task InitializeWebAsync()
	{
		try
		{
			// Runs before CreateAsync, because WebView2 reads
			// WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS when the environment is created.
			if (TestOverrides.ScrubWebViewEnvironment())
				AppLog.Write("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS ignorada (so vale em teste)");
			var environment = await CoreWebView2Environment.CreateAsync(null, UserDataFolder);
			await web.EnsureCoreWebView2Async(environment);
		}
		catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or InvalidOperationException or System.Runtime.InteropServices.COMException)
		{
			// Only the exception type is logged. The form then closes, and Main returns
			// ExitNoWebView.
			AppLog.Write("WebView2 indisponivel: " + ex.GetType().Name);
			MessageBox.Show(this,
				"Falta o componente WebView2 do Windows (Microsoft Edge WebView2 Runtime).\n\nInstale pelo site da Microsoft e abra de novo.",
				"Imprimir com Melhor Preço", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			ExitCode = Program.ExitNoWebView;
			Close();
			return;
		}

		var core = web.CoreWebView2;
		// Devtools so em versao de desenvolvimento, por variavel explicita.
		var devTools = TestOverrides.Get("RALDAVIO_PRINT_DEVTOOLS") == "1";
		core.Settings.AreDevToolsEnabled = devTools;
		core.Settings.AreDefaultContextMenusEnabled = devTools;
		core.Settings.AreBrowserAcceleratorKeysEnabled = devTools;
		core.Settings.IsStatusBarEnabled = false;
		core.Settings.IsZoomControlEnabled = false;
		core.Settings.IsPasswordAutosaveEnabled = false;
		core.Settings.IsGeneralAutofillEnabled = false;
		core.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Auto;

		// A origem e mapeada para os recursos embutidos e a CSP nao fica a
		// cargo do HTML: a resposta e reescrita aqui.
		core.AddWebResourceRequestedFilter(Origin + "/*", CoreWebView2WebResourceContext.All);
		// Every request under the origin is answered from the assembly, so no network fetch
		// happens for it.
		core.WebResourceRequested += ServeEmbeddedResource;
		core.NavigationStarting += (_, e) =>
		{
			if (!e.Uri.StartsWith(Origin + "/", StringComparison.Ordinal)) e.Cancel = true;
		};
		// New windows are swallowed, downloads cancelled and every permission request denied.
		core.NewWindowRequested += (_, e) => e.Handled = true;
		core.DownloadStarting += (_, e) => e.Cancel = true;
		core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
		core.WebMessageReceived += OnWebMessage;

		// Cache-buster com a versao do aplicativo: WebView2 ignora
		// Cache-Control: no-store e reusava app.js antigo por semanas.
		var version = typeof(MainForm).Assembly.GetName().Version?.ToString(3) ?? "0";
		// Example: assembly version 1.4.2 gives "?v=app-1.4.2", or "app-0" with no version.
		// ServeEmbeddedResource ignores the query, so it only makes each version's URL distinct.
		core.Navigate(Origin + "/app.html?v=" + Uri.EscapeDataString("app-" + version));
	}

	private void ServeEmbeddedResource(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
	{
		var uri = new Uri(e.Request.Uri);
		// Response is left unset for any other host.
		if (!uri.Host.Equals(Host, StringComparison.OrdinalIgnoreCase)) return;
		// Example: "/" becomes "app.html" and "/css/site.css" is looked up as "ui/css/site.css".
		// The query string never takes part.
		var path = uri.AbsolutePath == "/" ? "app.html" : uri.AbsolutePath.TrimStart('/');
		// Any path containing ".." gets a 404 without a lookup.
		var stream = path.Contains("..", StringComparison.Ordinal)
			? null
			: typeof(MainForm).Assembly.GetManifestResourceStream("ui/" + path);
		var factory = web.CoreWebView2.Environment;
		if (stream is null)
		{
			e.Response = factory.CreateWebResourceResponse(null, 404, "Not Found", "Content-Type: text/plain");
			return;
		}

		// Lowercasing first means ".JS" maps like ".js"; any extension not listed is sent as
		// application/octet-stream.
		var contentType = Path.GetExtension(path).ToLowerInvariant() switch
		{
			".html" => "text/html; charset=utf-8",
			".js" => "text/javascript; charset=utf-8",
			".css" => "text/css; charset=utf-8",
			_ => "application/octet-stream"
		};
		e.Response = factory.CreateWebResourceResponse(stream, 200, "OK",
			"Content-Type: " + contentType + "\r\nCache-Control: no-store\r\nContent-Security-Policy: " + ContentSecurityPolicy);
	}

	private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
	{
		// Apenas app.js da propria origem fala com este processo.
		if (!e.Source.StartsWith(Origin + "/", StringComparison.Ordinal)) return;
		System.Text.Json.JsonElement message;
		try
		{
			using var document = System.Text.Json.JsonDocument.Parse(e.WebMessageAsJson);
			// The clone outlives the disposed JsonDocument. Malformed JSON, non-objects, a missing
			// "kind" and unknown kinds are all dropped silently.
			message = document.RootElement.Clone();
		}
		catch
		{
			return;
		}
		if (message.ValueKind != System.Text.Json.JsonValueKind.Object) return;
		if (!message.TryGetProperty("kind", out var kindProperty)) return;
		switch (kindProperty.GetString())
		{
			case "native":
				HandleNative(message);
				break;
			case "app":
				HandleApp(message, e);
				break;
		}
	}

	private void HandleNative(System.Text.Json.JsonElement message)
	{
		// A reply needs an Int32 id; without one, or without "request", nothing is answered.
		if (!message.TryGetProperty("id", out var idProperty) || !idProperty.TryGetInt32(out var id)) return;
		if (!message.TryGetProperty("request", out var requestProperty)) return;
		var request = requestProperty.Clone();
		// Preparo de documento pode levar segundos: nunca na thread da janela.
		_ = Task.Run(() =>
		{
			object response;
			try
			{
				// The whole branch, including IsLocalOfficeConvert, is inside the try, so any
				// exception becomes the generic error reply. The reply reuses the id so the page
				// can match it to its request.
				response = IsLocalOfficeConvert(request, out var localRef) ? ConvertLocalOffice(localRef, request) : PrintActions.Handle(request);
			}
			catch (Exception ex)
			{
				AppLog.Write("acao falhou: " + ex.GetType().Name);
				response = new { ok = false, error = "Falha interna ao imprimir." };
			}
			Post(new { @event = "result", id, result = response });
		});
	}

	// O envelope nativo so carrega o identificador: o pedido de conversao vem
	// dentro do proprio request, como o agente de preparo espera.
	private static bool IsLocalOfficeConvert(System.Text.Json.JsonElement request, out string localRef)
	{
		localRef = "";
		// A convert_office_to_pdf request without a string localRef is not treated as local here
		// and goes to PrintActions.Handle.
		if (!request.TryGetProperty("action", out var actionProperty) || actionProperty.GetString() != "convert_office_to_pdf") return false;
		if (!request.TryGetProperty("localRef", out var refProperty) || refProperty.ValueKind != System.Text.Json.JsonValueKind.String) return false;
		localRef = refProperty.GetString() ?? "";
		return true;
	}

	private object ConvertLocalOffice(string localRef, System.Text.Json.JsonElement request)
	{
		// An unknown or empty reference, including one dropped when the map was cleared, yields
		// missing_document.
		if (!officeRefs.TryGetValue(localRef, out var path))
			return new { ok = false, error = "missing_document", message = "Nenhum arquivo para converter. Abra o documento de novo." };
		if (!OfficeConvert.TryParseRequest(request, out var office, out var error)) return error!;
		var result = OfficeConvert.ConvertFile(path, PrintActions.JobsRootPath, 20971520L, 90000, office!);
		var json = System.Text.Json.JsonSerializer.SerializeToElement(result);
		// Serialization is used only to log the error code when "ok" is present and not true; the
		// original result object is what gets returned.
		if (json.TryGetProperty("ok", out var okProperty) && okProperty.ValueKind != System.Text.Json.JsonValueKind.True)
			AppLog.Write("conversao de Office recusada: " + (json.TryGetProperty("error", out var code) ? code.GetString() : "?"));
		return result;
	}

	private void HandleApp(System.Text.Json.JsonElement message, CoreWebView2WebMessageReceivedEventArgs e)
	{
		var op = message.TryGetProperty("op", out var opProperty) ? opProperty.GetString() : null;
		switch (op)
		{
			case "ready":
				pageReady = true;
				// Entregas que chegaram antes da pagina existir seguem em ordem.
				var queued = waitingForPage.Count > 0;
				foreach (var batch in waitingForPage) StageAndSend(batch);
				waitingForPage.Clear();
				// Sem arquivos: pagina em branco para o botao Adicionar.
				if (initialPaths.Length == 0 && !queued)
					Post(new { @event = "empty" });
				break;
			case "pickFiles":
				PickFiles();
				break;
			case "dropFiles":
				// O WebView2 expoe o caminho real do arquivo largado.
				var paths = e.AdditionalObjects.OfType<CoreWebView2File>().Select(file => file.Path)
					.Where(path => !string.IsNullOrWhiteSpace(path)).ToArray();
				if (paths.Length > 0) StageAndSend(paths);
				break;
			case "close":
				Close();
				break;
		}
	}

	private void PickFiles()
	{
		using var dialog = new OpenFileDialog
		{
			Title = "Adicionar documentos",
			Multiselect = true,
			Filter = "Documentos (PDF, imagens, Word, Excel e PowerPoint)|*.pdf;*.jpg;*.jpeg;*.png;*.webp;*.bmp;*.tif;*.tiff;*.gif;" +
				string.Join(';', OfficeConvert.Extensions.Select(extension => "*" + extension))
				+ "|Todos os arquivos|*.*"
		};
		// Cancel or an empty selection sends nothing.
		if (dialog.ShowDialog(this) == DialogResult.OK && dialog.FileNames.Length > 0)
			StageAndSend(dialog.FileNames);
	}

	// Entrega chegando por pipe, em thread de pool: enfileira e traz a janela
	// para frente no proximo ciclo da fila da interface.
	private void OnPathsFromOtherInstance(string[] paths)
	{
		AppLog.Trace($"pipe recebeu {paths.Length}");
		// Paths enter the batcher before the handle check, so they are queued even when activation
		// is skipped.
		batcher.Add(paths);
		if (!IsHandleCreated || IsDisposed) return;
		try
		{
			// BeginInvoke throws InvalidOperationException if the handle disappears after the
			// check above, which the catch absorbs.
			BeginInvoke(new Action(() =>
			{
				if (IsDisposed) return;
				if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
				Activate();
			}));
		}
		catch (InvalidOperationException)
		{
			// janela fechando no mesmo instante
		}
	}

	private void OnBatch(IReadOnlyList<string> paths)
	{
		AppLog.Trace($"lote com {paths.Count}");
		// ToArray gives the queued delegate its own array, independent of the list passed in.
		var copy = paths.ToArray();
		if (IsDisposed || !IsHandleCreated) return;
		BeginInvoke(new Action(() =>
		{
			if (!pageReady)
			{
				waitingForPage.Add(copy);
				return;
			}
			StageAndSend(copy);
		}));
	}

	// Caminho sai da thread da interface: staging le o arquivo inteiro.
	// So o envio final volta pra ela. Cada lote espera o anterior, entao os
	// envios chegam a pagina na ordem em que os lotes vieram.
	private void StageAndSend(string[] paths)
	{
		staging = staging.ContinueWith(_ =>
		{
			var documents = new List<object>();
			// Items keep the input order. Example: [a.pdf, b.docx] yields a staged entry for
			// a.pdf, then an Office reference for b.docx, in one post.
			foreach (var path in paths)
			{
				if (OfficeConvert.NeedsConversion(path))
				{
					// Word, Excel e PowerPoint nao viram PDF aqui: entram na
					// fila com um auxiliar local para o agente de preparo
					// converter sob demanda. PDF, imagem e texto seguem o
					// caminho comum, inalterado.
					documents.Add(DescribeOffice(path));
					continue;
				}
				var result = PrintActions.StageDocumentFromPath(path);
				documents.Add(Describe(path, result));
			}
			AppLog.Trace($"enviando {documents.Count} itens a pagina");
			Post(new { @event = "documents", items = documents });
		}, TaskScheduler.Default);
	}

	// Office nao vira PDF aqui: a referencia local e o que o aplicativo web
	// manda de volta pedindo a conversao, e so ela vale.
	private object DescribeOffice(string path)
	{
		// Surrounding spaces and quotes are stripped only for the display name; the map keeps the
		// path as received.
		var name = Path.GetFileName(path.Trim().Trim('"'));
		// Example: a path ending in a separator, such as "C:\docs\", has no file name and is
		// refused.
		if (string.IsNullOrWhiteSpace(name))
			return new { ok = false, message = "Arquivo: caminho inválido." };
		if (officeRefs.Count >= MaxOfficeRefs) officeRefs.Clear();
		var localRef = Guid.NewGuid().ToString("N");
		officeRefs[localRef] = path;
		return new { ok = true, office = true, fileName = name, @ref = localRef };
	}

	private static object Describe(string path, object result)
	{
		var document = System.Text.Json.JsonSerializer.SerializeToElement(result);
		// On success only jobId, fileName, size and sha256 are forwarded to the page.
		if (document.TryGetProperty("ok", out var okProperty) && okProperty.ValueKind == System.Text.Json.JsonValueKind.True)
		{
			return new
			{
				ok = true,
				jobId = document.GetProperty("jobId").GetString(),
				fileName = document.GetProperty("fileName").GetString(),
				size = document.GetProperty("size").GetInt64(),
				sha256 = document.GetProperty("sha256").GetString()
			};
		}

		// A missing or unrecognized code falls to the generic reason. Example: file_not_found for
		// C:\x\a.pdf becomes "a.pdf: arquivo não encontrado.".
		var code = document.TryGetProperty("code", out var codeProperty) ? codeProperty.GetString() : "";
		// Sem caminho completo na tela: nome do arquivo e motivo curto.
		var name = System.IO.Path.GetFileName(path);
		if (string.IsNullOrWhiteSpace(name)) name = "Arquivo";
		var reason = code switch
		{
			"file_not_found" => "arquivo não encontrado",
			"unsupported_format" => "formato não aceito (use PDF, imagens, Word, Excel ou PowerPoint)",
			"document_too_large" => "o arquivo passa do limite de 512 MB. Reduza o PDF (exporte com imagens mais leves) ou divida em partes menores",
			"access_denied" => "sem permissão para ler o arquivo",
			"invalid_path" or "missing_path" => "caminho inválido",
			_ => "não foi possível ler o arquivo"
		};
		AppLog.Write("documento recusado: " + code);
		return new { ok = false, message = name + ": " + reason + "." };
	}

	private void Post(object message)
	{
		// Serialization happens on the calling thread; only the post itself is marshalled to the
		// UI thread.
		var json = System.Text.Json.JsonSerializer.Serialize(message);
		try
		{
			BeginInvoke(new Action(() =>
			{
				// Messages posted before CoreWebView2 exists are dropped, which is why batches
				// wait in waitingForPage until the page is ready.
				if (!IsDisposed && web.CoreWebView2 is not null) web.CoreWebView2.PostWebMessageAsJson(json);
			}));
		}
		catch (InvalidOperationException)
		{
			// janela fechando
		}
	}
}
