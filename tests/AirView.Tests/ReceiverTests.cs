/*
 * Tests pairing on the screen-cast receiver with a TCP client on port 7100 that exchanges one
 * UTF-8 line per request and reply. Under the first policy an unknown sender must send the PIN
 * published on the airplay channel; once accepted it is listed on the paired channel, and under
 * the paired policy the same key gets in without a PIN. The tests also cover starting paired-only
 * with nothing paired, a wrong PIN, and a remove that takes effect only once the receiver is
 * stopped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Xunit;

public class ReceiverTests {
  const string First = "receiver:{\"action\":\"start\",\"name\":\"客厅\",\"policy\":\"first\"}";

  /// <summary>A phone as the receiver stand-in hears it: one UTF-8 line each way.</summary>
  sealed class Sender : IDisposable {
    /// <summary>
    /// A random 32-byte key in base64, shared by every Sender in the process, so a later connection
    /// presents the same identity.
    /// </summary>
    public static readonly string Key = Convert.ToBase64String(Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray());
    readonly TcpClient client;
    readonly StreamReader reader;
    readonly StreamWriter writer;
    public Sender(string address) {
      client = new TcpClient(address, 7100);
      reader = new StreamReader(client.GetStream(), Encoding.UTF8);
      // No BOM and a bare \n keep each written line to exactly its text and one newline.
      writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
    }
    /// <summary>
    /// VIDEO gets no reply, so reading would block; every other line waits for one reply line.
    /// </summary>
    public string Say(string line) { writer.WriteLine(line); return line.StartsWith("VIDEO") ? null : reader.ReadLine(); }
    public void Dispose() { client.Close(); }
  }

  static string Ready(AppRun app, string start = First) {
    app.Send(start);
    return (string)app.Message("airplay", v => (string)v["state"] == "ready")["address"];
  }

  static IList Devices(AppRun app, bool stopped) {
    app.Send("paired:sync");
    var value = app.Message("paired");
    Assert.Equal(stopped, value["stopped"]);
    return (IList)value["devices"];
  }

  [Fact]
  public void FirstSenderPairsByPinStreamsAndIsListed() {
    using (var app = new AppRun(homeLan: true)) {
      string address = Ready(app);
      string key = Sender.Key;
      using (var phone = new Sender(address)) {
        Assert.Equal("PIN", phone.Say("HELLO " + key + " 小明的 iPhone"));
        // The PIN is taken from the first airplay message whose pin field is not empty.
        string pin = (string)app.Message("airplay", v => (string)v["pin"] != "")["pin"];
        Assert.Equal("AUTH", phone.Say("PIN " + pin));
        phone.Say("VIDEO 1280 720");
        var streaming = app.Message("airplay", v => (int)v["width"] > 0);
        Assert.Equal(new object[] { "streaming", "小明的 iPhone", 1280, 720 }, new[] { streaming["state"], streaming["device"], streaming["width"], streaming["height"] });
        var device = (Dictionary<string, object>)Assert.Single(Devices(app, false));
        Assert.Equal(new[] { key, "小明的 iPhone" }, new[] { device["id"], device["name"] });
        // The running receiver owns clients.txt, so a remove is refused.
        app.Send("paired:{\"action\":\"remove\",\"id\":\"" + key + "\"}");
        Assert.Single((IList)app.Message("paired")["devices"]);
      }
      // After the phone disconnects, the receiver must be back in ready with no device.
      app.Message("airplay", v => (string)v["state"] == "ready" && (string)v["device"] == "");
      app.Send("receiver:{\"action\":\"stop\"}");
      app.Message("airplay", v => (string)v["state"] == "idle");
      // Paired-only now finds the registered sender (and the stand-in's identity.pem) and lets it in without a PIN.
      using (var phone = new Sender(Ready(app, First.Replace("first", "paired"))))
        Assert.Equal("AUTH", phone.Say("HELLO " + key + " 小明的 iPhone"));
      app.Send("receiver:{\"action\":\"stop\"}");
      app.Message("airplay", v => (string)v["state"] == "idle");
      app.Send("paired:{\"action\":\"remove\",\"id\":\"" + key + "\"}");
      Assert.Empty((IList)app.Message("paired")["devices"]);
    }
  }

  [Fact]
  public void UnpairedAndWrongPinSendersAreRefused() {
    using (var app = new AppRun(homeLan: true)) {
      app.Send(First.Replace("first", "paired"));
      Assert.Equal("本机还没有已配对设备，请先在「设置 → 投屏与隐私」选择「首次连接时验证」。", app.Message("airplay", v => (string)v["state"] == "error")["message"]);
      using (var phone = new Sender(Ready(app))) {
        Assert.Equal("PIN", phone.Say("HELLO " + Sender.Key + " 访客"));
        int pin = int.Parse((string)app.Message("airplay", v => (string)v["pin"] != "")["pin"]);
        // Adding one modulo 10000 and padding to four digits gives a wrong but well-formed PIN,
        // e.g. 9999 becomes 0000.
        Assert.Equal("DENIED", phone.Say("PIN " + ((pin + 1) % 10000).ToString("D4")));
      }
      Assert.Equal("新设备未获允许。如需配对，请修改连接验证设置后重新开启。", app.Message("airplay", v => (string)v["state"] == "ready" && (string)v["message"] != "")["message"]);
      // The refused sender must not be recorded as paired.
      Assert.Empty(Devices(app, false));
    }
  }
}
