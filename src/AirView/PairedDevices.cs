/*
 * The senders that the receiver child registered in clients.txt of its profile folder, one
 * "<44-character base64 key>,<name>" a line. Lists them for the page and removes one on request,
 * but only while the receiver is stopped, because a running child owns the file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class PairedDevices {
  private static readonly string clients = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AirView", "Receiver", "clients.txt");
  private static readonly JavaScriptSerializer json = new JavaScriptSerializer();

  internal static void Handle(string command, bool stopped, Action<string> publish) {
    string[] lines = File.Exists(clients) ? File.ReadAllLines(clients) : new string[0];
    if (command != "sync") {
      Request request;
      try { request = json.Deserialize<Request>(command); } catch (ArgumentException) { return; } catch (InvalidOperationException) { return; }
      if (request == null || request.action != "remove" || request.id == null) return;
      if (stopped && lines.Any(line => Key(line) == request.id)) { lines = lines.Where(line => Key(line) != request.id).ToArray(); File.WriteAllLines(clients, lines); }
    }
    // Lines that do not match the pattern AirPlayReceiver.Start checks are not listed.
    var devices = lines.Where(line => Key(line) != null).Select(line => new { id = Key(line), name = line.Substring(45) });
    publish(json.Serialize(new { type = "paired", value = new { stopped, devices } }));
  }

  private static string Key(string line) { return Regex.IsMatch(line, "^[A-Za-z0-9+/]{43}=,") ? line.Substring(0, 44) : null; }

  private sealed class Request { public string action { get; set; } public string id { get; set; } }
}
