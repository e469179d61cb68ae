/*
 * Drives the app through text commands to check desktop options. An options message sets
 * close-to-tray and mini-window opacity; the app echoes them with the display list on the system
 * channel and keeps them across a restart in the same home folder. A saved window rectangle in
 * options.json is reused only when it is on screen, and a LAN request without a home network is
 * refused with a message. Each test runs its own app process, and the restart tests pass the first
 * run's home to the second so it reads what the first wrote.
 */
using System.IO;
using Xunit;

public class DesktopOptionsTests {
  /// <summary>
  /// Builds the options path under a given home, so a test can seed the file before a run or
  /// inspect it afterwards.
  /// </summary>
  static string OptionsFile(string home) { return Path.Combine(home, ".local", "share", "AirView", "Library", "options.json"); }

  [Fact]
  public void OptionsArePublishedAndKeptAcrossARestart() {
    string home;
    using (var app = new AppRun()) {
      home = app.Home;
      // Opacity 40 is read back again after the restart, which shows the value was saved and not
      // only echoed.
      app.Send("system:{\"action\":\"options\",\"closeToTray\":false,\"miniOpacity\":40}");
      var value = app.Message("system");
      Assert.Equal(false, value["closeToTray"]);
      Assert.Equal(40, value["miniOpacity"]);
      Assert.NotEmpty((object[])value["displays"]);
      // With close to tray off, a close ends the program.
      app.Send("close");
      Assert.Equal(0, app.Exit());
    }
    using (var app = new AppRun(home: home)) {
      app.Send("system:sync");
      Assert.Equal(40, app.Message("system")["miniOpacity"]);
    }
  }

  [Fact]
  public void CloseToTrayKeepsTheProgramRunning() {
    using (var app = new AppRun()) {
      app.Send("system:{\"action\":\"options\",\"closeToTray\":true,\"miniOpacity\":100}");
      app.Message("system");
      app.Send("close");
      // The fixed pause gives the close time to end the process; without it Running could be
      // checked before any exit happened.
      System.Threading.Thread.Sleep(2000);
      Assert.True(app.Running);
      app.Send("system:sync");
      Assert.Equal(true, app.Message("system")["closeToTray"]);
    }
  }

  [Fact]
  public void TheSavedRectangleOpensTheNextStartUnlessItIsOffScreen() {
    string home = AppRun.NewHome(), file = OptionsFile(home);
    Directory.CreateDirectory(Path.GetDirectoryName(file));
    File.WriteAllText(file, "{\"x\":100,\"y\":120,\"width\":1000,\"height\":700}");
    // Waiting for the first window state line makes sure startup has read the file before the
    // close ends the run.
    using (var app = new AppRun(home: home)) { app.Next(line => line.StartsWith("{\"maximized\"")); app.Send("close"); app.Exit(); }
    Assert.Contains("\"x\":100,\"y\":120,\"width\":1000,\"height\":700", File.ReadAllText(file));
    // An x of 9000 counts as off screen, so this run must not keep it, and the file written on
    // exit no longer holds it.
    File.WriteAllText(file, "{\"x\":9000,\"y\":120,\"width\":1000,\"height\":700}");
    using (var app = new AppRun(home: home)) { app.Next(line => line.StartsWith("{\"maximized\"")); app.Send("close"); app.Exit(); }
    Assert.DoesNotContain("\"x\":9000", File.ReadAllText(file));
  }

  [Fact]
  public void LanWithoutAHomeNetworkPublishesAMessage() {
    using (var app = new AppRun()) {
      app.Send("lan:phone");
      var value = app.Message("lan");
      Assert.Equal("phone", value["service"]);
      Assert.Equal(false, value["allowed"]);
      Assert.Contains("家庭网络", (string)value["message"]);
    }
  }
}
