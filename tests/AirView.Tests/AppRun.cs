/*
 * Runs the built AirView.exe as the README starts it (Mono under Xvfb, optionally inside the
 * home-lan network namespace), types page commands on its standard input and reads the messages
 * that it prints, one JSON object a line.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

sealed class AppRun : IDisposable {
  public static readonly string Root = FindRoot();
  public static readonly string Folder = Path.Combine(Root, "out", "app");
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
  readonly Process process;
  readonly BlockingCollection<string> lines = new BlockingCollection<string>();
  readonly StringBuilder seen = new StringBuilder();
  /// <summary>The HOME of this run (its data folders lie below it); hand it to a later run to restart.</summary>
  public readonly string Home;

  static string FindRoot() {
    for (string dir = AppDomain.CurrentDomain.BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir))
      if (File.Exists(Path.Combine(dir, "AirView.slnx"))) return dir;
    throw new DirectoryNotFoundException("AirView.slnx");
  }

  public static string NewHome() {
    string home = Path.Combine(Path.GetTempPath(), "airview-test-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(home);
    return home;
  }

  /// <summary>The environment of a run: its own HOME and data folder, UTF-8 file names.</summary>
  public static void Prepare(ProcessStartInfo info, string home) {
    info.EnvironmentVariables["HOME"] = home;
    info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
    info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
    info.EnvironmentVariables["LANG"] = "C.UTF-8";
  }

  /// <summary>Starts "stubs/home-lan/run xvfb-run -a mono AirView.exe ARGS" (without home-lan when homeLan is false).</summary>
  public AppRun(string arguments = "", bool homeLan = false, string home = null) {
    Home = home ?? NewHome();
    string command = (homeLan ? "stubs/home-lan/run " : "") + "xvfb-run -a mono --debug out/app/AirView.exe " + arguments;
    var info = new ProcessStartInfo("setsid", command) {
      WorkingDirectory = Root, UseShellExecute = false, RedirectStandardInput = true,
      RedirectStandardOutput = true, RedirectStandardError = true,
      StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
    Prepare(info, Home);
    process = Process.Start(info);
    process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); else lines.CompleteAdding(); };
    process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (seen) seen.AppendLine("stderr: " + e.Data); };
    process.BeginOutputReadLine();
    process.BeginErrorReadLine();
  }

  public void Send(string line) {
    process.StandardInput.Write(line + "\n");
    process.StandardInput.Flush();
  }

  /// <summary>The next printed line that matches; earlier lines are passed over.</summary>
  public string Next(Func<string, bool> match, int seconds = 20) {
    DateTime end = DateTime.UtcNow.AddSeconds(seconds);
    string line;
    while (lines.TryTake(out line, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds))) {
      lock (seen) seen.AppendLine(line);
      if (match(line)) return line;
    }
    lock (seen) throw new TimeoutException("no matching line; the run printed:\n" + seen);
  }

  /// <summary>The value of the next {"type":type,"value":…} message that matches.</summary>
  public Dictionary<string, object> Message(string type, Func<Dictionary<string, object>, bool> match = null, int seconds = 20) {
    Dictionary<string, object> value = null;
    Next(line => {
      var parsed = Parse(line);
      if (parsed == null || !(parsed.ContainsKey("type") && (string)parsed["type"] == type)) return false;
      value = parsed["value"] as Dictionary<string, object>;
      return match == null || match(value);
    }, seconds);
    return value;
  }

  public static Dictionary<string, object> Parse(string line) {
    if (!line.StartsWith("{")) return null;
    try { return Json.DeserializeObject(line) as Dictionary<string, object>; } catch (ArgumentException) { return null; }
  }

  /// <summary>Waits for the run to end and returns its exit code.</summary>
  public int Exit(int seconds = 20) {
    Assert.True(process.WaitForExit(seconds * 1000), "AirView did not exit");
    process.WaitForExit();
    return process.ExitCode;
  }

  public bool Running { get { return !process.HasExited; } }

  /// <summary>Ends the run and everything it started (one process group).</summary>
  public void Dispose() {
    if (!process.HasExited) using (var kill = Process.Start("kill", "-KILL -- -" + process.Id)) kill.WaitForExit();
    process.WaitForExit(5000);
    process.Dispose();
  }
}
