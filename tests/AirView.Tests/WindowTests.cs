/*
 * Checks window behaviour driven by commands and command-line flags: each window command prints
 * the whole state as one JSON line, the screenshot flag writes a PNG or exits 2 for a relative
 * path, and an allow-lan address outside the home network exits 2.
 */
using System.IO;
using Xunit;

public class WindowTests {
  [Fact]
  public void ReceiverSyncAnswersIdle() {
    using (var app = new AppRun()) {
      app.Send("receiver:sync");
      Assert.Equal("idle", app.Message("airplay")["state"]);
    }
  }

  [Fact]
  public void WindowCommandsPrintTheChangedState() {
    using (var app = new AppRun()) {
      // The first state line is awaited so later commands act on a window that has started.
      app.Next(line => line.StartsWith("{\"maximized\":false"));
      app.Send("pin");
      app.Next(line => line == "{\"maximized\":false,\"pinned\":true,\"fullscreen\":false,\"mini\":false}");
      app.Send("fullscreen");
      app.Next(line => line == "{\"maximized\":false,\"pinned\":true,\"fullscreen\":true,\"mini\":false}");
      app.Send("mini");
      // Entering mini turns fullscreen off.
      app.Next(line => line == "{\"maximized\":false,\"pinned\":true,\"fullscreen\":false,\"mini\":true}");
      app.Send("pin");
      // Pin toggled inside mini changes only the mini window's pin.
      app.Next(line => line == "{\"maximized\":false,\"pinned\":false,\"fullscreen\":false,\"mini\":true}");
      // Leaving mini restores the pin state from before it and the windowed mode.
      app.Send("mini");
      app.Next(line => line == "{\"maximized\":false,\"pinned\":true,\"fullscreen\":false,\"mini\":false}");
    }
  }

  [Fact]
  public void ScreenshotWritesAPngAndNeedsAnAbsolutePath() {
    string shot = Path.Combine(AppRun.NewHome(), "shot.png");
    // Rendering and writing the screenshot are given 60 seconds, and a run that succeeds exits 0.
    using (var app = new AppRun("--screenshot " + shot + " '#player'")) Assert.Equal(0, app.Exit(60));
    byte[] png = File.ReadAllBytes(shot);
    // The first four bytes must be the PNG signature.
    Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, new[] { png[0], png[1], png[2], png[3] });
    using (var app = new AppRun("--screenshot shot.png")) Assert.Equal(2, app.Exit());
  }

  [Fact]
  public void AllowLanRefusesAnAddressThatIsNotHome() {
    using (var app = new AppRun("--allow-lan 192.168.250.9 phone", homeLan: true)) Assert.Equal(2, app.Exit());
  }
}
