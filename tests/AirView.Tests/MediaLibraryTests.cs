/*
 * Checks the media library through the library channel. Adding a local file publishes the item
 * list, which survives a restart and shrinks as items are removed; missing and non-media files are
 * rejected. Listed items are served by URL either whole or from a byte offset, and unknown ids get
 * 404. The files are zero-filled bytes of a chosen size, so only name, extension and length
 * matter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class MediaLibraryTests {
  /// <summary>
  /// The items array arrives as object[] of string-keyed dictionaries and is turned into a list.
  /// </summary>
  static List<Dictionary<string, object>> Items(Dictionary<string, object> value) {
    return ((object[])value["items"]).Cast<Dictionary<string, object>>().ToList();
  }

  static string Media(string home, string name, int size) {
    string path = Path.Combine(home, name);
    File.WriteAllBytes(path, new byte[size]);
    return path;
  }

  /// <summary>
  /// The path goes into the JSON without escaping, so it must contain no quotes or backslashes.
  /// </summary>
  static string Add(string path) { return "library:{\"action\":\"add\",\"path\":\"" + path + "\"}"; }

  [Fact]
  public void AddedFilesAreListedAfterARestartAndRemovedOneByOne() {
    string home;
    using (var app = new AppRun()) {
      home = app.Home;
      app.Send(Add(Media(home, "一.mp4", 1000)));
      app.Send(Add(Media(home, "two.mp3", 10)));
      // The predicate skips the message answering the first add and waits for the one listing both
      // files.
      Assert.Equal(2, Items(app.Message("library", v => Items(v).Count == 2)).Count);
      app.Send("close");
      app.Exit();
    }
    using (var app = new AppRun(home: home)) {
      app.Send("library:sync");
      var items = Items(app.Message("library"));
      // After the restart the items come back in the order they were added.
      Assert.Equal(new[] { "一.mp4", "two.mp3" }, items.Select(i => (string)i["name"]));
      app.Send("library:{\"action\":\"remove\",\"id\":\"" + items[0]["id"] + "\"}");
      Assert.Equal("two.mp3", Items(app.Message("library", v => Items(v).Count == 1))[0]["name"]);
    }
  }

  [Fact]
  public void MissingAndNonMediaFilesAreNotAdded() {
    using (var app = new AppRun()) {
      app.Send(Add(Path.Combine(app.Home, "gone.mp4")));
      app.Send(Add(Media(app.Home, "notes.txt", 10)));
      app.Send("library:sync");
      // Each add is answered too: the third library message answers the sync, after both adds.
      app.Message("library");
      app.Message("library");
      Assert.Empty(Items(app.Message("library")));
    }
  }

  [Fact]
  public void ItemsAreServedWholeOrFromAByteAndUnknownIdsAreNotFound() {
    using (var app = new AppRun()) {
      app.Send(Add(Media(app.Home, "clip.mp4", 1000)));
      string url = (string)Items(app.Message("library"))[0]["url"];
      Assert.StartsWith("https://media.airview.local/", url);
      app.Send("GET " + url);
      string whole = app.Next(line => line.StartsWith("RESPONSE"));
      Assert.StartsWith("RESPONSE 200 1000 ", whole);
      Assert.Contains("Content-Type: video/mp4", whole);
      app.Send("GET " + url + " bytes=100-");
      string part = app.Next(line => line.StartsWith("RESPONSE"));
      // From byte 100 of 1000 the reply is 206 with 900 bytes and range 100-999/1000.
      Assert.StartsWith("RESPONSE 206 900 ", part);
      Assert.Contains("Content-Range: bytes 100-999/1000", part);
      app.Send("GET https://media.airview.local/" + Guid.NewGuid().ToString("N"));
      // A space is appended so the prefix check still works if the reply ends right after the
      // status.
      Assert.StartsWith("RESPONSE 404 ", app.Next(line => line.StartsWith("RESPONSE")) + " ");
    }
  }
}
