/*
 * Stand-in for Microsoft.Web.WebView2 (WebView2 runs only on Windows). It keeps the namespaces,
 * names and signatures of the members that the app uses, and renders nothing. Instead it is a text
 * bridge: each line read on standard input is a message from the page (Source = the navigated
 * URL), each PostWebMessageAsJson is one line on standard output, and a line
 * "GET <url> [range]" raises WebResourceRequested through the registered filters and prints
 * "RESPONSE <status> <body length> | <header> | <header>…" (or "RESPONSE unhandled").
 * Navigate raises NavigationStarting, then NavigationCompleted, which succeeds when the URL maps to
 * an existing file of a SetVirtualHostNameToFolderMapping folder. CapturePreviewAsync writes a PNG
 * of the window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
  public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
  public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }
  public enum CoreWebView2WebResourceContext { All, Document, Stylesheet, Image, Media, Font, Script, XmlHttpRequest, Fetch, TextTrack, EventSource, Websocket, Manifest, SignedExchange, Ping, CspViolationReport, Other }
  public enum CoreWebView2WebErrorStatus { Unknown, CertificateCommonNameIsIncorrect, CertificateExpired, ClientCertificateContainsErrors, CertificateRevoked, CertificateIsInvalid, ServerUnreachable, Timeout, ErrorHttpInvalidServerResponse, ConnectionAborted, ConnectionReset, Disconnected, CannotConnect, HostNameNotResolved, OperationCanceled, RedirectFailed, UnexpectedError }

  public sealed class CoreWebView2EnvironmentOptions {
    /// <summary>
    /// Only AdditionalBrowserArguments is kept. The language, target version and single sign-on
    /// arguments are dropped, while the WebView2 class keeps each of them as a property.
    /// </summary>
    public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null, string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false) {
      AdditionalBrowserArguments = additionalBrowserArguments;
    }
    public string AdditionalBrowserArguments { get; set; }
  }

  public sealed class CoreWebView2Environment {
    public string UserDataFolder { get; private set; }
    /// <summary>
    /// browserExecutableFolder and options are ignored, and a null userDataFolder stays null.
    /// WebView2 instead starts a browser and fills in a default user data folder.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null) {
      return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
    }
    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers) {
      var response = new CoreWebView2WebResourceResponse { Content = Content, StatusCode = StatusCode, ReasonPhrase = ReasonPhrase };
      foreach (string line in (Headers ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)) {
        int colon = line.IndexOf(':');
        if (colon > 0) response.Headers.AppendHeader(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
      }
      return response;
    }
  }

  /// <summary>
  /// Nothing in this stub reads these settings, so changing one has no effect here. In WebView2
  /// each one changes what the browser allows.
  /// </summary>
  public sealed class CoreWebView2Settings {
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreHostObjectsAllowed { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool IsPinchZoomEnabled { get; set; } = true;
    public bool IsSwipeNavigationEnabled { get; set; } = true;
  }

  /// <summary>Name/value pairs in order; names compare without case, as in HTTP.</summary>
  public class CoreWebView2HttpHeaders : IEnumerable<KeyValuePair<string, string>> {
    readonly List<KeyValuePair<string, string>> items = new List<KeyValuePair<string, string>>();
    public string GetHeader(string name) {
      foreach (var item in items) if (string.Equals(item.Key, name, StringComparison.OrdinalIgnoreCase)) return item.Value;
      return null;
    }
    public bool Contains(string name) { return GetHeader(name) != null; }
    internal void Add(string name, string value) { items.Add(new KeyValuePair<string, string>(name, value)); }
    internal void Remove(string name) { items.RemoveAll(item => string.Equals(item.Key, name, StringComparison.OrdinalIgnoreCase)); }
    public IEnumerator<KeyValuePair<string, string>> GetEnumerator() { return items.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
  }
  public sealed class CoreWebView2HttpRequestHeaders : CoreWebView2HttpHeaders {
    public void SetHeader(string name, string value) { Remove(name); Add(name, value); }
    public void RemoveHeader(string name) { Remove(name); }
  }
  public sealed class CoreWebView2HttpResponseHeaders : CoreWebView2HttpHeaders {
    public void AppendHeader(string name, string value) { Add(name, value); }
  }

  public sealed class CoreWebView2WebResourceRequest {
    public string Uri { get; set; }
    public string Method { get; set; } = "GET";
    public Stream Content { get; set; }
    public CoreWebView2HttpRequestHeaders Headers { get; } = new CoreWebView2HttpRequestHeaders();
  }
  public sealed class CoreWebView2WebResourceResponse {
    public Stream Content { get; set; }
    public int StatusCode { get; set; }
    public string ReasonPhrase { get; set; }
    public CoreWebView2HttpResponseHeaders Headers { get; } = new CoreWebView2HttpResponseHeaders();
  }

  public sealed class CoreWebView2Deferral {
    readonly Action done;
    int completed;
    internal CoreWebView2Deferral(Action done) { this.done = done; }
    public void Complete() { if (Interlocked.Exchange(ref completed, 1) == 0) done(); }
  }

  public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
    internal CoreWebView2Deferral Deferral;
    internal Action Done;
    public CoreWebView2WebResourceRequest Request { get; internal set; }
    public CoreWebView2WebResourceContext ResourceContext { get; internal set; }
    public CoreWebView2WebResourceResponse Response { get; set; }
    public CoreWebView2Deferral GetDeferral() { return Deferral ?? (Deferral = new CoreWebView2Deferral(Done)); }
  }
  public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
    public string Uri { get; internal set; }
    public bool Handled { get; set; }
  }
  public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs {
    public string Uri { get; internal set; }
    public bool Cancel { get; set; }
  }
  public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs {
    public bool Cancel { get; set; }
    public bool Handled { get; set; }
  }
  public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs {
    public bool IsSuccess { get; internal set; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
  }
  public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
    readonly string text;
    internal CoreWebView2WebMessageReceivedEventArgs(string source, string text) {
      Source = source;
      this.text = text;
      // Each page message is one raw input line turned into a JSON string, so WebMessageAsJson is
      // always a quoted string and TryGetWebMessageAsString never throws. In WebView2 a page can
      // post any JSON value, and that method throws when the value is not a string.
      WebMessageAsJson = new JavaScriptSerializer().Serialize(text);
    }
    public string Source { get; private set; }
    public string WebMessageAsJson { get; private set; }
    public string TryGetWebMessageAsString() { return text; }
  }

  public sealed class CoreWebView2 {
    static readonly object output = new object();
    static readonly TextWriter Out = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
    readonly Control host;
    readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    readonly List<KeyValuePair<Regex, CoreWebView2WebResourceContext>> filters = new List<KeyValuePair<Regex, CoreWebView2WebResourceContext>>();
    bool reading;

    internal CoreWebView2(Control host, CoreWebView2Environment environment) { this.host = host; Environment = environment; }

    public CoreWebView2Environment Environment { get; private set; }
    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    public string Source { get; private set; } = "about:blank";

    /// <summary>
    /// This stub never raises NewWindowRequested, FrameNavigationStarting or DownloadStarting,
    /// unlike WebView2, which raises them for new windows, frame navigations and downloads.
    /// </summary>
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

    internal static void Print(string line) { lock (output) Out.WriteLine(line); }

    /// <summary>
    /// accessKind is ignored, so every mapped folder behaves the same. In WebView2, Deny and
    /// DenyCors restrict access from other origins.
    /// </summary>
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) {
      folders[hostName] = folderPath;
    }
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) {
      // The filter's * matches any run of characters, as WebView2's URI filters do.
      filters.Add(new KeyValuePair<Regex, CoreWebView2WebResourceContext>(
        new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase), ResourceContext));
    }
    public void PostWebMessageAsJson(string webMessageAsJson) { Print(webMessageAsJson); }

    /// <summary>The mapped file for an https URL on a mapped host, or null.</summary>
    string MappedFile(string url) {
      Uri uri;
      string folder;
      if (!System.Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https" || !folders.TryGetValue(uri.Host, out folder)) return null;
      string file = Path.GetFullPath(Path.Combine(folder, System.Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
      return file.StartsWith(Path.GetFullPath(folder), StringComparison.Ordinal) && File.Exists(file) ? file : null;
    }

    public void Navigate(string uri) {
      host.BeginInvoke(new Action(() => {
        var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
        if (NavigationStarting != null) NavigationStarting(this, starting);
        if (starting.Cancel) return;
        Source = uri;
        bool found = MappedFile(uri) != null;
        if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs {
          IsSuccess = found, WebErrorStatus = found ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.HostNameNotResolved });
        if (found && !reading) {
          reading = true;
          new Thread(ReadInput) { IsBackground = true, Name = "WebView2 stand-in input" }.Start();
        }
      }));
    }

    /// <summary>Standard input stands for the page: one line is one message or one GET.</summary>
    void ReadInput() {
      var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
      string line;
      while ((line = input.ReadLine()) != null) {
        string text = line;
        try {
          host.BeginInvoke(new Action(() => {
            if (text.StartsWith("GET ", StringComparison.Ordinal)) Request(text.Substring(4).Trim());
            else if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs(Source, text));
          }));
        } catch (InvalidOperationException) { return; }
      }
    }

    void Request(string text) {
      string[] parts = text.Split(new[] { ' ' }, 2);
      var request = new CoreWebView2WebResourceRequest { Uri = parts[0] };
      if (parts.Length == 2) request.Headers.SetHeader("Range", parts[1].Trim());
      // Every request is reported as Media with method GET, whatever resource it names, unlike
      // WebView2, which reports the real method and context.
      var args = new CoreWebView2WebResourceRequestedEventArgs { Request = request, ResourceContext = CoreWebView2WebResourceContext.Media };
      args.Done = () => Task.Run(() => Answer(args.Response, request.Uri));
      // A filter matches on its URI alone and its ResourceContext is ignored, whereas WebView2
      // also requires the request's context to match.
      if (WebResourceRequested == null || !filters.Any(f => f.Key.IsMatch(request.Uri))) {
        string file = MappedFile(request.Uri);
        Answer(file == null ? null : Environment.CreateWebResourceResponse(File.OpenRead(file), 200, "OK", ""), request.Uri);
        return;
      }
      WebResourceRequested(this, args);
      if (args.Deferral == null) Task.Run(() => Answer(args.Response, request.Uri));
    }

    /// <summary>Reads the whole body, as a page would, and prints one line about the answer.</summary>
    static void Answer(CoreWebView2WebResourceResponse response, string uri) {
      if (response == null) { Print("RESPONSE unhandled " + uri); return; }
      long length = 0;
      try {
        if (response.Content != null) {
          byte[] buffer = new byte[65536];
          int count;
          while ((count = response.Content.Read(buffer, 0, buffer.Length)) > 0) length += count;
        }
      } catch (IOException) {
      } finally {
        if (response.Content != null) response.Content.Dispose();
      }
      Print("RESPONSE " + response.StatusCode + " " + length + string.Concat(response.Headers.Select(h => " | " + h.Key + ": " + h.Value)));
    }

    public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream) {
      // The picture is of the whole form as WinForms draws it, made synchronously, rather than of
      // the rendered page as in WebView2.
      Control window = host.FindForm() ?? host;
      using (var bitmap = new Bitmap(Math.Max(1, window.Width), Math.Max(1, window.Height))) {
        window.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
        bitmap.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
      }
      return Task.FromResult(0);
    }
  }
}

namespace Microsoft.Web.WebView2.WinForms {
  using Microsoft.Web.WebView2.Core;

  /// <summary>The WinForms control; it paints only its background.</summary>
  public class WebView2 : Control {
    public CoreWebView2 CoreWebView2 { get; private set; }
    public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
    public bool AllowExternalDrop { get; set; } = true;
    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
      // With no environment given, the core's Environment stays null, where WebView2 creates a
      // default environment.
      if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, environment);
      return Task.FromResult(0);
    }
  }
}
