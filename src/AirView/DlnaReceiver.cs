/*
 * A UPnP/DLNA MediaRenderer on the home network address, so that controllers on the home network
 * (phone apps, media servers) can find the app and send it media. SSDP on UDP 1900 answers searches
 * and announces the device; a small HTTP/1.1 server on TCP 7191 (one request per connection, as in
 * PhoneHub) serves the device description, the three SCPDs and the SOAP control of AVTransport,
 * RenderingControl and ConnectionManager. What a controller asks reaches the page as "dlna"
 * messages, and the page reports its player back through "status", from which the Get* actions
 * answer. The page never gets the controller's http URI: it plays
 * https://cast.airview.local/<token>, which Attach's handler fetches and streams through.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Web.WebView2.Core;

internal sealed class DlnaReceiver : IDisposable {
  private const int Port = 7191;
  private const string Cast = "https://cast.airview.local/";
  private const string DeviceType = "urn:schemas-upnp-org:device:MediaRenderer:1";
  private const string Server = "Windows/10.0 UPnP/1.0 AirView/1.0";
  private static readonly IPAddress Group = IPAddress.Parse("239.255.255.250");
  private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
  /// <summary>
  /// Each service's actions and their arguments in order; "&gt;" marks an output, and "=Name"
  /// gives the related state variable where it is not A_ARG_TYPE_ plus the argument's name. The
  /// SCPDs, the 401 check and the names of the answered values all come from this table.
  /// </summary>
  private static readonly Dictionary<string, string> Services = new Dictionary<string, string> {
    { "AVTransport", "SetAVTransportURI InstanceID CurrentURI=AVTransportURI CurrentURIMetaData=AVTransportURIMetaData," +
      "Play InstanceID Speed=TransportPlaySpeed,Pause InstanceID,Stop InstanceID,Seek InstanceID Unit=A_ARG_TYPE_SeekMode Target=A_ARG_TYPE_SeekTarget," +
      "GetTransportInfo InstanceID >CurrentTransportState=TransportState >CurrentTransportStatus=TransportStatus >CurrentSpeed=TransportPlaySpeed," +
      "GetPositionInfo InstanceID >Track=CurrentTrack >TrackDuration=CurrentTrackDuration >TrackMetaData=CurrentTrackMetaData >TrackURI=CurrentTrackURI " +
      ">RelTime=RelativeTimePosition >AbsTime=AbsoluteTimePosition >RelCount=RelativeCounterPosition >AbsCount=AbsoluteCounterPosition," +
      "GetMediaInfo InstanceID >NrTracks=NumberOfTracks >MediaDuration=CurrentMediaDuration >CurrentURI=AVTransportURI >CurrentURIMetaData=AVTransportURIMetaData " +
      ">NextURI=NextAVTransportURI >NextURIMetaData=NextAVTransportURIMetaData >PlayMedium=PlaybackStorageMedium >RecordMedium=RecordStorageMedium >WriteStatus=RecordMediumWriteStatus" },
    { "RenderingControl", "GetVolume InstanceID Channel >CurrentVolume=Volume,SetVolume InstanceID Channel DesiredVolume=Volume," +
      "GetMute InstanceID Channel >CurrentMute=Mute,SetMute InstanceID Channel DesiredMute=Mute" },
    { "ConnectionManager", "GetProtocolInfo >Source=SourceProtocolInfo >Sink=SinkProtocolInfo,GetCurrentConnectionIDs >ConnectionIDs=CurrentConnectionIDs," +
      "GetCurrentConnectionInfo ConnectionID >RcsID >AVTransportID >ProtocolInfo >PeerConnectionManager=A_ARG_TYPE_ConnectionManager " +
      ">PeerConnectionID=A_ARG_TYPE_ConnectionID >Direction >Status=A_ARG_TYPE_ConnectionStatus" }
  };
  /// <summary>State variables that are not strings.</summary>
  private const string Types = " A_ARG_TYPE_InstanceID:ui4 NumberOfTracks:ui4 CurrentTrack:ui4 RelativeCounterPosition:i4 AbsoluteCounterPosition:i4" +
    " A_ARG_TYPE_ConnectionID:i4 A_ARG_TYPE_RcsID:i4 A_ARG_TYPE_AVTransportID:i4 Volume:ui2 Mute:boolean";
  /// <summary>What the page's video element plays, as GetProtocolInfo's sink list.</summary>
  private static readonly string Sink = string.Join(",", ("video/mp4 video/webm video/ogg video/x-matroska video/quicktime audio/mpeg " +
    "audio/mp4 audio/aac audio/wav audio/ogg audio/flac audio/webm").Split(' ').Select(type => "http-get:*:" + type + ":*"));
  /// <summary>The headers of the controller's answer that the page needs to play and seek.</summary>
  private static readonly string[] Forwarded = { "Content-Type", "Content-Length", "Content-Range", "Accept-Ranges" };
  /// <summary>
  /// Guards every field below: Handle runs on the UI thread, requests on thread-pool threads.
  /// </summary>
  private readonly object gate = new object();
  private readonly Action<string> publish;
  private readonly HttpClient http = new HttpClient();
  private TcpListener server;
  private UdpClient ssdp;
  private string name = "", address = "", message = "", udn, token, metadata = "";
  /// <summary>The controller's media URI, which the current token stands for.</summary>
  private Uri source;
  /// <summary>The page's player as its last status reported it.</summary>
  private string state = "NO_MEDIA_PRESENT";
  private double position, duration, volume = 100;
  private bool muted, disposed;

  private sealed class Message { public string action, name, state; public double position, duration, volume; public bool muted; }

  internal DlnaReceiver(Form owner, Action<string> publish) { this.publish = publish; }

  private static string Json(object data) { return new JavaScriptSerializer().Serialize(data); }
  private void Emit(object value) { if (!disposed) publish(Json(new { type = "dlna", value })); }
  private void Update() { Emit(new { kind = "state", active = server != null, name, address = server == null ? "" : address, message }); }

  internal void Handle(string command) {
    Message request = null;
    if (command != "sync") {
      try { request = new JavaScriptSerializer { MaxJsonLength = 16384, RecursionLimit = 3 }.Deserialize<Message>(command); }
      catch (ArgumentException) { return; } catch (InvalidOperationException) { return; }
      if (request == null) return;
    }
    lock (gate) {
      if (disposed) return;
      switch (request == null ? "sync" : request.action) {
        case "start": Start(request.name); break;
        case "stop": Stop(); break;
        // A status only updates what the Get* actions answer; the page needs no reply.
        case "status":
          state = request.state ?? state; position = request.position; duration = request.duration;
          volume = request.volume; muted = request.muted;
          return;
        case "sync": break;
        default: return;
      }
      Update();
    }
  }

  /// <summary>
  /// Kept in the data folder so that controllers see the same renderer across launches, as the
  /// receiver does with its device.id.
  /// </summary>
  private static string Identity() {
    string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AirView", "Dlna");
    string path = Path.Combine(folder, "device.id"), value = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
    Guid id;
    if (!Guid.TryParseExact(value, "D", out id)) { Directory.CreateDirectory(folder); value = Guid.NewGuid().ToString(); File.WriteAllText(path, value, Encoding.ASCII); }
    return value;
  }
  /// <summary>Caller holds gate; a failure leaves both ports closed and its reason in message.</summary>
  private void Start(string displayName) {
    if (server != null) return;
    name = string.IsNullOrWhiteSpace(displayName) ? AirView.ProductTitle : displayName.Trim();
    address = AirPlayReceiver.HomeAddress();
    if (address.Length == 0) { message = "未找到家庭网络，请检查网线或 Wi-Fi 后重试。"; return; }
    try {
      udn = Identity();
      IPAddress local = IPAddress.Parse(address);
      // Exclusive use makes a second window's listener fail here with the port-in-use message.
      TcpListener listener = new TcpListener(local, Port) { ExclusiveAddressUse = true };
      listener.Start(16);
      server = listener;
      // UDP 1900 is shared with the system's own SSDP service, so the address is reused; searches
      // arrive through the group joined on the home interface, and announcements leave through it.
      UdpClient socket = new UdpClient();
      ssdp = socket;
      socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
      socket.Client.Bind(new IPEndPoint(IPAddress.Any, 1900));
      socket.JoinMulticastGroup(Group, local);
      socket.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, local.GetAddressBytes());
      message = "";
      Accept(listener);
      Listen(socket);
      Notify(socket, "ssdp:alive");
    } catch (Exception ex) {
      // Stop clears message, so the error text is assigned after it.
      Stop();
      message = ex is SocketException ? "无法监听 7191 或 1900 端口，请先关闭其他悦投窗口或投屏软件后重试。" : "无法开启 DLNA 接收，请检查家庭网络。";
    }
  }
  /// <summary>Caller holds gate. Says byebye, then frees both ports and forgets the media.</summary>
  private void Stop() {
    if (ssdp != null) { Notify(ssdp, "ssdp:byebye"); ssdp.Close(); ssdp = null; }
    if (server != null) { server.Stop(); server = null; }
    token = null; source = null; metadata = ""; message = "";
  }
  public void Dispose() {
    lock (gate) { if (disposed) return; Stop(); disposed = true; }
    http.Dispose();
  }

  private string[] Targets() {
    return new[] { "upnp:rootdevice", "uuid:" + udn, DeviceType }.Concat(Services.Keys.Select(s => "urn:schemas-upnp-org:service:" + s + ":1")).ToArray();
  }
  private string Usn(string target) { return target.StartsWith("uuid:") ? target : "uuid:" + udn + "::" + target; }
  private string Location { get { return "http://" + address + ":" + Port + "/description.xml"; } }
  private static void Send(UdpClient socket, string text, IPEndPoint to) {
    byte[] data = Encoding.UTF8.GetBytes(text);
    try { socket.Send(data, data.Length, to); } catch (SocketException) { }
  }
  private void Notify(UdpClient socket, string kind) {
    foreach (string target in Targets())
      Send(socket, "NOTIFY * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\n" + (kind == "ssdp:alive" ? "CACHE-CONTROL: max-age=1800\r\nLOCATION: " +
        Location + "\r\nSERVER: " + Server + "\r\n" : "") + "NT: " + target + "\r\nNTS: " + kind + "\r\nUSN: " + Usn(target) + "\r\n\r\n", new IPEndPoint(Group, 1900));
  }
  /// <summary>
  /// Answers each M-SEARCH whose ST is ssdp:all or one of Targets, once per matching target, to
  /// the sender. Ends when Stop closes the socket.
  /// </summary>
  private async void Listen(UdpClient socket) {
    try {
      for (;;) {
        UdpReceiveResult packet;
        // Windows reports an earlier answer's unreachable peer on the next receive; that is no
        // reason to stop listening.
        try { packet = await socket.ReceiveAsync().ConfigureAwait(false); }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset && ssdp == socket) { continue; }
        string text = Encoding.UTF8.GetString(packet.Buffer);
        if (!text.StartsWith("M-SEARCH ", StringComparison.Ordinal)) continue;
        string wanted = Regex.Match(text, @"^ST:\s*(.*?)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[1].Value;
        foreach (string target in Targets().Where(t => wanted == "ssdp:all" || wanted == t))
          Send(socket, "HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nDATE: " + DateTime.UtcNow.ToString("r") + "\r\nEXT:\r\nLOCATION: " + Location +
            "\r\nSERVER: " + Server + "\r\nST: " + target + "\r\nUSN: " + Usn(target) + "\r\n\r\n", packet.RemoteEndPoint);
      }
    } catch (Exception) { }
  }
  private async void Accept(TcpListener listener) {
    try {
      for (;;) {
        TcpClient client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
        ThreadPool.QueueUserWorkItem(unused => Serve(client));
      }
    } catch (Exception) {
      // Only a failure of the current listener counts; Stop ends the loop the same way.
      lock (gate) if (listener == server && !disposed) { Stop(); message = "家庭网络已中断，请重新开启 DLNA 接收。"; Update(); }
    }
  }

  /// <summary>One request: the head (at most 16384 bytes), a body of at most 65536 bytes, one answer.</summary>
  private void Serve(TcpClient client) {
    using (client) try {
      client.SendTimeout = client.ReceiveTimeout = 15000;
      Stream output = client.GetStream(), input = new BufferedStream(output, 16384);
      Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      StringBuilder line = new StringBuilder();
      string route = null;
      for (int budget = 16384; ; ) {
        int value = input.ReadByte();
        if (value < 0 || --budget < 0) return;
        if (value == '\r') continue;
        if (value != '\n') { line.Append((char)value); continue; }
        if (line.Length == 0) break;
        string row = line.ToString();
        line.Clear();
        int colon = row.IndexOf(':');
        if (route == null) route = row;
        else if (colon > 0) headers[row.Substring(0, colon).Trim()] = row.Substring(colon + 1).Trim();
      }
      string[] parts = route.Split(' ');
      string path = parts.Length == 3 ? parts[1] : "", service = Services.Keys.FirstOrDefault(s => path == "/" + s + ".xml" || path == "/control/" + s), text;
      long length = 0;
      if (headers.TryGetValue("Content-Length", out text) && (!long.TryParse(text, out length) || length < 0 || length > 65536)) return;
      if (headers.TryGetValue("Expect", out text) && text.Equals("100-continue", StringComparison.OrdinalIgnoreCase)) Write(output, "100 Continue", null);
      byte[] body = new byte[length];
      for (int offset = 0, count; offset < body.Length; offset += count)
        if ((count = input.Read(body, offset, body.Length - offset)) == 0) return;
      if (parts[0] == "GET" && path == "/description.xml") Write(output, "200 OK", Description());
      else if (parts[0] == "GET" && service != null && path.EndsWith(".xml")) Write(output, "200 OK", Scpd(Services[service]));
      else if (parts[0] == "POST" && service != null && path.StartsWith("/control/")) Control(output, service, body);
      else Write(output, "404 Not Found", "");
      // Waiting briefly for the controller to close first leaves TIME_WAIT on its side, so that
      // a stop and a start can listen on 7191 again at once.
      client.ReceiveTimeout = 2000;
      while (input.ReadByte() >= 0) { }
    } catch (Exception) {
      // A broken or slow controller only loses its own connection.
    }
  }
  /// <summary>An XML answer that closes the connection; a null body writes an interim head only.</summary>
  private static void Write(Stream output, string status, string xml) {
    byte[] body = Encoding.UTF8.GetBytes(xml ?? "");
    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\n" + (xml == null ? "" : "Content-Type: text/xml; charset=utf-8\r\nContent-Length: " +
      body.Length + "\r\nConnection: close\r\nEXT:\r\nServer: " + Server + "\r\n") + "\r\n");
    output.Write(head, 0, head.Length);
    output.Write(body, 0, body.Length);
  }
  private string Description() {
    string services;
    lock (gate)
      services = "<friendlyName>" + SecurityElement.Escape(name) + "</friendlyName><manufacturer>AirView</manufacturer><modelName>" + AirView.ProductTitle +
        "</modelName><UDN>uuid:" + udn + "</UDN><dlna:X_DLNADOC xmlns:dlna=\"urn:schemas-dlna-org:device-1-0\">DMR-1.50</dlna:X_DLNADOC><serviceList>";
    foreach (string s in Services.Keys)
      services += "<service><serviceType>urn:schemas-upnp-org:service:" + s + ":1</serviceType><serviceId>urn:upnp-org:serviceId:" + s + "</serviceId><SCPDURL>/" + s +
        ".xml</SCPDURL><controlURL>/control/" + s + "</controlURL><eventSubURL>/event/" + s + "</eventSubURL></service>";
    return "<?xml version=\"1.0\" encoding=\"utf-8\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion>" +
      "<device><deviceType>" + DeviceType + "</deviceType>" + services + "</serviceList></device></root>";
  }
  private static string Variable(string argument) {
    string[] parts = argument.TrimStart('>').Split('=');
    return parts.Length == 2 ? parts[1] : "A_ARG_TYPE_" + parts[0];
  }
  private static string Scpd(string spec) {
    string[][] actions = spec.Split(',').Select(a => a.Split(' ')).ToArray();
    return "<?xml version=\"1.0\" encoding=\"utf-8\"?><scpd xmlns=\"urn:schemas-upnp-org:service-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion><actionList>" +
      string.Concat(actions.Select(a => "<action><name>" + a[0] + "</name><argumentList>" + string.Concat(a.Skip(1).Select(p => "<argument><name>" +
        p.TrimStart('>').Split('=')[0] + "</name><direction>" + (p[0] == '>' ? "out" : "in") + "</direction><relatedStateVariable>" + Variable(p) +
        "</relatedStateVariable></argument>")) + "</argumentList></action>")) + "</actionList><serviceStateTable>" +
      string.Concat(actions.SelectMany(a => a.Skip(1)).Select(Variable).Distinct().Select(v => "<stateVariable sendEvents=\"no\"><name>" + v + "</name><dataType>" +
        (Regex.Match(Types, " " + v + ":(\\w+)").Groups[1].Value is string type && type != "" ? type : "string") + "</dataType></stateVariable>")) +
      "</serviceStateTable></scpd>";
  }

  /// <summary>
  /// Runs one SOAP action of the service. An action that the service's table does not list, or
  /// a body that is no SOAP call, answers UPnP error 401; bad arguments answer 402 (710 and 711
  /// for a seek that is not REL_TIME or whose target does not parse).
  /// </summary>
  private void Control(Stream output, string service, byte[] body) {
    XElement call = null;
    try { call = XDocument.Load(new MemoryStream(body)).Root.Element(Soap + "Body").Elements().First(); } catch (Exception) { }
    string action = call == null ? "" : call.Name.LocalName;
    string[] spec = Services[service].Split(',').Select(a => a.Split(' ')).FirstOrDefault(a => a[0] == action);
    Func<string, string> arg = n => call.Elements().Where(e => e.Name.LocalName == n).Select(e => e.Value).FirstOrDefault() ?? "";
    string[] values = new string[0];
    int error = spec == null ? 401 : 0, level;
    lock (gate) {
      string uri = source == null ? "" : source.OriginalString, media = source == null ? "0" : "1";
      if (error == 0) switch (action) {
        case "SetAVTransportURI":
          Uri target;
          if (!Uri.TryCreate(arg("CurrentURI"), UriKind.Absolute, out target) || (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps)) { error = 402; break; }
          // A fresh token per load, so the page's earlier cast URL stops working.
          source = target; metadata = arg("CurrentURIMetaData"); token = PhoneHub.Token();
          Emit(new { kind = "load", url = Cast + token, title = Title(metadata) });
          break;
        case "Play": case "Pause": case "Stop": Emit(new { kind = action.ToLowerInvariant() }); break;
        case "Seek":
          double seconds = Seconds(arg("Target"));
          if (arg("Unit") != "REL_TIME" || seconds < 0) error = arg("Unit") != "REL_TIME" ? 710 : 711;
          else Emit(new { kind = "seek", position = seconds });
          break;
        case "GetTransportInfo": values = new[] { state, "OK", "1" }; break;
        case "GetPositionInfo": values = new[] { media, Time(duration), metadata, uri, Time(position), Time(position), "2147483647", "2147483647" }; break;
        case "GetMediaInfo": values = new[] { media, Time(duration), uri, metadata, "", "", "NETWORK", "NOT_IMPLEMENTED", "NOT_IMPLEMENTED" }; break;
        case "GetVolume": values = new[] { ((int)Math.Round(volume)).ToString(CultureInfo.InvariantCulture) }; break;
        case "SetVolume":
          if (int.TryParse(arg("DesiredVolume"), NumberStyles.None, CultureInfo.InvariantCulture, out level) && level <= 100) Emit(new { kind = "volume", value = level });
          else error = 402;
          break;
        case "GetMute": values = new[] { muted ? "1" : "0" }; break;
        case "SetMute":
          string mute = arg("DesiredMute");
          if (mute == "1" || mute == "0" || mute == "true" || mute == "false") Emit(new { kind = "mute", value = mute == "1" || mute == "true" });
          else error = 402;
          break;
        case "GetProtocolInfo": values = new[] { "", Sink }; break;
        case "GetCurrentConnectionIDs": values = new[] { "0" }; break;
        case "GetCurrentConnectionInfo": values = new[] { "0", "0", "", "", "-1", "Input", "OK" }; break;
      }
    }
    string answer = error != 0 ? "<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\">" +
        "<errorCode>" + error + "</errorCode></UPnPError></detail></s:Fault>"
      : "<u:" + action + "Response xmlns:u=\"urn:schemas-upnp-org:service:" + service + ":1\">" + string.Concat(spec.Where(p => p[0] == '>')
        .Select(p => p.Substring(1).Split('=')[0]).Zip(values, (n, v) => "<" + n + ">" + SecurityElement.Escape(v) + "</" + n + ">")) + "</u:" + action + "Response>";
    Write(output, error != 0 ? "500 Internal Server Error" : "200 OK", "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"" + Soap.NamespaceName +
      "\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>" + answer + "</s:Body></s:Envelope>");
  }
  /// <summary>The dc:title of DIDL-Lite metadata, or "" when there is none.</summary>
  private static string Title(string didl) {
    try { return XDocument.Parse(didl).Descendants(XNamespace.Get("http://purl.org/dc/elements/1.1/") + "title").Select(e => e.Value).FirstOrDefault() ?? ""; }
    catch (Exception) { return ""; }
  }
  /// <summary>"H:MM:SS" (fraction allowed) in seconds, or -1.</summary>
  private static double Seconds(string text) {
    string[] parts = text.Split(':');
    int hours, minutes;
    double seconds;
    return parts.Length == 3 && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out hours) &&
      int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out minutes) &&
      double.TryParse(parts[2], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out seconds) ? hours * 3600 + minutes * 60 + seconds : -1;
  }
  private static string Time(double seconds) {
    TimeSpan time = TimeSpan.FromSeconds(Math.Max(0, seconds));
    return (int)time.TotalHours + time.ToString("\\:mm\\:ss");
  }

  /// <summary>
  /// Serves the current token only: its request goes to the controller's URI with the page's
  /// Range, and the answer's status, headers and body stream back as they arrive.
  /// </summary>
  internal void Attach(CoreWebView2 core) {
    core.AddWebResourceRequestedFilter(Cast + "*", CoreWebView2WebResourceContext.All);
    core.WebResourceRequested += (s, e) => {
      if (!e.Request.Uri.StartsWith(Cast, StringComparison.OrdinalIgnoreCase)) return;
      Uri target;
      lock (gate) target = token != null && e.Request.Uri == Cast + token ? source : null;
      if (target == null) e.Response = core.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
      else Proxy(core, e, target);
    };
  }
  private async void Proxy(CoreWebView2 core, CoreWebView2WebResourceRequestedEventArgs e, Uri target) {
    CoreWebView2Deferral deferral = e.GetDeferral();
    try {
      HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, target);
      if (e.Request.Headers.Contains("Range")) request.Headers.TryAddWithoutValidation("Range", e.Request.Headers.GetHeader("Range"));
      // A seeking video leaves earlier answers open until the page lets them go, and the default
      // of two connections per host would stall its next request.
      ServicePointManager.FindServicePoint(target).ConnectionLimit = 16;
      HttpResponseMessage answer = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
      Stream content = await answer.Content.ReadAsStreamAsync();
      e.Response = core.Environment.CreateWebResourceResponse(content, (int)answer.StatusCode, answer.ReasonPhrase, string.Join("\r\n",
        answer.Headers.Concat(answer.Content.Headers).Where(h => Forwarded.Contains(h.Key, StringComparer.OrdinalIgnoreCase)).Select(h => h.Key + ": " + string.Join(", ", h.Value))));
    } catch (Exception) {
      e.Response = core.Environment.CreateWebResourceResponse(null, 502, "Bad Gateway", "");
    } finally {
      deferral.Complete();
    }
  }
}
