/*
 * Tests the updater against a local release server, started from a Python script, that publishes a
 * signed manifest for 1.0.1 and a package. Each test configures the app with that source and
 * automatic updates off, then sends check, download and install actions on the update channel and
 * reads the first state that is not a transitional one. Changing the manifest payload or one byte
 * of the package must stop the update with an error and a retry target. The helper executable run
 * with no arguments must exit 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

public class UpdateTests {
  const string Notes = "修复了若干问题";

  /// <summary>The stand-in release source (stubs/update-server) serving 1.0.1, above the app's 1.0.0.</summary>
  sealed class Source : IDisposable {
    public readonly string Folder, Url;
    readonly Process process;
    public string Manifest { get { return Path.Combine(Folder, "latest.json"); } }
    public string Package { get { return Path.Combine(Folder, "AirView-1.0.1-Win11-x64.zip"); } }

    public Source() {
      // An empty zip (its end record alone): the client checks only size and SHA-256.
      string temp = AppRun.NewHome(), zip = Path.Combine(temp, "package.zip");
      Folder = Path.Combine(temp, "site");
      File.WriteAllBytes(zip, new byte[] { 0x50, 0x4B, 5, 6 }.Concat(new byte[18]).ToArray());
      // The script gets the site folder, the package, version 1.0.1 and the notes, and its first
      // output line is read as the base URL.
      var info = new ProcessStartInfo("python3", string.Format("stubs/update-server/serve.py \"{0}\" \"{1}\" 1.0.1 {2}",
        Folder, zip, Notes)) {
        WorkingDirectory = AppRun.Root, UseShellExecute = false, RedirectStandardOutput = true,
        StandardOutputEncoding = Encoding.UTF8 };
      process = Process.Start(info);
      Url = process.StandardOutput.ReadLine();
      Assert.StartsWith("http://127.0.0.1:", Url);
    }

    public void Dispose() {
      // Kill only a server that is still running, then wait up to five seconds for it to end.
      if (!process.HasExited) process.Kill();
      process.WaitForExit(5000);
      process.Dispose();
    }
  }

  static AppRun Configured(Source source) {
    var app = new AppRun();
    // Configuring must settle in idle before any action is sent.
    Assert.Equal("idle", Send(app, "{\"action\":\"configure\",\"source\":\"" + source.Url + "\",\"auto\":false}")["state"]);
    return app;
  }

  /// <summary>Sends an update request and returns the first state it settles in.</summary>
  static Dictionary<string, object> Send(AppRun app, string request, int seconds = 30) {
    app.Send("update:" + request);
    // checking, downloading, verifying and installing are passed over, so the result is the state
    // an action ends in; seconds is handed to Message, and install uses 60.
    return app.Message("update", v => !new[] { "checking", "downloading", "verifying", "installing" }
      .Contains((string)v["state"]), seconds);
  }

  static Dictionary<string, object> Action(AppRun app, string action, int seconds = 30) {
    return Send(app, "{\"action\":\"" + action + "\"}", seconds);
  }

  [Fact]
  public void CheckDownloadAndInstallAgainstTheReleaseSource() {
    using (var source = new Source())
    using (var app = Configured(source)) {
      var found = Action(app, "check");
      Assert.Equal("available", found["state"]);
      Assert.Equal("1.0.1", found["latest"]);
      Assert.Equal(Notes, found["notes"]);
      Assert.Equal("ready", Action(app, "download")["state"]);
      // Here the helper stops at its checks (Mono's named events are per process) and exits
      // without a report, so the install ends in its error with a retry, not a hang.
      var install = Action(app, "install", 60);
      Assert.Equal("error", install["state"]);
      Assert.Equal("install", install["retry"]);
      Assert.Equal("安装准备失败，请重新下载完整安装包。", install["message"]);
    }
  }

  [Fact]
  public void ChangedManifestOrPackageStopsTheUpdate() {
    using (var source = new Source())
    using (var app = Configured(source)) {
      string signed = File.ReadAllText(source.Manifest);
      var json = new JavaScriptSerializer();
      var envelope = json.Deserialize<Dictionary<string, string>>(signed);
      // The payload is base64 JSON; only the notes inside it change and the rest of the envelope
      // stays, so the check must reject it.
      string payload = Encoding.UTF8.GetString(Convert.FromBase64String(envelope["payload"]));
      envelope["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.Replace(Notes, "改过的说明")));
      File.WriteAllText(source.Manifest, json.Serialize(envelope));
      var check = Action(app, "check");
      Assert.Equal("error", check["state"]);
      Assert.Equal("更新清单的悦投签名无效，已停止更新。", check["message"]);

      // Restoring the original text makes the check pass again, so the next failure comes from the
      // package alone.
      File.WriteAllText(source.Manifest, signed);
      Assert.Equal("available", Action(app, "check")["state"]);
      byte[] package = File.ReadAllBytes(source.Package);
      package[package.Length - 1] ^= 1;
      // Flipping the low bit of the last byte keeps the size, so only the SHA-256 comparison can
      // catch it.
      File.WriteAllBytes(source.Package, package);
      var download = Action(app, "download");
      Assert.Equal("error", download["state"]);
      Assert.Equal("download", download["retry"]);
      Assert.Equal("更新包完整性校验未通过，请重新下载。", download["message"]);
    }
  }

  [Fact]
  public void HelperWithoutArgumentsExitsOne() {
    // Runs the built helper under mono from the repository root with no arguments.
    var info = new ProcessStartInfo("mono", "out/app/AirView.Update.exe") {
      WorkingDirectory = AppRun.Root, UseShellExecute = false };
    using (var helper = Process.Start(info)) {
      Assert.True(helper.WaitForExit(30000));
      Assert.Equal(1, helper.ExitCode);
    }
  }
}
