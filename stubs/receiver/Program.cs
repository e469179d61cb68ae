/*
 * Stand-in for the bundled screen-mirroring receiver (an AirPlay host program that only exists for
 * Windows). It takes AirPlayReceiver.LaunchInfo's arguments and environment, listens on
 * AIRVIEW_IPV4 at the -p port, prints "AIRVIEW READY" and exits on "quit" from stdin. A sender is
 * a TCP connection speaking UTF-8 lines: it sends "HELLO <key> <name>" and is answered "AUTH"
 * (a key registered in the -reg file), "PIN" (it must answer "PIN nnnn", the PIN the app shows)
 * or "DENIED". Once allowed, "VIDEO w h" and "AUDIO" start streaming; closing the connection ends
 * it. Each step prints the AIRVIEW line that AirPlayReceiver.Event reads. The name, -m and the
 * media options are taken and not used: there is no discovery and no picture.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

static class Program {
  static readonly object output = new object();
  static readonly Random random = new Random();
  static readonly bool pairedOnly = Environment.GetEnvironmentVariable("AIRVIEW_PAIRED_ONLY") == "1";
  static string reg;

  static int Main(string[] args) {
    int port = 7100;
    string key = null;
    // -pin and -pw differ only in -reg: -pw never remembers a sender.
    for (int i = 0; i < args.Length; i++)
      switch (args[i]) {
        case "-reg": reg = args[++i]; break;
        case "-key": key = args[++i]; break;
        case "-p": port = int.Parse(args[++i]); break;
      }
    // The identity the receiver would present to senders; a random one of its own making.
    if (key != null && !File.Exists(key)) File.WriteAllText(key, Convert.ToBase64String(Guid.NewGuid().ToByteArray()) + "\n");
    var listener = new TcpListener(IPAddress.Parse(Environment.GetEnvironmentVariable("AIRVIEW_IPV4")), port);
    try { listener.Start(); } catch (SocketException) { Console.Error.WriteLine("bind failed"); return 1; }
    Say("READY");
    new Thread(() => { while (true) Serve(listener.AcceptTcpClient()); }) { IsBackground = true }.Start();
    string line;
    while ((line = Console.ReadLine()) != null && line.Trim() != "quit") { }
    return 0;
  }

  static void Say(string line) { lock (output) { Console.Out.Write("AIRVIEW " + line + "\n"); Console.Out.Flush(); } }

  // One sender at a time, as a mirroring receiver shows one screen.
  static void Serve(TcpClient client) {
    using (client) {
      // Mono's GetActiveTcpListeners counts every socket on the port, TIME_WAIT too, so a close
      // from this side would make AirPlayReceiver.Start call the port taken for a minute: reset.
      client.LingerState = new LingerOption(true, 0);
      bool allowed = false;
      try {
        var stream = client.GetStream();
        var reader = new StreamReader(stream, new UTF8Encoding(false));
        var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        string[] hello = (reader.ReadLine() ?? "").Split(new[] { ' ' }, 3);
        if (hello.Length != 3 || hello[0] != "HELLO") return;
        Say("CLIENT " + Convert.ToBase64String(Encoding.UTF8.GetBytes(hello[2])));
        allowed = reg != null && File.Exists(reg) && File.ReadLines(reg).Any(l => l.StartsWith(hello[1] + ",", StringComparison.Ordinal));
        if (!allowed && !pairedOnly) {
          string code = random.Next(10000).ToString("D4");
          Say("PIN " + code);
          writer.WriteLine("PIN");
          string answer = reader.ReadLine();
          if (answer == null) { Say("IDLE"); return; }
          allowed = answer == "PIN " + code;
          if (allowed && reg != null) File.AppendAllText(reg, hello[1] + "," + hello[2] + "\n");
        }
        Say(allowed ? "AUTH" : "DENIED");
        writer.WriteLine(allowed ? "AUTH" : "DENIED");
        // A denied sender is kept until it hangs up, so that it reads DENIED before the reset.
        for (string line; (line = reader.ReadLine()) != null;)
          if (!allowed) continue;
          else if (line.StartsWith("VIDEO ", StringComparison.Ordinal)) { Say("VIDEO"); Say("SIZE " + line.Substring(6)); }
          else if (line == "AUDIO") Say("AUDIO");
      } catch (IOException) { }
      Say("IDLE");
    }
  }
}
