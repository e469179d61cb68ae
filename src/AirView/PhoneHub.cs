/*
 * Runs a small HTTP/1.1 server on the home network address that serves a phone web page and a JSON
 * API, and pairs one phone at a time. The desktop sends JSON commands into Handle. Every state
 * change goes back out through the publish callback as a JSON message tagged "phone". Each
 * accepted connection runs on a thread-pool thread: Request parses the head, then Serve checks
 * host, headers, origin and cookie and dispatches to Pair, Control, Download or Upload while
 * holding the shared gate lock. File transfers run outside the lock through Transfer and Copy,
 * which report progress and check for cancellation about every quarter second, while a one-second
 * timer rotates expired codes and drops idle sessions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class PhoneHub : IDisposable
{
    private const int Port = 7190;
    /// <summary>
    /// Caps the transfer list: PickFiles trims its batch to the room left, and Upload refuses once
    /// the list holds this many entries.
    /// </summary>
    private const int MaxJobs = 100;
    internal const string Media = "*.mp4;*.m4v;*.mov;*.webm;*.mkv;*.avi;*.wmv;*.ogv;*.mp3;*.m4a;*.wav;*.aac;*.ogg;*.opus;*.flac;*.weba";
    /// <summary>
    /// Turns the dialog filter into dotted extensions, for example "*.mp4" into ".mp4", so IsMedia
    /// can compare them with Path.GetExtension results.
    /// </summary>
    private static readonly string[] Extensions = Media.Replace("*", "").Split(';');
    private static readonly string Inbox = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "AirView");
    /// <summary>
    /// UTF-8 with no byte order mark that throws on invalid bytes, so a malformed request body
    /// fails in Body instead of decoding to replacement characters.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// Exact relative paths that StaticAsset may read from the application folder; any other
    /// request path falls through to the API checks, so no other file on disk is served.
    /// </summary>
    private static readonly HashSet<string> Assets = new HashSet<string>(StringComparer.Ordinal)
    {
        "phone/index.html", "phone/phone.js", "phone/phone.css",
        "art/airview.png", "lucide/monitor-smartphone.png", "lucide/shield-check.png", "lucide/monitor-play.png",
        "lucide/volume_up.png", "lucide/volume_off.png", "lucide/speed.png", "lucide/timer.png", "lucide/file_upload.png", "lucide/send.png", "lucide/settings_remote.png", "lucide/film.png", "lucide/link.png",
        "icons/skip_previous.png", "icons/replay_10.png", "icons/play_arrow.png", "icons/pause.png", "icons/forward_10.png", "icons/skip_next.png"
    };
    /// <summary>
    /// Guards every mutable field below, plus each job's State, Bytes and Client; the timer, the
    /// accept loop, request threads and Handle all take it.
    /// </summary>
    private readonly object gate = new object();
    private readonly Form owner;
    private readonly Action<string> publish;
    private readonly List<Job> jobs = new List<Job>();
    /// <summary>
    /// Open sockets; Accept refuses new ones at 16, and Stop closes them all.
    /// </summary>
    private readonly HashSet<TcpClient> connections = new HashSet<TcpClient>();
    private readonly System.Threading.Timer timer;
    private TcpListener server;
    private Session session;
    private Playback playback;
    private DateTime expires;
    /// <summary>
    /// Start of the current one-minute window in which Pair counts wrong short codes.
    /// </summary>
    private DateTime attemptWindow;
    /// <summary>
    /// invite is the long random token and code the six-digit code; host is the listening address
    /// plus port, and a request's Host header must equal it exactly.
    /// </summary>
    private string invite, code, host, name, message;
    /// <summary>
    /// Bytes of the listening address and subnet mask, which Accept uses to turn away peers outside
    /// the local subnet.
    /// </summary>
    private byte[] local, mask;
    private int attempts;
    private bool disposed;

    private sealed class DesktopMessage { public string action, name, id; public Playback deck; }
    /// <summary>
    /// The desktop's latest playback snapshot; revision ties the queue to the indexes the phone
    /// later sends with "play".
    /// </summary>
    private sealed class Playback
    {
        public string title, revision;
        public string[] queue;
        public int index, volume;
        public double position, duration, speed;
        public bool paused;
        public long deadline;

        public object Page(string requested)
        {
            // pages is the number of 50-item pages, at least 1: a queue of 120 gives (120 + 49) /
            // 50 = 3 pages. A missing, invalid or out-of-range page falls back to the page holding
            // the current index, so index 73 gives page 1, offset 50 and items 50 to 99, and a
            // negative index is treated as 0.
            int total = queue.Length, pages = Math.Max(1, (total + 50 - 1) / 50), page;
            if (!int.TryParse(requested, out page) || page < 0 || page >= pages) page = Math.Max(0, index) / 50;
            int first = page * 50;
            // In the result, count is the total number of queue items, and pages is the page
            // count.
            return new { title, index, paused, duration, position, speed, volume, deadline,
                revision, count = total, pages, page, offset = first, queue = queue.Skip(first).Take(50).ToArray() };
        }
    }
    private sealed class MobileMessage
    {
        public string code, action, url, revision;
        public double value;
    }
    private sealed class Session
    {
        /// <summary>
        /// Id lets the desktop approve or reject this exact session, Cookie is the value the phone
        /// must send back, and Check is a four-digit number shown on both screens; Peer holds the
        /// phone's IP address.
        /// </summary>
        public string Id = Token(), Cookie = Token(), Check = Digits(4), Peer;
        /// <summary>
        /// Tick ends a session after 1 minute without approval, or after 30 minutes without
        /// activity once confirmed.
        /// </summary>
        public DateTime Last = DateTime.UtcNow;
        public bool Confirmed;
    }
    private sealed class Job
    {
        /// <summary>
        /// State goes from "ready" (outgoing only) to "running", then to "done", "failed" or
        /// "cancelled"; Client is set only while a transfer runs, so Cancel can close its socket.
        /// </summary>
        public string Id = Token(), Name, Path, State;
        public bool Outgoing;
        public long Bytes, Size;
        public TcpClient Client;
        public object Summary()
        {
            return new { id = Id, name = Name, outgoing = Outgoing, state = State, bytes = Bytes, size = Size };
        }
    }

    internal PhoneHub(Form owner, Action<string> publish)
    {
        this.owner = owner;
        this.publish = publish;
        // Created stopped: Start switches on one-second ticks and Stop switches them off.
        timer = new System.Threading.Timer(Tick, null, Timeout.Infinite, Timeout.Infinite);
    }
    internal static string Token()
    {
        // 18 bytes encode to exactly 24 base64 characters with no padding, and swapping '+' and
        // '/' keeps the token usable in URLs and cookies.
        byte[] bytes = new byte[18];
        using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_');
    }
    private static string Digits(int length)
    {
        StringBuilder value = new StringBuilder();
        byte[] bytes = new byte[16];
        using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            while (value.Length < length)
            {
                random.GetBytes(bytes);
                foreach (byte source in bytes)
                {
                    // Only bytes 0 to 249 are used. Since 250 is a multiple of 10, each digit is
                    // equally likely; for example, byte 137 gives '7', and bytes 250 to 255 are
                    // skipped.
                    if (source < 250) value.Append((char)('0' + source % 10));
                    // Stops as soon as the length is reached part-way through a buffer; the outer
                    // loop draws a fresh buffer only when more digits are needed.
                    if (value.Length == length) break;
                }
            }
        return value.ToString();
    }
    private static string Json(object data) { return new JavaScriptSerializer().Serialize(data); }
    private void Emit(object value)
    {
        // Once disposed, nothing more reaches the publish callback.
        if (disposed) return;
        publish(Json(new { type = "phone", value }));
    }
    private void Update()
    {
        // The code and invite are published only while listening and before any phone has claimed
        // the session; pending is filled only for a session awaiting approval.
        bool pairing = server != null && session == null;
        Emit(new { kind = "state", active = server != null, url = server == null ? "" : "http://" + host + "/",
            name, message, code = pairing ? code : "", invite = pairing ? invite : "",
            expires = pairing ? expires.ToString("o") : "", peer = session == null ? "" : session.Peer,
            paired = session != null && session.Confirmed, pending = session == null || session.Confirmed ? null : new { id = session.Id, check = session.Check },
            jobs = jobs.Select(j => j.Summary()).ToArray() });
    }
    /// <summary>
    /// Called on start, on expiry, on refresh and in every Disconnect, so a code that was used for
    /// pairing stops working once that session ends.
    /// </summary>
    private void Rotate()
    {
        invite = Token();
        code = Digits(6);
        expires = DateTime.UtcNow.AddMinutes(5);
    }
    private void Tick(object unused)
    {
        lock (gate)
        {
            // Covers a tick already in flight when Stop cleared the server and halted the timer.
            if (server == null) return;
            DateTime now = DateTime.UtcNow;
            if (session == null)
            {
                if (now < expires) return;
                Rotate();
            }
            else
            {
                // A pending session is dropped 1 minute after pairing and a confirmed one 30
                // minutes after its last activity; Disconnect also issues new codes, which Update
                // then publishes.
                if (now < session.Last.AddMinutes(session.Confirmed ? 30 : 1)) return;
                Disconnect();
            }
            Update();
        }
    }
    private void Start(string displayName)
    {
        if (server != null) return;
        try
        {
            string address = AirPlayReceiver.HomeAddress();
            IPAddress mask;
            // If no subnet mask can be parsed for the address, listening does not start, and the
            // message reaches the desktop on the Update that follows in Handle.
            if (!IPAddress.TryParse(LanFirewall.SubnetMask(address), out mask))
            {
                message = "未找到家庭网络。请连接家中路由器后再试。";
                return;
            }
            IPAddress local = IPAddress.Parse(address);
            this.local = local.GetAddressBytes();
            this.mask = mask.GetAddressBytes();
            host = address + ":" + Port;
            name = string.IsNullOrWhiteSpace(displayName) ? AirView.ProductTitle : displayName;
            // Exclusive use makes a second listener on the same port fail with a SocketException,
            // which the catch turns into the port-in-use message.
            TcpListener listener = new TcpListener(local, Port) { ExclusiveAddressUse = true };
            listener.Start(16);
            // server is set before Accept starts, so the loop's listener == server check passes;
            // after any restart, older loops see a different listener and exit.
            server = listener;
            Rotate();
            message = "";
            timer.Change(1000, 1000);
            Accept(listener);
        }
        catch (Exception ex)
        {
            // Stop clears message, so the error text is assigned after it.
            Stop();
            message = ex is SocketException ? "无法监听 7190 端口，请先关闭其他悦投窗口后重试。" : "无法开启手机连接，请检查家庭网络。";
        }
    }
    /// <summary>
    /// Holds one HTTP exchange. A JSON reply is only recorded by Reply and written once by
    /// FlushReply in Serve's finally, unless Begin has already written headers directly.
    /// </summary>
    private sealed class Request
    {
        public TcpClient Client;
        public Stream Input, Output;
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Route, Peer;
        public long Length;
        public bool Sent;
        private object response;
        private string status, extra;
        public string Header(string name) { string value; return headers.TryGetValue(name, out value) ? value : ""; }
        public bool Parse()
        {
            Client.SendTimeout = Client.ReceiveTimeout = 15000;
            Output = Client.GetStream();
            // Reads go through the buffer and writes go straight to the network stream. Body bytes
            // already buffered during header parsing stay in Input, so every body read must use
            // Input.
            Input = new BufferedStream(Output, 16384);
            StringBuilder line = new StringBuilder();
            // Caps the request head at 16384 bytes; running out leaves budget at -1, which the
            // final check rejects.
            int budget = 16384;
            while (--budget >= 0)
            {
                int value = Input.ReadByte();
                // End of stream or any non-ASCII byte in the head rejects the request.
                if (value < 0 || value > 127) return false;
                char letter = (char)value;
                // Dropping CR lets both CRLF and bare LF line endings parse; an empty line ends
                // the head.
                if (letter == '\r') continue;
                if (letter != '\n') { line.Append(letter); continue; }
                if (line.Length == 0) break;
                string row = line.ToString();
                line.Clear();
                if (Route == null)
                {
                    string[] parts = row.Split(' ');
                    // The request line must be exactly three space-separated parts with an
                    // HTTP/1.x version; Route keeps the method and target, such as "GET
                    // /phone/phone.js".
                    if (parts.Length != 3 || !parts[2].StartsWith("HTTP/1.", StringComparison.Ordinal)) return false;
                    Route = parts[0] + " " + parts[1];
                }
                else
                {
                    int position = row.IndexOf(':');
                    if (position <= 0) return false;
                    string field = row.Substring(0, position).Trim();
                    // A repeated header name rejects the request, so Host, Cookie and
                    // Content-Length each have one value.
                    if (headers.ContainsKey(field)) return false;
                    headers[field] = row.Substring(position + 1).Trim();
                }
            }
            // Only Content-Length bodies are accepted, as digits alone under NumberStyles.None;
            // without that header, Length stays 0.
            return budget >= 0 && Route != null && !headers.ContainsKey("Transfer-Encoding")
                && (!headers.ContainsKey("Content-Length") || long.TryParse(Header("Content-Length"), NumberStyles.None, CultureInfo.InvariantCulture, out Length));
        }
        public MobileMessage Body()
        {
            // JSON bodies must be 1 to 16384 bytes, and the serializer is limited to the same
            // length and a shallow nesting depth.
            if (Length < 1 || Length > 16384) throw new InvalidDataException();
            ContinueIfExpected();
            byte[] bytes = new byte[Length];
            int offset = 0;
            while (offset < bytes.Length)
            {
                int count = Input.Read(bytes, offset, bytes.Length - offset);
                // A peer that closes before sending Content-Length bytes fails the request.
                if (count == 0) throw new EndOfStreamException();
                offset += count;
            }
            return new JavaScriptSerializer { MaxJsonLength = 16384, RecursionLimit = 3 }.Deserialize<MobileMessage>(Utf8.GetString(bytes));
        }
        public void ContinueIfExpected()
        {
            // The interim 100 Continue is sent only when the client asked for it.
            if (!Header("Expect").Equals("100-continue", StringComparison.OrdinalIgnoreCase)) return;
            byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
            Output.Write(header, 0, header.Length);
        }
        public void Begin(string status, string mime, long length, string extra)
        {
            // Marks the headers as written, so FlushReply and the error path in Serve never start
            // a second response.
            Sent = true;
            // Every response closes the connection, so each connection carries one request; extra
            // must end with its own CRLF.
            byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + mime +
                "\r\nContent-Length: " + length + "\r\nConnection: close\r\nCache-Control: no-store\r\n" +
                "Referrer-Policy: no-referrer\r\nX-Content-Type-Options: nosniff\r\n" +
                "Content-Security-Policy: default-src 'self'; object-src 'none'; base-uri 'none'; frame-ancestors 'none'; form-action 'self'\r\n" +
                extra + "\r\n");
            Output.Write(header, 0, header.Length);
        }
        /// <summary>
        /// Records the reply without writing it; a later call replaces an earlier one.
        /// </summary>
        public void Reply(object value, string extra = "", string status = "200 OK") { response = value; this.extra = extra; this.status = status; }
        public void FlushReply()
        {
            if (response == null || Sent) return;
            byte[] body = Utf8.GetBytes(Json(response));
            Begin(status, "application/json; charset=utf-8", body.Length, extra);
            Output.Write(body, 0, body.Length);
        }
        public void Error(string text) { Reply(new { error = text }, "", "400 Bad Request"); }
    }
    /// <summary>
    /// Loops until accepting fails, which also happens when Stop stops the listener; the catch
    /// tells those two cases apart.
    /// </summary>
    private async void Accept(TcpListener listener)
    {
        try
        {
            for (;;)
            {
                TcpClient client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);

                byte[] remote;
                lock (gate)
                {
                    // A loop left over from an earlier listener closes the client and ends.
                    if (listener != server) { client.Close(); return; }
                    remote = ((IPEndPoint)client.Client.RemoteEndPoint).Address.GetAddressBytes();
                    // Past 16 open connections, or from outside the subnet, the socket is closed
                    // without any response.
                    if (connections.Count >= 16 || remote.Where((b, i) => ((b ^ local[i]) & mask[i]) != 0).Any())
                    {
                        client.Close();
                        continue;
                    }
                    connections.Add(client);
                    // Each connection is served on a thread-pool thread; the peer's IP text is
                    // what a session is bound to.
                    ThreadPool.QueueUserWorkItem(unused => Serve(client, new IPAddress(remote).ToString(), listener));
                }
            }
        }
        catch (Exception)
        {
            // Acts only if this listener is still current; failures caused by Stop or a restart
            // are ignored.
            lock (gate) if (listener == server) { Stop(); message = "家庭网络已中断，请重新开启手机连接。"; Update(); }
        }
    }
    /// <summary>
    /// Caller holds gate. Drops the session and playback, cancels running transfers, removes
    /// outgoing entries but keeps received ones, and issues new codes.
    /// </summary>
    private void Disconnect()
    {
        session = null;
        playback = null;
        // Cancel only closes the socket; the transfer thread then fails on the closed stream or
        // sees the changed State, and its finally clears Client.
        foreach (Job job in jobs) if (job.Client != null) Cancel(job);
        jobs.RemoveAll(job => job.Outgoing);
        Rotate();
    }
    private static void Cancel(Job job)
    {
        job.State = "cancelled";
        job.Client.Close();
    }
    private void Stop()
    {
        // server is cleared before the old listener stops, so the accept loop and request threads
        // treat that listener as stale; stopping it ends the accept loop.
        if (server != null)
        {
            TcpListener old = server;
            server = null;
            timer.Change(Timeout.Infinite, Timeout.Infinite);
            old.Stop();
            Disconnect();
            foreach (TcpClient client in connections) client.Close();
        }
        message = "";
    }
    public void Dispose()
    {
        lock (gate)
        {
            // Repeated Dispose calls do nothing.
            if (disposed) return;
            disposed = true;
            Stop();
            timer.Dispose();
        }
    }
    public void Handle(string payload)
    {
        DesktopMessage request;
        // Malformed JSON from the desktop is ignored without a reply.
        try { request = new JavaScriptSerializer { RecursionLimit = 5 }.Deserialize<DesktopMessage>(payload); }
        catch (ArgumentException) { return; }
        catch (InvalidOperationException) { return; }
        if (request == null) return;
        // Handled outside the lock because PickFiles shows a modal dialog; it takes the lock only
        // briefly itself.
        if (request.action == "pick") { PickFiles(); return; }
        lock (gate)
        {
            if (disposed) return;
            switch (request.action)
            {
                case "start": Start(request.name); break;
                case "stop": Stop(); break;
                case "refresh":
                    // New codes are issued only while waiting for a phone.
                    if (server != null && session == null) Rotate();
                    break;
                case "approve":
                    // Approve and reject act only on the current pending session's id, so a prompt
                    // left over from an earlier session does nothing.
                    if (session == null || session.Id != request.id || session.Confirmed) return;
                    // Resetting Last starts the 30-minute idle limit from approval.
                    session.Confirmed = true; session.Last = DateTime.UtcNow; break;
                case "reject":
                    if (session == null || session.Id != request.id || session.Confirmed) return;
                    Disconnect(); break;
                case "disconnect": Disconnect(); break;
                case "deck":
                    if (session == null || !session.Confirmed || request.deck == null) return;
                    // A deck without a queue means the queue is unchanged. It is taken only if its
                    // revision matches the stored one, and then reuses the stored queue, so a
                    // queue is never paired with another revision.
                    if (request.deck.queue == null)
                    {
                        if (playback == null || playback.revision != request.deck.revision) return;
                        request.deck.queue = playback.queue;
                    }
                    // Returns without Update; the phone sees the new deck on its next state
                    // request.
                    playback = request.deck;
                    return;
                case "cancel":
                {
                    Job job = jobs.Find(item => item.Id == request.id);
                    if (job == null) return;
                    // A running job is cancelled through its socket; any other job is simply
                    // removed.
                    if (job.Client != null) Cancel(job); else jobs.Remove(job);
                    break;
                }
                case "clear":
                    // Keeps running jobs and outgoing files still waiting to be sent, and drops
                    // the finished, failed and cancelled ones.
                    jobs.RemoveAll(j => j.Client == null && j.State != "ready");
                    break;
                case "folder":
                    try { Directory.CreateDirectory(Inbox); Process.Start(new ProcessStartInfo(Inbox) { UseShellExecute = true }); }
                    catch { Emit(new { kind = "notice", text = "无法打开收片文件夹。" }); }
                    return;
                // Only republishes the current state.
                case "sync": break;
                default: return;
            }
            Update();
        }
    }
    private void PickFiles()
    {
        Session paired;
        lock (gate)
        {
            // The session is remembered before the dialog opens, and checked again afterwards, so
            // files picked after the phone left or was replaced are dropped.
            paired = session;
            if (paired == null || !paired.Confirmed) return;
        }
        using (OpenFileDialog dialog = new OpenFileDialog
        {
            Title = "选择发送给已配对手机的影音文件", Multiselect = true, RestoreDirectory = true,
            Filter = "影音文件|" + Media, CheckFileExists = true
        })
        {
            if (dialog.ShowDialog(owner) != DialogResult.OK) return;
            List<Job> outgoing = new List<Job>();
            // At most MaxJobs names are examined; missing, unreadable, empty or non-media files
            // are skipped.
            foreach (string file in dialog.FileNames.Take(MaxJobs))
                try
                {
                    FileInfo info = new FileInfo(file);
                    if (info.Exists && IsMedia(info.Name) && info.Length > 0)
                        outgoing.Add(new Job { Name = info.Name, Path = info.FullName,
                            Size = info.Length, State = "ready", Outgoing = true });
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            lock (gate)
            {
                if (session != paired) return;
                // Fills only the room left: with 97 jobs listed and 10 valid picks, 3 are added,
                // at the front, ahead of older entries.
                int accepted = Math.Min(outgoing.Count, MaxJobs - jobs.Count);
                jobs.InsertRange(0, outgoing.Take(accepted));
                Update();
                // Compared with every chosen name, so the notice also appears when files were
                // filtered out.
                if (accepted < dialog.FileNames.Length)
                    Emit(new { kind = "notice", text = "部分文件未添加，请检查影音格式或清理传输列表。" });
            }
        }
    }
    internal static bool IsMedia(string name)
    {
        // Matching ignores case; a name without an extension yields an empty string, which is
        // never listed.
        return Extensions.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase);
    }

    private void Serve(TcpClient client, string peer, TcpListener listener)
    {
        Request r = new Request { Client = client, Peer = peer };
        try
        {
            // The Host header must equal the listening address and port exactly, or the connection
            // closes with no reply.
            if (!r.Parse() || r.Header("Host") != host) return;
            // Static pages are served before any API check and need no session.
            if (StaticAsset(r)) return;
            bool download = r.Route.StartsWith("GET /airview/download/", StringComparison.Ordinal);
            // API calls must carry X-AirView: 1. Downloads are exempt because a plain browser
            // navigation sends no custom headers.
            if (!download && r.Header("X-AirView") != "1") return;
            // An Origin header, when present, must be this server.
            if (r.Header("Origin") != "" && r.Header("Origin") != "http://" + host) return;
            // Small JSON bodies are read before taking the lock, so a slow sender never holds
            // gate; for leave, the body is optional.
            bool small = r.Route == "POST /airview/pair" || r.Route == "POST /airview/control" ||
                (r.Route == "POST /airview/leave" && r.Length > 0);
            MobileMessage request = small ? r.Body() : null;
            Job pending = null;
            lock (gate)
            {
                if (server != listener) return;
                if (r.Route == "POST /airview/pair") { Pair(r, request); return; }
                // A session is bound to both the phone's IP and its avphone cookie. Failing either
                // gets "guest", with 200 for state polls and 401 for everything else.
                if (session == null || session.Peer != peer || !r.Header("Cookie").Split(';').Any(s => s.Trim() == "avphone=" + session.Cookie))
                { r.Reply(new { state = "guest" }, "", r.Route == "GET /airview/state" ? "200 OK" : "401 Unauthorized"); return; }
                // Leaving ends the session and expires the cookie with Max-Age=0.
                if (r.Route == "POST /airview/leave") { Disconnect(); Update(); r.Reply(new { state = "guest" }, "Set-Cookie: avphone=; Path=/airview/; Max-Age=0; HttpOnly; SameSite=Strict\r\n"); return; }
                // Until the desktop approves, the phone only gets the check digits back.
                if (!session.Confirmed) { r.Reply(new { state = "waiting", check = session.Check }); return; }
                // Any authorized request resets the idle timer.
                session.Last = DateTime.UtcNow;
                if (r.Route == "GET /airview/state")
                {
                    // The phone asks for a queue page through X-AirView-Page; cancelled outgoing
                    // files are hidden from it.
                    r.Reply(new { state = "connected", name,
                        deck = playback == null ? null : playback.Page(r.Header("X-AirView-Page")),
                        files = jobs.Where(j => j.Outgoing && j.State != "cancelled").Select(j => j.Summary()).ToArray() });
                    return;
                }
                if (r.Route == "POST /airview/control") { Control(r, request); return; }
                if (download) pending = Download(r);
                else if (r.Route == "POST /airview/upload") pending = Upload(r);
                else { r.Error("未找到操作。"); return; }
                // Null means Download or Upload has already recorded an error reply.
                if (pending == null) return;
                // Setting Client under the lock marks the job busy, so a second download of it is
                // refused and Cancel can close this socket.
                pending.Client = client;
                pending.Bytes = 0;
                pending.State = "running";
                Update();
            }
            Transfer(r, pending);
        }
        catch (Exception)
        {
            // A 400 reply is possible only before headers go out; after Begin, a failure just cuts
            // the response short when the socket closes.
            if (!r.Sent && r.Output != null) r.Error("请求未完成，请重试。");
        }
        finally
        {
            // Writes any recorded reply; write errors are ignored because the client may already
            // be gone.
            try { r.FlushReply(); } catch (IOException) { } catch (ObjectDisposedException) { }
            client.Close();
            lock (gate) connections.Remove(client);
        }
    }
    private static bool StaticAsset(Request r)
    {
        if (!r.Route.StartsWith("GET /", StringComparison.Ordinal)) return false;
        string name = r.Route.Substring(5);
        // "/" and "/phone/" both serve the phone's index page; the target must match the list
        // exactly, so any query string fails the match.
        if (name == "" || name == "phone/") name = "phone/index.html";
        if (!Assets.Contains(name)) return false;
        string mime = name.EndsWith(".css") ? "text/css" : name.EndsWith(".js") ? "application/javascript"
            : name.EndsWith(".png") ? "image/png" : "text/html; charset=utf-8";
        // Read from the application folder on every request.
        byte[] body = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name));
        r.Begin("200 OK", mime, body.Length, "");
        r.Output.Write(body, 0, body.Length);
        return true;
    }
    /// <summary>
    /// Runs under gate, since Serve calls it while holding the lock.
    /// </summary>
    private void Pair(Request r, MobileMessage request)
    {
        if (session != null) { r.Error("电脑正在连接其他手机，请先在电脑上断开。"); return; }
        DateTime now = DateTime.UtcNow;
        // The attempt count resets once the current one-minute window has passed.
        if (now >= attemptWindow) { attempts = 0; attemptWindow = now.AddMinutes(1); }
        // A matching invite pairs without counting. Any other code adds an attempt before it is
        // compared, so after 8 tries in a minute, even the right six-digit code is refused; an
        // expired code always fails.
        if (request == null || now >= expires || (request.code != invite && (++attempts > 8 || request.code != code)))
        { r.Error(attempts > 8 ? "请扫码连接，或稍后再试。" : "临时码已失效，请查看电脑上的新码。"); return; }
        // The desktop sees the new pending session with its check digits through Update.
        session = new Session { Peer = r.Peer };
        Update();
        // The cookie is limited to /airview/ paths, hidden from scripts (HttpOnly), and sent only
        // on same-site requests.
        r.Reply(new { state = "waiting", check = session.Check }, "Set-Cookie: avphone=" + session.Cookie + "; Path=/airview/; HttpOnly; SameSite=Strict\r\n");
    }
    /// <summary>
    /// Validates each action against its allowed values before passing it to the desktop through
    /// Emit.
    /// </summary>
    private void Control(Request r, MobileMessage request)
    {
        if (request == null) { r.Error("操作无效"); return; }
        double value = request.value;
        bool valid;
        switch (request.action)
        {
            case "toggle": case "previous": case "next": case "back": case "forward":
                valid = true; break;
            // A seek needs a playback snapshot and must fall within 0 to its duration.
            case "seek": valid = playback != null && value >= 0 && value <= playback.duration; break;
            // Volume must be a whole number from 0 to 100; 50.5 is refused.
            case "volume": valid = value >= 0 && value <= 100 && value == Math.Floor(value); break;
            case "timer": valid = value >= 0 && value <= 480 && value == Math.Floor(value); break;
            // Only the listed speeds pass, compared exactly; 1.1 is refused.
            case "speed": valid = new[] { .5, .75, 1, 1.25, 1.5, 1.75, 2, 3 }.Contains(value); break;
            // The index must be whole and within the queue, and the revision must match, so it
            // points into the same queue the phone was shown.
            case "play": valid = playback != null && playback.revision == request.revision && value >= 0 && value < playback.queue.Length && value == Math.Floor(value); break;
            case "link":
                Uri remote;
                // A link must be an absolute http or https URL of at most 4096 characters with no
                // user info; the desktop receives its normalized AbsoluteUri.
                if (request.url == null || request.url.Length > 4096 || !Uri.TryCreate(request.url, UriKind.Absolute, out remote) ||
                    ((remote.Scheme != Uri.UriSchemeHttp && remote.Scheme != Uri.UriSchemeHttps) || remote.UserInfo != ""))
                { r.Error("请输入有效的 HTTP 或 HTTPS 链接。"); return; }
                Emit(new { kind = "link", url = remote.AbsoluteUri }); r.Reply(new { ok = true }); return;
            default: valid = false; break;
        }
        if (!valid) { r.Error("请刷新播放状态后重试。"); return; }
        Emit(new { kind = "control", action = request.action, value, revision = request.revision });
        r.Reply(new { ok = true });
    }
    private Job Download(Request r)
    {
        // The route must end with the job id exactly; busy and cancelled jobs are refused.
        Job job = jobs.Find(j => j.Outgoing && r.Route == "GET /airview/download/" + j.Id);
        if (job == null || job.Client != null || job.State == "cancelled") { r.Error("该文件暂时无法下载。"); return null; }
        return job;
    }
    private Job Upload(Request r)
    {
        if (jobs.Count >= MaxJobs) { r.Error("传输列表已满，请先在电脑上清理。"); return null; }
        // Requires a Content-Length of at least 1 byte and at most 64 × 2^30 bytes.
        if (r.Length < 1 || r.Length > 68719476736L) { r.Error("请选择大小在 64 GB 以内的非空影音文件。"); return null; }
        // The file name arrives percent-encoded in X-File-Name.
        string file = Uri.UnescapeDataString(r.Header("X-File-Name")).Trim();
        // Names must be at most 160 characters, with no invalid characters (which also rules out
        // path separators), must not start with a dot, must not be a reserved device name before
        // the extension such as "con.mp4" or "COM1 .mp3", and must have a media extension.
        if (file.Length > 160 || file.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || file.StartsWith(".") ||
            Regex.IsMatch(file, "^(con|prn|aux|nul|com[1-9]|lpt[1-9])\\s*\\.", RegexOptions.IgnoreCase) || !IsMedia(file))
        { r.Error("请检查文件名并选择支持的影音格式。"); return null; }
        // An incoming job has no Path; its file lives under a .part name until Commit.
        Job job = new Job { Name = file, Size = r.Length };
        jobs.Insert(0, job);
        return job;
    }
    private void Copy(Stream input, Stream output, Job job)
    {
        byte[] data = new byte[131072];
        Stopwatch stopwatch = Stopwatch.StartNew();
        long copied = 0;
        while (copied < job.Size)
        {
            // Never asks for more than the bytes still due, so nothing beyond Size is consumed.
            int count = input.Read(data, 0, (int)Math.Min(job.Size - copied, data.Length));
            if (count == 0) throw new EndOfStreamException();
            output.Write(data, 0, count);
            copied += count;
            // Roughly every 250 ms: publish progress, refresh the session's idle time, and stop if
            // the job is no longer running.
            if (stopwatch.ElapsedMilliseconds >= 250)
            {
                lock (gate)
                {
                    if (job.State != "running") throw new OperationCanceledException();
                    session.Last = DateTime.UtcNow;
                    job.Bytes = copied;
                    Update();
                }
                stopwatch.Restart();
            }
        }
    }
    /// <summary>
    /// Moves the part file into Inbox under the sent name, or under "clip (1).mp4", "clip (2).mp4"
    /// and so on when "clip.mp4" is taken. An IOException with the target absent is rethrown; after
    /// 10000 names, it gives up.
    /// </summary>
    private static string Commit(string part, string file)
    {
        string name = Path.GetFileNameWithoutExtension(file), extension = Path.GetExtension(file);
        for (int sequence = 0; sequence < 10000; sequence++)
        {
            string target = Path.Combine(Inbox, sequence == 0 ? file : name + " (" + sequence + ")" + extension);
            try { File.Move(part, target); return target; }
            catch (IOException) { if (!File.Exists(target)) throw; }
        }
        throw new IOException();
    }
    private void Transfer(Request r, Job job)
    {
        string part = null;
        try
        {
            if (job.Outgoing)
                using (FileStream input = new FileStream(job.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan))
                {
                    // If the file's size changed since it was picked, the transfer fails before
                    // any headers are sent.
                    if (input.Length != job.Size) throw new IOException();
                    // The plain filename is always "AirView" plus the extension, while filename*
                    // carries the real name percent-encoded as UTF-8.
                    r.Begin("200 OK", "application/octet-stream", job.Size, "Content-Disposition: attachment; filename=\"AirView" + Path.GetExtension(job.Name) + "\"; filename*=UTF-8''" + Uri.EscapeDataString(job.Name) + "\r\n");
                    Copy(input, r.Output, job);
                }
            else
            {
                Directory.CreateDirectory(Inbox);
                part = Path.Combine(Inbox, job.Id + ".part");
                // CreateNew fails rather than overwrite an existing part file of the same id.
                using (FileStream output = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.SequentialScan))
                {
                    // The 100 Continue goes out only once the part file is open, just before the
                    // body is read.
                    r.ContinueIfExpected();
                    Copy(r.Input, output, job);
                }
            }
            lock (gate)
            {
                // A cancel that arrives after the last progress check still wins here; the part
                // file is then deleted in finally.
                if (job.State != "running") return;
                if (!job.Outgoing)
                {
                    string target = Commit(part, job.Name);
                    // Clearing part keeps the finally block from deleting the committed file.
                    part = null;
                    job.Name = Path.GetFileName(target);
                    Emit(new { kind = "received", path = target });
                }
                job.State = "done";
                job.Bytes = job.Size;
            }
            // Only uploads get a JSON reply; a download has already streamed its whole body.
            if (!job.Outgoing) r.Reply(new { ok = true, name = job.Name });
        }
        finally
        {
            // Any part file left over after a failure or cancel is deleted, and errors while
            // deleting are ignored.
            if (part != null) try { File.Delete(part); } catch { }
            lock (gate)
            {
                job.Client = null;
                // A job still marked running here ended through an exception, so it is marked
                // failed.
                if (job.State == "running") job.State = "failed";
                Update();
            }
        }
    }
}
