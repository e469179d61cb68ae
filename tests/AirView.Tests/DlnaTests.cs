/*
 * Exercises the DLNA media renderer over real sockets: SSDP discovery on port 1900, the device
 * description and SOAP control on port 7191, and the app fetching the loaded media URL from a test
 * HTTP server. Start launches the renderer through the dlna channel and returns the address from
 * its state message, Soap posts UPnP actions, and ServeClip answers one ranged request as the
 * controller's media server. Other tests check that a second process sharing a home cannot take
 * the ports until the first stops, that the UDN survives that handover, and that starting without
 * a home network is refused.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

public class DlnaTests {
  const string Renderer = "urn:schemas-upnp-org:device:MediaRenderer:1";
  /// <summary>
  /// One HttpClient serves every request in the class; the helpers block on .Result, so they are
  /// synchronous.
  /// </summary>
  static readonly HttpClient Http = new HttpClient();

  /// <summary>Starts the renderer and returns its address from the state message.</summary>
  static string Start(AppRun app, string name) {
    app.Send("dlna:{\"action\":\"start\",\"name\":\"" + name + "\"}");
    var state = app.Message("dlna", v => (string)v["kind"] == "state");
    Assert.True((bool)state["active"], (string)state["message"]);
    return (string)state["address"];
  }

  static string Get(string url) { return Http.GetStringAsync(url).Result; }

  /// <summary>
  /// Posts one action to /control/{service}, always prepending InstanceID 0 to the arguments and
  /// naming service and action in SOAPACTION; it returns status and body without throwing, so 500
  /// faults can be inspected.
  /// </summary>
  static Tuple<int, string> Soap(string address, string service, string action, string arguments) {
    var request = new HttpRequestMessage(HttpMethod.Post, "http://" + address + ":7191/control/" + service) {
      Content = new StringContent("<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><u:" + action +
        " xmlns:u=\"urn:schemas-upnp-org:service:" + service + ":1\"><InstanceID>0</InstanceID>" + arguments + "</u:" + action + "></s:Body></s:Envelope>",
        Encoding.UTF8, "text/xml") };
    request.Headers.Add("SOAPACTION", "\"urn:schemas-upnp-org:service:" + service + ":1#" + action + "\"");
    HttpResponseMessage response = Http.SendAsync(request).Result;
    return Tuple.Create((int)response.StatusCode, response.Content.ReadAsStringAsync().Result);
  }

  /// <summary>The controller's media server: one ranged request for clip, answered 206; returns the Range it got.</summary>
  static string ServeClip(TcpListener server, byte[] clip) {
    using (TcpClient client = server.AcceptTcpClient()) {
      Stream stream = client.GetStream();
      var reader = new StreamReader(stream, Encoding.ASCII);
      string line, range = "";
      // Reads headers up to the blank line and keeps the last Range value; every other header is
      // ignored.
      while (!string.IsNullOrEmpty(line = reader.ReadLine()))
        if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase)) range = line.Substring(6).Trim();
      // Only an open-ended range such as bytes=1000- matches; with no Range header the group is
      // empty, int.Parse throws and the served task faults.
      int start = int.Parse(Regex.Match(range, @"^bytes=(\d+)-$").Groups[1].Value);
      // For the 300000-byte clip and start 1000 this gives Content-Range: bytes 1000-299999/300000
      // and Content-Length 299000.
      byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 206 Partial Content\r\nContent-Type: video/mp4\r\nAccept-Ranges: bytes\r\nContent-Range: bytes " +
        start + "-" + (clip.Length - 1) + "/" + clip.Length + "\r\nContent-Length: " + (clip.Length - start) + "\r\nConnection: close\r\n\r\n");
      stream.Write(head, 0, head.Length);
      stream.Write(clip, start, clip.Length - start);
      return range;
    }
  }

  [Fact]
  public async Task ControllerFindsLoadsPlaysAndStreams() {
    // The fixed seed makes the same 300000 bytes on every run.
    byte[] clip = new byte[300000];
    new Random(6).NextBytes(clip);
    using (var app = new AppRun(homeLan: true)) {
      string address = Start(app, "客厅"), location = "http://" + address + ":7191/description.xml";
      using (var udp = new UdpClient()) {
        udp.Client.ReceiveTimeout = 5000;
        byte[] search = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 1\r\nST: " + Renderer + "\r\n\r\n");
        // The M-SEARCH is sent unicast to the renderer's address, and the five-second receive
        // timeout bounds the wait for its reply.
        udp.Send(search, search.Length, address, 1900);
        IPEndPoint from = null;
        string answer = Encoding.ASCII.GetString(udp.Receive(ref from));
        Assert.Contains("\r\nST: " + Renderer + "\r\n", answer);
        Assert.Contains("\r\nLOCATION: " + location + "\r\n", answer);
      }
      Assert.Contains("<friendlyName>客厅</friendlyName>", Get(location));

      var server = new TcpListener(IPAddress.Parse(address.Substring(0, address.LastIndexOf('.')) + ".1"), 0);
      server.Start();
      try {
        // The accept runs in the background so the test can keep sending actions until the app
        // makes its ranged request.
        Task<string> served = Task.Run(() => ServeClip(server, clip));
        string didl = "<DIDL-Lite xmlns=\"urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\">" +
          "<item id=\"1\" parentID=\"0\" restricted=\"1\"><dc:title>海边 &amp; 日落</dc:title></item></DIDL-Lite>";
        // The DIDL is escaped again to sit inside CurrentURIMetaData; the load message must show
        // the title with &amp; turned back into &.
        Assert.Equal(200, Soap(address, "AVTransport", "SetAVTransportURI", "<CurrentURI>http://" + server.LocalEndpoint +
          "/clip.mp4</CurrentURI><CurrentURIMetaData>" + SecurityElement.Escape(didl) + "</CurrentURIMetaData>").Item1);
        var load = app.Message("dlna", v => (string)v["kind"] == "load");
        Assert.Equal("海边 & 日落", load["title"]);
        Assert.Equal(200, Soap(address, "AVTransport", "Play", "<Speed>1</Speed>").Item1);
        app.Message("dlna", v => (string)v["kind"] == "play");

        // The page's status answers the Get* actions; the sync after it is handled after it.
        app.Send("dlna:{\"action\":\"status\",\"state\":\"PLAYING\",\"position\":83.6,\"duration\":600,\"volume\":40,\"muted\":false}");
        app.Send("dlna:sync");
        app.Message("dlna", v => (string)v["kind"] == "state");
        // The reported 83.6 seconds appears as 0:01:23, in whole seconds.
        Assert.Contains("<RelTime>0:01:23</RelTime>", Soap(address, "AVTransport", "GetPositionInfo", "").Item2);

        // Actions no service lists, or listed by another service, and bad arguments are UPnP errors.
        foreach (var bad in new[] { Tuple.Create("AVTransport", "Next", "", 401), Tuple.Create("RenderingControl", "Play", "", 401),
            Tuple.Create("RenderingControl", "SetVolume", "<Channel>Master</Channel><DesiredVolume>101</DesiredVolume>", 402),
            Tuple.Create("AVTransport", "Seek", "<Unit>TRACK_NR</Unit><Target>1</Target>", 710) }) {
          // Each case pairs a request with the UPnP error code it must produce, and every one must
          // come back as HTTP 500.
          var answer = Soap(address, bad.Item1, bad.Item2, bad.Item3);
          Assert.Equal(500, answer.Item1);
          Assert.Contains("<errorCode>" + bad.Item4 + "</errorCode>", answer.Item2);
        }

        // Asks the app to fetch the loaded url from byte 1000; ServeClip must see bytes=1000-, and
        // the app's reply carries the partial length 299000.
        app.Send("GET " + load["url"] + " bytes=1000-");
        string response = app.Next(l => l.StartsWith("RESPONSE "));
        Assert.StartsWith("RESPONSE 206 299000 ", response);
        Assert.Contains("| Content-Range: bytes 1000-299999/300000", response);
        Assert.Contains("| Accept-Ranges: bytes", response);
        // Racing a ten-second delay keeps a missing upstream request from hanging the test.
        Assert.Same(served, await Task.WhenAny(served, Task.Delay(10000)));
        Assert.Equal("bytes=1000-", await served);
        // A different path on the cast host is not the loaded media and gets 404 with zero length.
        app.Send("GET https://cast.airview.local/other");
        Assert.Equal("RESPONSE 404 0", app.Next(l => l.StartsWith("RESPONSE ")));
      } finally {
        server.Stop();
      }
    }
  }

  [Fact]
  public void SecondWindowIsRefusedUntilStopFreesPortsAndKeepsUdn() {
    // Both processes share one home, so they compete for the same ports and read the same saved
    // identity.
    string home = AppRun.NewHome();
    using (var first = new AppRun(homeLan: true, home: home))
    using (var second = new AppRun(homeLan: true, home: home)) {
      string location = "http://" + Start(first, "客厅") + ":7191/description.xml";
      // The UDN is captured so the description served later by the second process can be compared
      // with it.
      string udn = Regex.Match(Get(location), "<UDN>(uuid:[-0-9a-f]{36})</UDN>").Groups[1].Value;
      Assert.NotEqual("", udn);

      second.Send("dlna:{\"action\":\"start\",\"name\":\"书房\"}");
      var refused = second.Message("dlna", v => (string)v["kind"] == "state");
      Assert.False((bool)refused["active"]);
      Assert.Contains("7191", (string)refused["message"]);

      first.Send("dlna:{\"action\":\"stop\"}");
      Assert.False((bool)first.Message("dlna", v => (string)v["kind"] == "state")["active"]);
      // ss lists listening TCP and UDP sockets without a header line; after stop, neither 7191 nor
      // 1900 may remain.
      var ss = new ProcessStartInfo(Path.Combine(AppRun.Root, "stubs/home-lan/run"), "ss -Hlntu") { WorkingDirectory = AppRun.Root, UseShellExecute = false, RedirectStandardOutput = true };
      using (var listing = Process.Start(ss)) Assert.DoesNotMatch(@":(7191|1900)\s", listing.StandardOutput.ReadToEnd());

      Start(second, "书房");
      Assert.Contains("<UDN>" + udn + "</UDN>", Get(location));
    }
  }

  [Fact]
  public void StartWithoutHomeNetworkSaysSo() {
    using (var app = new AppRun()) {
      app.Send("dlna:{\"action\":\"start\",\"name\":\"客厅\"}");
      var state = app.Message("dlna", v => (string)v["kind"] == "state");
      Assert.False((bool)state["active"]);
      Assert.Contains("未找到家庭网络", (string)state["message"]);
    }
  }
}
