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
}
