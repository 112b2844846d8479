/*
 * STAND-IN for the WebView2 WinForms control and the CoreWebView2 members MainForm calls: there is no
 * Edge runtime on Linux. Creation always succeeds. Navigate asks WebResourceRequested for the page and
 * for each script and style it names. The page's side is played by the file that
 * RALDAVIO_WEBVIEW_SCRIPT names: one JSON web message a line, delivered in order on the UI thread once
 * the page is served, RALDAVIO_WEBVIEW_STEP_MS (default 300) apart. A quoted "{{name}}" in a line is
 * replaced by the last value of "name" that the app posted, as the page reads its jobId or ref from
 * what it was given. Files dropped on the window follow the message on its line, tab-separated paths,
 * and reach the app as CoreWebView2File objects in AdditionalObjects, as WebView2 hands them on.
 * Every PostWebMessageAsJson is written to standard output, one line each.
 * Nothing is rendered.
 */
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; }

        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this, environment ?? new CoreWebView2Environment());
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public enum CoreWebView2PreferredColorScheme { Auto, Light, Dark }
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
            => Task.FromResult(new CoreWebView2Environment());

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
            => new(content, statusCode, headers);
    }

    public class CoreWebView2WebResourceResponse(Stream? content, int statusCode, string headers)
    {
        public Stream? Content { get; } = content;
        public int StatusCode { get; } = statusCode;
        public string Headers { get; } = headers;
    }

    public class CoreWebView2WebResourceRequest(string uri)
    {
        public string Uri { get; } = uri;
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public class CoreWebView2Profile
    {
        public CoreWebView2PreferredColorScheme PreferredColorScheme { get; set; }
    }

    public class CoreWebView2File(string path)
    {
        public string Path { get; } = path;
    }

    public class CoreWebView2WebResourceRequestedEventArgs(string uri) : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; } = new(uri);
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs(string source, string json, IReadOnlyList<object> additionalObjects) : EventArgs
    {
        public string Source { get; } = source;
        public string WebMessageAsJson { get; } = json;
        public IReadOnlyList<object> AdditionalObjects { get; } = additionalObjects;
    }

    public class CoreWebView2(Control owner, CoreWebView2Environment environment)
    {
        private readonly List<string> filters = [];
        private readonly Dictionary<string, string> posted = [];

        public CoreWebView2Environment Environment { get; } = environment;
        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2Profile Profile { get; } = new();

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) => filters.Add(uri);

        public void PostWebMessageAsJson(string json)
        {
            foreach (Match match in Regex.Matches(json, "\"(\\w+)\":(\"[^\"]*\"|-?\\d+)"))
                posted[match.Groups[1].Value] = match.Groups[2].Value;
            Console.Out.WriteLine(json);
            Console.Out.Flush();
        }

        /// <summary>The content of one resource, through WebResourceRequested when a filter covers it.</summary>
        private string? Fetch(string uri)
        {
            if (!filters.Any(filter => uri.StartsWith(filter.TrimEnd('*'), StringComparison.Ordinal))) return null;
            var request = new CoreWebView2WebResourceRequestedEventArgs(uri);
            WebResourceRequested?.Invoke(this, request);
            if (request.Response is not { StatusCode: 200, Content: { } content }) return null;
            using var reader = new StreamReader(content);
            return reader.ReadToEnd();
        }

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            var page = Fetch(uri);
            if (page is null) return;
            foreach (Match match in Regex.Matches(page, "(?:src|href)=\"([^\"]+)\""))
                Fetch(new Uri(new Uri(uri), match.Groups[1].Value).AbsoluteUri);

            var script = System.Environment.GetEnvironmentVariable("RALDAVIO_WEBVIEW_SCRIPT");
            if (string.IsNullOrEmpty(script) || !File.Exists(script)) return;
            var step = int.TryParse(System.Environment.GetEnvironmentVariable("RALDAVIO_WEBVIEW_STEP_MS"), out var ms) ? ms : 300;
            var lines = File.ReadAllLines(script).Where(line => line.Trim().Length > 0).ToArray();
            Task.Run(async () =>
            {
                foreach (var line in lines)
                {
                    await Task.Delay(step);
                    if (owner.IsDisposed) return;
                    var parts = line.Split('\t');
                    var files = parts.Skip(1).Select(path => (object)new CoreWebView2File(path)).ToArray();
                    try { owner.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(uri,
                        Regex.Replace(parts[0], "\"\\{\\{(\\w+)\\}\\}\"", match => posted.TryGetValue(match.Groups[1].Value, out var value) ? value : "null"), files)))); }
                    catch (InvalidOperationException) { return; }
                }
            });
        }
    }
}
