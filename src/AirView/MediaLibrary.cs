/*
 * The desktop player's library: media files kept by path in library.json of the data folder. The
 * page lists, adds and removes them through Handle, and plays each one from
 * https://media.airview.local/<id>, which Attach serves from the file through WebView2's resource
 * requests, with byte ranges so that the player can seek.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

internal sealed class MediaLibrary : IDisposable {
    private const string Prefix = "https://media.airview.local/";
    /// <summary>
    /// Content types by extension, for the extensions of PhoneHub.Media.
    /// </summary>
    private static readonly Dictionary<string, string> Types = "mp4 video/mp4|m4v video/mp4|mov video/quicktime|webm video/webm|mkv video/x-matroska|avi video/x-msvideo|wmv video/x-ms-wmv|ogv video/ogg|mp3 audio/mpeg|m4a audio/mp4|wav audio/wav|aac audio/aac|ogg audio/ogg|opus audio/ogg|flac audio/flac|weba audio/webm"
        .Split('|').Select(pair => pair.Split(' ')).ToDictionary(pair => "." + pair[0], pair => pair[1], StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Property names are lower-case because they double as the JSON keys in library.json; Add
    /// makes each id as 32 hex digits, with no dashes.
    /// </summary>
    private sealed class Item { public string id { get; set; } public string path { get; set; } public string name { get; set; } public long size { get; set; } }
    /// <summary>
    /// Shape of a page command such as {"action":"remove","id":"..."}; any field missing from the
    /// JSON stays null.
    /// </summary>
    private sealed class Request { public string action { get; set; } public string path { get; set; } public string id { get; set; } }
    private readonly Form owner;
    private readonly Action<string> publish;
    private readonly string file;
    /// <summary>
    /// The limits cap what Deserialize accepts from library.json and from page commands, and Handle
    /// returns early on the exceptions it catches.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024, RecursionLimit = 5 };
    /// <summary>
    /// The constructor replaces this list, Add appends to it, and Publish lists the items in this
    /// order.
    /// </summary>
    private List<Item> items = new List<Item>();
    /// <summary>
    /// Attach sets this field; Serve needs it to build responses, and Dispose needs it to
    /// unsubscribe.
    /// </summary>
    private CoreWebView2 core;

    internal MediaLibrary(Form owner, Action<string> publish, string dataFolder) {
        this.owner = owner; this.publish = publish;
        file = Path.Combine(dataFolder, "library.json");
        // A missing, unreadable or malformed library starts empty.
        try { if (File.Exists(file)) items = json.Deserialize<List<Item>>(File.ReadAllText(file)) ?? new List<Item>(); } catch (Exception) { items = new List<Item>(); }
    }

    private void Save() {
        // The folder is created first because the data folder may not exist yet. On a write error
        // the in-memory list still holds the change, while the file keeps its older content.
        try { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllText(file, json.Serialize(items)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private void Publish() {
        // The page gets id, name, size and a URL, but never the file path; Serve maps the URL back
        // to the item through the id after Prefix.
        publish(json.Serialize(new { type = "library", value = new { items = items.Select(item => new { item.id, item.name, item.size, url = Prefix + item.id }).ToArray() } }));
    }

    /// <summary>
    /// Only existing files with a media extension are added, each path once.
    /// </summary>
    private void Add(string path) {
        try {
            FileInfo info = new FileInfo(path);
            // Paths are compared in full form and ignoring case, so "C:\A.mp4" and "c:\a.MP4" are
            // one entry. The size is read once, here.
            if (info.Exists && PhoneHub.IsMedia(info.Name) && !items.Any(item => string.Equals(item.path, info.FullName, StringComparison.OrdinalIgnoreCase)))
                items.Add(new Item { id = Guid.NewGuid().ToString("N"), path = info.FullName, name = info.Name, size = info.Length });
        } catch (ArgumentException) { } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (NotSupportedException) { }
    }

    internal void Handle(string command) {
        // "sync" skips parsing and Save and only republishes the list.
        if (command != "sync") {
            Request request;
            // Malformed JSON returns before Save and Publish, so the page gets no reply.
            try { request = json.Deserialize<Request>(command); } catch (ArgumentException) { return; } catch (InvalidOperationException) { return; }
            if (request == null) return;
            switch (request.action) {
                case "pick":
                    using (OpenFileDialog dialog = new OpenFileDialog { Title = "添加影音文件到媒体库", Multiselect = true, RestoreDirectory = true, Filter = "影音文件|" + PhoneHub.Media, CheckFileExists = true }) {
                        // Cancelling the dialog returns without saving or publishing.
                        if (dialog.ShowDialog(owner) != DialogResult.OK) return;
                        foreach (string name in dialog.FileNames) Add(name);
                    }
                    break;
                case "add": if (request.path == null) return; Add(request.path); break;
                // An unknown id removes nothing, but the list is still saved and published.
                case "remove": items.RemoveAll(item => item.id == request.id); break;
                // An unknown action returns before Save and Publish.
                default: return;
            }
            Save();
        }
        Publish();
    }

    internal void Attach(CoreWebView2 core) {
        this.core = core;
        // The filter covers every URL under Prefix in all resource contexts, so media element
        // requests reach Serve.
        core.AddWebResourceRequestedFilter(Prefix + "*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += Serve;
    }

    /// <summary>
    /// Answers the whole file with 200, or from byte N to the end with 206 for "Range: bytes=N-";
    /// an unknown id or a file that can no longer be read answers 404.
    /// </summary>
    private void Serve(object sender, CoreWebView2WebResourceRequestedEventArgs e) {
        string uri = e.Request.Uri;
        if (!uri.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return;
        // The whole rest of the URL must equal an id, so anything after the id finds no item and
        // answers 404.
        Item item = items.Find(entry => entry.id == uri.Substring(Prefix.Length));
        FileStream stream = null;
        // The share flags let other programs write, rename or delete the file while it streams.
        // Any open failure leaves stream null.
        try { if (item != null) stream = new FileStream(item.path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); } catch (Exception) { }
        if (stream == null) { e.Response = core.Environment.CreateWebResourceResponse(null, 404, "Not Found", ""); return; }
        long length = stream.Length, start = 0;
        string type;
        if (!Types.TryGetValue(Path.GetExtension(item.path), out type)) type = "application/octet-stream";
        // Only the start of the range is read, so a closed range is served to the end. On a
        // 5000-byte file "bytes=1000-1999" gives 206, Content-Length 4000 and "Content-Range:
        // bytes 1000-4999/5000".
        Match range = Regex.Match(e.Request.Headers.Contains("Range") ? e.Request.Headers.GetHeader("Range") : "", @"^bytes=(\d+)-");
        // TryParse fails when the digits overflow a long, and a start at or past the end cannot be
        // served; both answer 416 with the full length.
        if (range.Success && (!long.TryParse(range.Groups[1].Value, out start) || start >= length)) {
            stream.Dispose();
            e.Response = core.Environment.CreateWebResourceResponse(null, 416, "Range Not Satisfiable", "Content-Range: bytes */" + length);
            return;
        }
        // The stream is handed to WebView2 positioned at start, and WebView2 reads it from there.
        stream.Position = start;
        e.Response = core.Environment.CreateWebResourceResponse(stream, range.Success ? 206 : 200, range.Success ? "Partial Content" : "OK",
            "Content-Type: " + type + "\r\nContent-Length: " + (length - start) + "\r\nAccept-Ranges: bytes" +
            (range.Success ? "\r\nContent-Range: bytes " + start + "-" + (length - 1) + "/" + length : ""));
    }

    /// <summary>
    /// Only the event handler is removed; the resource filter added in Attach stays registered.
    /// </summary>
    public void Dispose() { if (core != null) core.WebResourceRequested -= Serve; }
}
