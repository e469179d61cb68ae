/*
 * Checks for a newer release, downloads and verifies it, and hands it to a helper process that
 * installs it. UpdateClient takes JSON requests from the interface through Handle and reports
 * every state change back as JSON through the publish callback. It uses UpdateTransport to fetch
 * first the manifest and then the package. UpdateRelease authenticates the manifest and later
 * checks the downloaded package against it. A verified package is kept in its own folder under the
 * storage directory until Install copies the helper into that folder, starts it with this
 * process's id and waits for a signal that it is ready.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

// Parses and authenticates the release manifest. The signature proves the
// release came from the private key; the packaged product includes the public
// verification key.
internal sealed class UpdateRelease {
    /// <summary>
    /// Caps the manifest in two places: Parse rejects a larger document, and UpdateTransport.Fetch
    /// uses it as the byte limit when no release is given.
    /// </summary>
    public const int MaxManifest = 32 * 1024;

    public Version Version { get; private set; }
    public string FileName { get; private set; }
    public long Size { get; private set; }
    public string Sha256 { get; private set; }
    public string Notes { get; private set; }

    public static UpdateRelease Parse(byte[] document) {
        if (document == null || document.Length > MaxManifest)
            throw new InvalidDataException("更新清单过大。");
        try {
            // The throwing encoding turns invalid UTF-8 into an exception, which the general catch
            // below reports as an unverifiable manifest.
            var strict = new UTF8Encoding(false, true);
            var serializer = new JavaScriptSerializer { MaxJsonLength = MaxManifest, RecursionLimit = 5 };
            var envelope = serializer.Deserialize<Envelope>(strict.GetString(document));
            if (envelope == null || envelope.payload == null || envelope.signature == null)
                throw new FormatException();
            byte[] payload = Convert.FromBase64String(envelope.payload);
            using (var rsa = new RSACryptoServiceProvider(
                new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey })) {
                using (var key = new StreamReader(Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("AirView.UpdateKey"))) {
                    rsa.FromXmlString(key.ReadToEnd());
                    // The signature is checked over the raw decoded payload bytes, and only after
                    // it passes are those bytes parsed. A changed field therefore fails here and
                    // is never interpreted.
                    if (!rsa.VerifyData(payload, "SHA256", Convert.FromBase64String(envelope.signature)))
                        throw new InvalidDataException("更新清单的悦投签名无效，已停止更新。");
                }
            }
            var item = serializer.Deserialize<Payload>(strict.GetString(payload));
            Version version;
            if (item == null || item.product != "airview-desktop" || item.platform != "win11-x64" ||
                !Version.TryParse(item.version, out version) || version.Build < 0 ||
                version.Revision != -1 || version.ToString(3) != item.version ||
                version.Major > 65534 || version.Minor > 65534 || version.Build > 65534 ||
                item.file != "AirView-" + item.version + "-Win11-x64.zip" ||
                item.size <= 0 || item.size > 1024L * 1024 * 1024 ||
                !Regex.IsMatch(item.sha256 ?? "", @"\A[0-9a-fA-F]{64}\z") ||
                (item.notes ?? "").Length > 2000)
                throw new InvalidDataException("更新清单与悦投 Windows 桌面版不匹配。");
            return new UpdateRelease { Version = version, FileName = item.file, Size = item.size,
                Sha256 = item.sha256, Notes = item.notes ?? "" };
        } catch (InvalidDataException) {
            // Specific validation messages pass through unchanged. Anything else, such as bad
            // Base64, bad JSON or a crypto error, becomes the generic message below.
            throw;
        } catch (Exception error) {
            throw new InvalidDataException("无法验证更新清单，请检查更新来源。", error);
        }
    }

    /// <summary>
    /// Rewinds before and after the check so the caller can reuse the stream. The size is compared
    /// first, so the hash is computed only when the length already matches.
    /// </summary>
    public void VerifyPackage(Stream stream) {
        stream.Position = 0;
        if (stream.Length != Size)
            throw new InvalidDataException("更新包大小不符，请重新下载。");
        using (SHA256 sha = SHA256.Create()) {
            // BitConverter gives uppercase hex with dashes. Removing the dashes and comparing
            // without case accepts a manifest hash written in either case.
            string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            if (!string.Equals(actual, Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("更新包完整性校验未通过，请重新下载。");
        }
        stream.Position = 0;
    }

    private sealed class Envelope { public string payload { get; set; } public string signature { get; set; } }
    private sealed class Payload {
        public string product { get; set; }
        public string platform { get; set; }
        public string version { get; set; }
        public string file { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
        public string notes { get; set; }
    }
}

// Checks a static signed manifest and, after the main process exits, applies a
// verified portable package locally.
internal sealed class UpdateClient : IDisposable {
    /// <summary>
    /// Matches the JSON sent by the interface. Only the action field is used by every request;
    /// configure also reads source and auto.
    /// </summary>
    private sealed class Request {
        public string action { get; set; }
        public string source { get; set; }
        public bool auto { get; set; }
    }
    /// <summary>
    /// An empty source selects the default release page. The lastCheck value is a display string,
    /// not a parsed date.
    /// </summary>
    private sealed class Settings { public bool auto = true; public string source = ""; public string lastCheck = ""; }

    private readonly Action<string> publish;
    private readonly Action restart;
    private readonly Func<bool> receiving;
    private readonly string storage;
    private readonly string settingsFile;
    private readonly bool preview;
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024, RecursionLimit = 5 };
    /// <summary>
    /// The assembly version is cut to three parts so it compares on equal terms with the three-part
    /// release versions that Parse accepts.
    /// </summary>
    private readonly Version current = Version.Parse(typeof(UpdateClient).Assembly.GetName().Version.ToString(3));
    private Settings settings = new Settings();
    /// <summary>
    /// Path of a staged folder whose package has passed verification. It is non-null only after a
    /// successful download, and only then is install allowed.
    /// </summary>
    private string job;
    private UpdateRelease release;
    /// <summary>
    /// The raw signed manifest bytes from the last check. A download writes them into the staged
    /// folder next to the package.
    /// </summary>
    private byte[] manifest;
    private long received;
    private string state = "idle";
    private string message = "";
    /// <summary>
    /// Tells the interface which action a retry button should run after an error.
    /// </summary>
    private string retry = "check";
    /// <summary>
    /// The first sync request triggers the startup notice or automatic check, and later syncs only
    /// republish state.
    /// </summary>
    private bool synced;
    private bool disposed;
    private bool installing;
    /// <summary>
    /// Separates a user cancel from a timeout or a Dispose, since all three cancel the same token.
    /// </summary>
    private bool manualCancel;
    /// <summary>
    /// Non-null while a check or download runs. Handle ignores every other action during that time,
    /// so two transfers never overlap.
    /// </summary>
    private CancellationTokenSource transfer;

    internal UpdateClient(string storage, bool preview, Action<string> publish,
        Func<bool> receiving, Action restart) {
        this.storage = storage;
        this.preview = preview;
        this.publish = publish;
        this.receiving = receiving;
        this.restart = restart;
        this.settingsFile = Path.Combine(storage, "settings.json");
        // In preview mode, settings are never read, the result variable is left alone and no
        // cleanup runs.
        if (preview) return;
        try {
            if (File.Exists(settingsFile)) {
                var value = json.Deserialize<Settings>(File.ReadAllText(settingsFile));
                // A file whose source fails validation is ignored and the defaults stay. An
                // unreadable or malformed file turns automatic checks off instead.
                if (value != null && UpdateTransport.ValidSource(value.source)) settings = value;
            }
        } catch {
            settings.auto = false;
            message = "未能读取更新设置，请重新配置。";
        }
        string update = Environment.GetEnvironmentVariable("AIRVIEW_UPDATE_RESULT");
        // The installer's result is read once and then cleared from this process's environment, so
        // it is shown only once and child processes do not inherit it.
        Environment.SetEnvironmentVariable("AIRVIEW_UPDATE_RESULT", null);
        if (!string.IsNullOrEmpty(update)) message = update;
        Task.Run(new Action(CleanOldJobs));
    }

    private void Publish() {
        if (disposed) return;
        publish(json.Serialize(new {
            type = "update",
            value = new {
                state, current = current.ToString(), latest = release == null ? "" : release.Version.ToString(),
                notes = release == null ? "" : release.Notes, size = release == null ? 0 : release.Size,
                received, message, source = settings.source, auto = settings.auto, @checked = settings.lastCheck,
                retry, channel = settings.source == "" ? "GitHub Releases · 官方公开版" : settings.source
            }
        }));
    }
    /// <summary>
    /// Every status change replaces the message and the retry action together, so a stale error
    /// text never stays next to a new state.
    /// </summary>
    private void Status(string next, string text = "", string action = "check") {
        state = next; message = text; retry = action; Publish();
    }
    /// <summary>
    /// Writes to a random temp file first, then replaces or moves it into place, so a failed write
    /// never leaves a truncated settings file. The in-memory settings change only after that
    /// succeeds.
    /// </summary>
    private void Save(Settings value) {
        Directory.CreateDirectory(storage);
        string file = Path.Combine(storage, Guid.NewGuid().ToString("N") + ".tmp");
        try {
            File.WriteAllText(file, json.Serialize(value));
            if (File.Exists(settingsFile)) File.Replace(file, settingsFile, null);
            else File.Move(file, settingsFile);
            settings = value;
        } finally {
            // After a successful replace or move the temp file is already gone. This only removes
            // what a failed write left behind.
            try { File.Delete(file); } catch { }
        }
    }
    private void Configure(Request request) {
        // A new source invalidates the previous check, so the release, the staged package and the
        // last-check time are all cleared.
        bool source = request.source != settings.source;
        if (!UpdateTransport.ValidSource(request.source)) {
            message = "请输入有效的 HTTPS 更新清单地址。";
            Publish();
            return;
        }
        try {
            Save(new Settings { source = request.source, auto = request.auto,
                lastCheck = source ? "" : settings.lastCheck });
        } catch {
            message = "未能保存更新设置，请检查用户目录的写入权限。";
            Publish();
            return;
        }
        if (source) { ResetRelease(); Status("idle", "已切换更新来源。", "check"); }
        else Publish();
    }

    internal void Handle(string payload) {
        Request request;
        try { request = json.Deserialize<Request>(payload); } catch { return; }
        if (request == null || disposed) return;
        // Sync is answered even in preview or while installing. On the first sync, a pending
        // message such as an installer result takes priority over the automatic check.
        if (request.action == "sync") {
            bool first = !synced;
            synced = true;
            Publish();
            if (first && !preview) {
                if (message != "") publish(json.Serialize(new { type = "notice", value = message }));
                else if (settings.auto) Fetch(false);
            }
            return;
        }
        if (preview || installing) return;
        if (transfer != null) {
            // During a transfer only cancel is honoured, and only while downloading, so a manifest
            // check cannot be cancelled halfway.
            if (request.action == "cancel" && state == "downloading") {
                manualCancel = true;
                transfer.Cancel();
            }
            return;
        }
        switch (request.action) {
            case "configure": Configure(request); break;
            case "check": Fetch(false); break;
            case "download":
                if (release != null && release.Version > current) Fetch(true);
                break;
            case "install":
                // Install can run from the ready state or be retried after an install error, but
                // not after a download error.
                if (job != null && (state == "ready" || (state == "error" && retry == "install")))
                    Install();
                break;
        }
    }

    private void ResetRelease() {
        release = null;
        manifest = null;
        received = 0;
        DiscardJob();
    }

    /// <summary>
    /// Runs on the caller's context, so state fields are changed between awaits, not on worker
    /// threads. A check clears the old release; a download keeps the release and manifest and drops
    /// only an earlier staged package.
    /// </summary>
    private async void Fetch(bool download) {
        byte[] document = null;
        string package = null;
        string stage = null;
        if (download) DiscardJob(); else ResetRelease();
        received = 0;
        // Keeping this instance lets the progress callback and the finally block recognise their
        // own transfer. The limit is 25 seconds for a check and 1800 for a download.
        var pending = transfer = new CancellationTokenSource();
        var token = pending.Token;
        pending.CancelAfter(TimeSpan.FromSeconds(download ? 1800 : 25));
        string source = settings.source;
        Status(download ? "downloading" : "checking", "", "check");
        try {
            if (!download) {
                document = await Task.Run(() => {
                    using (var output = new MemoryStream()) {
                        UpdateTransport.Fetch(source, null, output, null, token);
                        return output.ToArray();
                    }
                });
                // Cancellation can arrive after the worker has already finished, so it is checked
                // again before any result is accepted.
                token.ThrowIfCancellationRequested();
                release = UpdateRelease.Parse(document);
                manifest = document;
                settings.lastCheck = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                // A failure to save the check time is ignored. The time is still updated in memory
                // because settings is the same object.
                try { Save(settings); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                if (release.Version > current) Status("available");
                else Status("current", release.Version < current ? "当前版本高于此更新来源中的版本。" : "");
            } else {
                stage = Path.Combine(storage, Guid.NewGuid().ToString("N"));
                var progress = new Progress<long>(value => {
                    // Progress that arrives after this transfer ended or changed state is dropped,
                    // so a late report cannot overwrite a newer status.
                    if (transfer == pending && state == "downloading") { received = value; Publish(); }
                });
                package = Path.Combine(stage, "package.zip");
                await Task.Run(() => {
                    Directory.CreateDirectory(stage);
                    File.WriteAllBytes(Path.Combine(stage, "manifest.json"), manifest);
                    // CreateNew fails if the file already exists, and the folder name is a fresh
                    // GUID, so each download writes only into its own new folder.
                    using (var output = new FileStream(package, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        UpdateTransport.Fetch(source, release, output, progress, token);
                });
                token.ThrowIfCancellationRequested();
                received = release.Size;
                Status("verifying");
                await Task.Run(() => {
                    using (var input = File.OpenRead(package)) release.VerifyPackage(input);
                });
                token.ThrowIfCancellationRequested();
                job = stage;
                // Clearing stage hands the folder over to job, so the finally block does not
                // delete the package that has just been verified.
                stage = null;
                Status("ready");
            }
        } catch (Exception error) {
            // Only a user cancel during a download returns to available. A timeout, or a cancel
            // from Dispose, is shown as a connection timeout.
            if (pending.IsCancellationRequested && download && manualCancel) {
                received = 0;
                Status("available", "下载已取消。");
            } else {
                string text = pending.IsCancellationRequested ? "连接超时，请稍后重试。" :
                    error is InvalidDataException ? error.Message :
                    download && (error is IOException || error is UnauthorizedAccessException) ?
                    "下载未完成，请检查网络和磁盘空间。" :
                    "无法连接更新来源，请检查网络和更新地址。";
                Status("error", text, download ? "download" : "check");
            }
        } finally {
            // A failed or cancelled download removes its partial folder here.
            if (stage != null) CleanJob(stage);
            transfer = null;
            manualCancel = false;
            pending.Dispose();
        }
    }

    private async void Install() {
        installing = true;
        Status("installing", "正在准备更新，完成后将自动重启。请保持悦投开启。");
        try {
            // The receiving state is read here, before the work moves to a worker thread, and
            // passed to Prepare as a value.
            bool receive = receiving();
            string error = await Task.Run(() => Prepare(receive));
            if (disposed) return;
            // After a successful restart request, installing stays true, so Dispose keeps the
            // staged folder the helper is using.
            if (error == null) { restart(); return; }
            Status("error", error, "install");
        } catch {
            Status("error", "未能启动安装程序，请检查目录权限，或重新下载免安装包。", "install");
        }
        installing = false;
    }

    private string Prepare(bool receive) {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        string updater = Path.Combine(job, "AirView.Update.exe");
        string failure = Path.Combine(job, "error.txt");
        // Any error file left by an earlier attempt is removed, so only a report from this run can
        // be shown.
        File.Delete(failure);
        File.Copy(Path.Combine(root, "AirView.Update.exe"), updater, true);
        var info = new ProcessStartInfo(updater,
            Process.GetCurrentProcess().Id + (receive ? " --receive" : ""))
            { WorkingDirectory = job, UseShellExecute = false };
        info.EnvironmentVariables["AIRVIEW_UPDATE_ROOT"] = root;
        // The named event is created before the helper starts and is tied to this job by the
        // folder name. The loop waits up to 180 times 250 ms, which is 45 seconds, for the signal.
        // If the helper exits first, its error file supplies the message.
        using (var ready = new EventWaitHandle(false, EventResetMode.ManualReset,
            "Local\\AirViewPrepared_" + Path.GetFileName(job)))
        using (var process = Process.Start(info)) {
            for (int i = 0; i < 180; i++) {
                if (ready.WaitOne(250)) return null;
                if (process.HasExited)
                    return File.Exists(failure) ? File.ReadAllText(failure) :
                        "安装准备失败，请重新下载完整安装包。";
            }
        }
        return "准备更新超时，请检查磁盘状态后重试。";
    }
    private void DiscardJob() { if (job != null) CleanJob(job); job = null; }
    /// <summary>
    /// Removes staged folders last written more than two days ago, for example those left by an
    /// earlier run that ended unexpectedly.
    /// </summary>
    private void CleanOldJobs() {
        try {
            foreach (string directory in Directory.GetDirectories(storage))
                if (Directory.GetLastWriteTimeUtc(directory) < DateTime.UtcNow.AddDays(-2)) CleanJob(directory);
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    private void CleanJob(string dir) {
        try {
            // Deletes only a direct child of storage with a 32-hex-digit name that is not a
            // reparse point. It then removes the known file names and deletes the folder without
            // recursing, so a folder holding anything else stays in place.
            if (!Regex.IsMatch(Path.GetFileName(dir), "^[0-9a-f]{32}$") ||
                Path.GetDirectoryName(dir) != storage ||
                (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) return;
            foreach (string name in new[] { "package.zip", "manifest.json", "error.txt", "AirView.Update.exe" })
                File.Delete(Path.Combine(dir, name));
            Directory.Delete(dir, false);
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Marks the client disposed so later callbacks publish nothing, and stops any transfer.
    /// </summary>
    public void Dispose() {
        disposed = true;
        if (transfer != null) transfer.Cancel();
        if (!installing) DiscardJob();
    }
}

// The update transport uses GitHub Releases by default. A nonempty source is
// another HTTPS manifest address, and the package is resolved relative to it.
// Every redirect is validated before it is followed.
internal static class UpdateTransport {
    private const string Releases = "https://github.com/belmetra/AirView/releases/";

    internal static bool ValidSource(string value) {
        // An empty value means the default release page and needs no further checks.
        if (value == "") return true;
        Uri uri;
        if (string.IsNullOrEmpty(value) || value.Length > 2048 || value.Any(char.IsWhiteSpace) ||
            value.Contains("\\") || !Uri.TryCreate(value, UriKind.Absolute, out uri)) return false;
        return ValidAddress(uri);
    }
    private static bool ValidAddress(Uri uri) {
        if (uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 || uri.Host.Length == 0)
            return false;
        // Plain HTTP is accepted only for loopback host names, so a local test server can be used.
        return uri.Scheme == Uri.UriSchemeHttps ||
            (uri.Scheme == Uri.UriSchemeHttp && (uri.Host == "127.0.0.1" ||
             uri.Host == "[::1]" || uri.Host == "localhost"));
    }

    internal static Uri Target(string source, UpdateRelease release) {
        if (source == "") return new Uri(Releases + (release == null
            ? "latest/download/latest.json"
            : "download/v" + release.Version + "/" + release.FileName));
        if (!ValidSource(source)) throw new InvalidDataException("请输入有效的 HTTPS 更新清单地址。");
        var uri = new Uri(source);
        return release == null ? uri : new Uri(uri, release.FileName);
    }

    private static void Copy(Stream input, Stream output, long limit,
        IProgress<long> progress, CancellationToken token) {
        byte[] buffer = new byte[81920];
        Stopwatch report = Stopwatch.StartNew();
        int count;
        while ((count = input.Read(buffer, 0, buffer.Length)) > 0) {
            token.ThrowIfCancellationRequested();
            // The limit is checked before each write, so output never grows past the expected size
            // even if the server sends no Content-Length.
            if (output.Position + count > limit) throw new InvalidDataException("更新文件超过预期大小，已停止下载。");
            output.Write(buffer, 0, count);
            // Progress is reported at most about once every 150 ms to keep the number of interface
            // updates low.
            if (progress != null && report.ElapsedMilliseconds >= 150) {
                progress.Report(output.Position);
                report.Restart();
            }
        }
        token.ThrowIfCancellationRequested();
    }

    internal static Uri Redirect(Uri current, string location, bool official) {
        Uri uri;
        // A relative Location is resolved against the current address. A redirect may not move
        // from HTTPS to HTTP.
        if (string.IsNullOrEmpty(location) || location.Length > 16 * 1024 ||
            location.Contains("\\") || !Uri.TryCreate(current, location, out uri) || !ValidAddress(uri) ||
            (current.Scheme == Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttps))
            throw new InvalidDataException("更新地址的跳转无效。");
        // For the default source, every hop must use HTTPS on the default port and a GitHub host.
        if (official && (uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort ||
            (uri.Host != "github.com" && uri.Host != "release-assets.githubusercontent.com" &&
             uri.Host != "objects.githubusercontent.com" &&
             uri.Host != "github-releases.githubusercontent.com")))
            throw new InvalidDataException("官方更新地址未指向 GitHub 发布服务。");
        return uri;
    }

    internal static void Fetch(string source, UpdateRelease release, Stream output,
        IProgress<long> progress, CancellationToken token) {
        long limit = release == null ? UpdateRelease.MaxManifest : release.Size;
        Uri target = Target(source, release);
        // Allows six requests, so at most five redirects lead to a final response. A redirect on
        // the sixth request ends the loop with the too-many-redirects error.
        for (int hops = 0; hops < 6; hops++) {
            token.ThrowIfCancellationRequested();
            var request = (HttpWebRequest)WebRequest.Create(target);
            request.AllowAutoRedirect = false;
            request.Timeout = request.ReadWriteTimeout = 20000;
            request.UserAgent = "AirView/" + typeof(UpdateTransport).Assembly.GetName().Version.ToString(3);
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            // Loopback requests skip any configured proxy so a local test server is reached
            // directly.
            if (target.IsLoopback) request.Proxy = null;
            // Aborting the request on cancellation also interrupts a blocked connect or read.
            using (token.Register(request.Abort))
            using (var response = (HttpWebResponse)request.GetResponse()) {
                int code = (int)response.StatusCode;
                if (code == 301 || code == 302 || code == 303 || code == 307 || code == 308) {
                    target = Redirect(target, response.Headers["Location"], source == "");
                    continue;
                }
                // A missing Content-Length gives -1 and passes this check; Copy then enforces the
                // limit byte by byte.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > limit)
                    throw new InvalidDataException("更新来源返回的文件不符合要求。");
                using (var input = response.GetResponseStream()) Copy(input, output, limit, progress, token);
                return;
            }
        }
        throw new InvalidDataException("更新地址的跳转次数过多。");
    }
}
