/*
 * Installs a newer package over a portable desktop app from a separate helper process. Run checks
 * the arguments and the running parent process, takes a lock file and creates a per-job working
 * folder. Prepare then verifies the signed manifest and the package hash, and extracts every entry
 * into a staging folder. After signalling the named "prepared" event and waiting for the parent to
 * exit, Apply moves the current files into a backup folder, moves the staged files into place and
 * launches the new player. Moves that fail are undone in reverse order, and Main deletes the
 * working folder unless a warning set keep.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Instances come only from Parse, so every property has already passed the signature and shape
/// checks.
/// </summary>
internal sealed class UpdateRelease {
    /// <summary>
    /// One byte cap used three ways: the raw document check, the serializer's MaxJsonLength and the
    /// manifest file-size pre-check in Prepare.
    /// </summary>
    public const int MaxManifest = 32 * 1024;
    public Version Version { get; private set; }
    public string FileName { get; private set; }
    public long Size { get; private set; }
    public string Sha256 { get; private set; }
    public string Notes { get; private set; }
    /// <summary>
    /// The JSON has two layers: an envelope holds a base64 payload and a base64 signature over
    /// those exact payload bytes, and the payload is deserialized only after verification.
    /// InvalidDataException passes through unchanged; any other failure (bad base64, invalid UTF-8,
    /// malformed JSON, a bad key resource) is wrapped in one.
    /// </summary>
    public static UpdateRelease Parse(byte[] document) {
        if (document == null || document.Length > MaxManifest) throw new InvalidDataException("更新清单过大。");
        try {
            // The throwing decoder rejects invalid UTF-8 instead of substituting replacement
            // characters, so the parsed text cannot drift from the bytes that were signed.
            UTF8Encoding strict = new UTF8Encoding(false, true);
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = MaxManifest, RecursionLimit = 5 };
            Envelope envelope = serializer.Deserialize<Envelope>(strict.GetString(document));
            if (envelope == null || envelope.payload == null || envelope.signature == null) throw new FormatException();
            byte[] payload = Convert.FromBase64String(envelope.payload);
            // An ephemeral key container keeps the imported public key out of any persisted key
            // store.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey })) {
                using (StreamReader key = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("AirView.UpdateKey"))) rsa.FromXmlString(key.ReadToEnd());
                if (!rsa.VerifyData(payload, "SHA256", Convert.FromBase64String(envelope.signature))) throw new InvalidDataException("更新清单的悦投签名无效，已停止更新。");
            }
            Payload data = serializer.Deserialize<Payload>(strict.GetString(payload));
            Version version;
            if (data == null || data.product != "airview-desktop" || data.platform != "win11-x64" || !Version.TryParse(data.version, out version) || version.Build < 0 || version.Revision != -1 || version.ToString(3) != data.version || version.Major > 0xFFFE || version.Minor > 0xFFFE || version.Build > 0xFFFE || data.file != "AirView-" + data.version + "-Win11-x64.zip" || data.size <= 0 || data.size > 1024L * 1024 * 1024 || !Regex.IsMatch(data.sha256 ?? "", @"\A[0-9a-fA-F]{64}\z") || (data.notes ?? "").Length > 2000) throw new InvalidDataException("更新清单与悦投 Windows 桌面版不匹配。");
            return new UpdateRelease { Version = version, FileName = data.file, Size = data.size, Sha256 = data.sha256, Notes = data.notes ?? "" };
        } catch (InvalidDataException) { throw; } catch (Exception error) { throw new InvalidDataException("无法验证更新清单，请检查更新来源。", error); }
    }
    /// <summary>
    /// The stream must be seekable. Length is checked before hashing, so a wrong-sized file is
    /// rejected cheaply. The hex comparison ignores case because the manifest may use either case.
    /// The final rewind lets ZipArchive read from the start.
    /// </summary>
    public void VerifyPackage(Stream stream) {
        stream.Position = 0;
        if (stream.Length != Size) throw new InvalidDataException("更新包大小不符，请重新下载。");
        using (SHA256 sha256 = SHA256.Create()) {
            string actual = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "");
            if (!String.Equals(actual, Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新包完整性校验未通过，请重新下载。");
        }
        stream.Position = 0;
    }
    /// <summary>
    /// Property names are lower-case to match the JSON keys, since JavaScriptSerializer maps keys
    /// to properties by name.
    /// </summary>
    sealed class Envelope { public string payload { get; set; } public string signature { get; set; } }
    sealed class Payload { public string product { get; set; } public string platform { get; set; } public string version { get; set; } public string file { get; set; } public long size { get; set; } public string sha256 { get; set; } public string notes { get; set; } }
}

internal sealed class UpdateInstaller {
    const string Product = "AirView 悦投";
    const string Player = "AirView.exe";
    const string Helper = "AirView.Update.exe";
    const string Receiver = "receiver\\" + Product + ".exe";
    static readonly StringComparer Same = StringComparer.OrdinalIgnoreCase;
    /// <summary>
    /// Every name here must appear in the package. Single-component names here and in Documents are
    /// the only files allowed at the archive root; deeper entries must start with a TopLevel
    /// folder.
    /// </summary>
    static readonly string[] Required = { Player, Helper, Receiver, "airview.js", "airview.css", "index.html", "WebView2Loader.dll", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "phone\\index.html", "phone\\phone.js", "phone\\phone.css" };
    static readonly string[] TopLevel = { "art", "icons", "lucide", "phone", "receiver", "design" };
    static readonly string[] Documents = { "ThirdPartyNotices.txt", "WebView2-LICENSE.txt", "WebView2-NOTICE.txt", "README.md", "家庭影音中心需求与验收.md" };
    /// <summary>
    /// The helper runs from the job folder, which holds manifest.json and package.zip and whose
    /// name is the job id.
    /// </summary>
    readonly string job = Application.StartupPath;
    /// <summary>
    /// files lists staged relative paths in archive order. saved and replaced record only the moves
    /// that completed, so Rollback undoes exactly those.
    /// </summary>
    readonly List<string> files = new List<string>(), saved = new List<string>(), replaced = new List<string>();
    string root, work, next, backup, id;
    bool receive, keep;
    static void Require(bool valid) { if (!valid) throw new InvalidDataException("安装目录、更新包或版本不匹配，请重新下载完整更新。"); }
    /// <summary>
    /// Walks from the path up through every ancestor to the drive root and rejects any reparse
    /// point. Missing components are skipped, so the check also works before a target exists.
    /// </summary>
    static void CheckPath(string path) { for (string item = path; item != null; item = Path.GetDirectoryName(item)) try { Require((File.GetAttributes(item) & FileAttributes.ReparsePoint) == 0); } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { } }
    /// <summary>
    /// The private part must be zero, so the three-part version built here compares equal to the
    /// manifest version.
    /// </summary>
    static Version CheckBinary(string path) { CheckPath(path); FileVersionInfo info = FileVersionInfo.GetVersionInfo(path); Require(info.ProductName == Product && info.FileDescription == Product && info.FilePrivatePart == 0); return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart); }
    /// <summary>
    /// Root comes from an environment variable and must be an absolute drive path whose player is
    /// the parent's main module. The player, helper and receiver must share one version, and the
    /// sibling helper must be byte-identical to the running executable.
    /// </summary>
    Version ValidateTarget(Process parent) {
        string requested = Environment.GetEnvironmentVariable("AIRVIEW_UPDATE_ROOT") ?? ""; Require(Regex.IsMatch(requested, @"^[A-Za-z]:\\"));
        // A drive root such as "C:\" trims to "C:" (length 2) and is rejected.
        root = Path.GetFullPath(requested).TrimEnd('\\'); Require(root.Length > 3 && Directory.Exists(root) && Same.Equals(parent.MainModule.FileName, Path.Combine(root, Player)));
        string sibling = Path.Combine(root, Helper); Version current = CheckBinary(Path.Combine(root, Player));
        Require(CheckBinary(sibling) == current && CheckBinary(Path.Combine(root, Receiver)) == current);
        using (SHA256 hash = SHA256.Create()) {
            // One hash object serves both files, because each ComputeHash finalizes and
            // reinitializes its state.
            using (FileStream a = File.OpenRead(sibling)) using (FileStream b = File.OpenRead(Application.ExecutablePath)) Require(hash.ComputeHash(a).SequenceEqual(hash.ComputeHash(b)));
        }
        return current;
    }
    static string CheckName(ZipArchiveEntry entry) {
        string[] parts = entry.FullName.Split('/');
        // The type field taken from the upper 16 bits of the external attributes must be 0 or
        // 0x8000, and bits 0x410 must be clear.
        int kind = (entry.ExternalAttributes >> 16) & 0xF000;
        Require((kind == 0 || kind == 0x8000) && (entry.ExternalAttributes & 0x410) == 0);
        // Components must be non-empty, which rejects leading, trailing or doubled slashes. They
        // must also have no surrounding spaces, no trailing dot (so ".." fails), no tilde, no
        // invalid characters, and no reserved device name such as "nul.txt".
        foreach (string component in parts) Require(component.Length > 0 && component == component.Trim() && !component.EndsWith(".") && !component.Contains("~") && component.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !Regex.IsMatch(component, "^(?:CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(?:\\.|$)", RegexOptions.IgnoreCase));
        // For example, "phone/phone.js" and "README.md" pass, while "bin/x.dll" and "notes.txt"
        // fail.
        Require((parts.Length == 1 && (Required.Contains(parts[0], Same) || Documents.Contains(parts[0], Same))) || (parts.Length > 1 && TopLevel.Contains(parts[0], Same)));
        return string.Join("\\", parts);
    }
    void Prepare(Version current) {
        string manifest = Path.Combine(job, "manifest.json"), archive = Path.Combine(job, "package.zip");
        CheckPath(manifest); CheckPath(archive);
        Require(new FileInfo(manifest).Length <= UpdateRelease.MaxManifest);
        UpdateRelease release = UpdateRelease.Parse(File.ReadAllBytes(manifest)); Version version = release.Version;
        // Only strictly newer versions are installed; reinstalling the same version is refused.
        Require(version > current);
        using (FileStream package = File.OpenRead(archive)) {
            release.VerifyPackage(package);
            using (ZipArchive zip = new ZipArchive(package, ZipArchiveMode.Read)) {
                // expanded is the remaining 1 GiB budget for all uncompressed data; each entry's
                // declared length is subtracted from it.
                HashSet<string> seen = new HashSet<string>(Same); long expanded = 1024L * 1024 * 1024; byte[] buffer = new byte[81920];
                Require(zip.Entries.Count <= 4096);
                foreach (ZipArchiveEntry entry in zip.Entries) {
                    // seen is case-insensitive, so "Index.html" and "index.html" count as
                    // duplicates.
                    string relative = CheckName(entry); Require(entry.Length >= 0 && entry.Length <= expanded && seen.Add(relative)); expanded -= entry.Length;
                    string old = Path.Combine(root, relative), tempFile = Path.Combine(next, relative);
                    // An installed directory with a file's name would make the later move fail
                    // after other files had already been replaced.
                    CheckPath(old); CheckPath(tempFile); Require(!Directory.Exists(old));
                    Directory.CreateDirectory(Path.GetDirectoryName(tempFile));
                    // CreateNew fails rather than overwrite an already-staged file.
                    using (Stream reader = entry.Open())
                    using (FileStream writer = new FileStream(tempFile, FileMode.CreateNew, FileAccess.Write)) {
                        // The copy stops as soon as the data would exceed the declared length, and
                        // the final length must match it exactly.
                        int count; while ((count = reader.Read(buffer, 0, buffer.Length)) > 0) { Require(writer.Position + count <= entry.Length); writer.Write(buffer, 0, count); }
                        Require(writer.Length == entry.Length);
                    }
                    files.Add(relative);
                }
                // seen holds backslash-joined names, the same form used in Required.
                Require(Required.All(seen.Contains));
            }
        }
        // The staged executables must carry the manifest's version, not just the manifest.
        foreach (string file in new[] { Player, Helper, Receiver }) Require(CheckBinary(Path.Combine(next, file)) == version);
    }
    static void Move(string from, string to) {
        CheckPath(from); CheckPath(to); Directory.CreateDirectory(Path.GetDirectoryName(to));
        // Retries up to 20 times, 150 ms apart (about 3 s), only for the two listed HResult codes;
        // any other IOException is rethrown at once.
        for (int attempt = 0; ; attempt++) try { File.Move(from, to); break; } catch (IOException error) { if (attempt >= 20 || ((error.HResult & 0xFFFF) != 32 && (error.HResult & 0xFFFF) != 33)) throw; Thread.Sleep(150); }
    }
    void Replace() {
        // true sorts first, so the player is backed up before anything else.
        foreach (string file in files.OrderByDescending(f => Same.Equals(f, Player))) {
            string old = Path.Combine(root, file);
            if (File.Exists(old)) {
                Move(old, Path.Combine(backup, file)); saved.Add(file);
            }
        }
        // false sorts first, so the new player moves in last, after all its other files are
        // already in place.
        foreach (string file in files.OrderBy(f => Same.Equals(f, Player))) { Move(Path.Combine(next, file), Path.Combine(root, file)); replaced.Add(file); }
    }
    Process Launch(string ready, string result) {
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(root, Player), receive ? "--receive" : "") { WorkingDirectory = root, UseShellExecute = false };
        // The new process gets the ready event name and a result message instead of the root
        // variable.
        info.EnvironmentVariables.Remove("AIRVIEW_UPDATE_ROOT"); info.EnvironmentVariables["AIRVIEW_UPDATE_READY"] = ready; info.EnvironmentVariables["AIRVIEW_UPDATE_RESULT"] = result;
        return Process.Start(info);
    }
    bool RunNewVersion() {
        string name = "Local\\AirViewReady_" + Guid.NewGuid().ToString("N");
        // A random name per launch means only this launch's signal is accepted.
        using (EventWaitHandle ready = new EventWaitHandle(false, EventResetMode.ManualReset, name)) using (Process process = Launch(name, ""))
            for (int tick = 0; tick < 180; tick++) { if (ready.WaitOne(250)) return true; if (process.HasExited) throw new IOException("新版未能启动。"); }
        return false;
    }
    bool Rollback() {
        bool complete = true; replaced.Reverse(); saved.Reverse();
        // New files go back to staging first, then the backups are restored. Each failure is
        // recorded and the loop continues.
        foreach (string file in replaced) try { Move(Path.Combine(root, file), Path.Combine(next, file)); } catch { complete = false; }
        foreach (string file in saved) try { Move(Path.Combine(backup, file), Path.Combine(root, file)); } catch { complete = false; }
        return complete;
    }
    /// <summary>
    /// Setting keep stops Main from deleting the working folder that holds the backup.
    /// </summary>
    void Alert(string reason) { keep = true; MessageBox.Show(reason + "\n\n安装目录：" + root + "\n更新备份：" + backup, Product, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    /// <summary>
    /// Returns 0 when the new version signalled ready, 2 after a rollback, and 3 on a timeout.
    /// After a complete rollback the old player is relaunched with no event name and a failure
    /// message.
    /// </summary>
    int Apply() {
        try {
            Replace(); if (RunNewVersion()) return 0;
        } catch { if (!Rollback()) Alert("部分文件被占用，未能完整还原。请退出悦投后从备份目录还原文件。"); else try { using (Launch("", "升级失败，已恢复原版。请关闭其他悦投窗口后重试。")) { } } catch { Alert("已恢复原版，请手动打开安装目录内的 AirView.exe。"); } return 2; }
        Alert("新版仍在启动，暂未确认界面就绪。已保留原版备份。"); return 3;
    }
    int Run(string[] args) {
        // The 32-hex folder name is the job id, which is reused in the event name and the
        // temporary folder name.
        id = Path.GetFileName(job); Require(Regex.IsMatch(id, "^[a-f0-9]{32}$") && Same.Equals(Path.GetFileName(Application.ExecutablePath), Helper));
        Require(args.Length == 1 || (args.Length == 2 && args[1] == "--receive"));
        int target; Require(int.TryParse(args[0], out target) && target > 0); receive = args.Length == 2;
        // OpenExisting throws if the parent did not create the event, which ends the run before
        // any file is touched.
        using (Process parent = Process.GetProcessById(target)) using (EventWaitHandle prepared = EventWaitHandle.OpenExisting("Local\\AirViewPrepared_" + id)) {
            Version current = ValidateTarget(parent);
            // CreateNew with no sharing lets only one helper work on a root at a time, and
            // DeleteOnClose removes the lock when the using block ends.
            using (FileStream safety = new FileStream(Path.Combine(root, ".av-update.lock"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) {
                string temporary = Path.Combine(root, ".av-update-" + id); Require(!Directory.Exists(temporary)); Directory.CreateDirectory(temporary);
                work = temporary; next = Path.Combine(work, "next"); backup = Path.Combine(work, "old");
                // The parent is signalled only after staging is complete; if it has not exited
                // within 30 s, the run returns 1 without touching installed files.
                Prepare(current); Require(!parent.HasExited); prepared.Set();
                if (!parent.WaitForExit(30000)) return 1;
                return Apply();
            }
        }
    }
    [STAThread] static int Main(string[] args) {
        UpdateInstaller installer = new UpdateInstaller();
        try { return installer.Run(args); }
        catch (Exception error) {
            // error.txt is written only after root is set, and CreateNew never overwrites an
            // existing file.
            try { if (installer.root != null) using (StreamWriter writer = new StreamWriter(new FileStream(Path.Combine(installer.job, "error.txt"), FileMode.CreateNew))) writer.Write(error is UnauthorizedAccessException ? "无法写入悦投目录，请在可写目录解压后使用。" : error is IOException ? "更新文件无法读写，请检查剩余空间并关闭其他悦投窗口。" : "更新包或程序版本校验失败，请重新下载。"); } catch { }
            return 1;
        } finally {
            // Before deleting, the working path must still equal the expected temporary folder and
            // contain no reparse point.
            if (installer.work != null && !installer.keep) try { string temporary = Path.Combine(installer.root, ".av-update-" + installer.id); Require(Same.Equals(Path.GetFullPath(installer.work), temporary)); CheckPath(installer.work); Directory.Delete(installer.work, true); } catch { }
        }
    }
}
