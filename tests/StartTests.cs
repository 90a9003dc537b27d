/*
 * Tests check an engine's start-up state, the effects of one frame, and a round trip of IPC
 * messages through a shared-memory circular buffer. The Jobs tests share static engine state, so
 * their numbered name prefixes set their order under the class's orderer. The IPC test writes
 * through one buffer handle and reads back through a second handle opened by the same name.
 */
using System.Linq;
using SharedMemory;
using VShared;
using Xunit;

namespace V.Tests
{
  [TestCaseOrderer("V.Tests.ByName", "VEngine.Tests")]
  public partial class Jobs
  {
    [Fact]
    public void Job01_StartSetsUpTexturesSceneAndBookmarks()
    {
      var mainMenu = Engine.Find<MainMenu>();

      Assert.Equal("arrow", Texture2D.textures["arrow"].name);
      Assert.True(Texture2D.textures.ContainsKey("V_Logo_White") && Texture2D.textures.ContainsKey("A"));
      Assert.True(mainMenu.HasState(SceneObject.StateType.VISIBLE));
      // Right after start, the menu holds the VISIBLE state even though its game object is
      // inactive.
      Assert.False(mainMenu.gameObject.activeInHierarchy);
      Assert.True(Engine.Visible(Engine.Find<Icon>()));
      var apps = mainMenu.GetComponentsInChildren<App>();
      Assert.Equal("http://example.com", apps[0].url);
      Assert.Equal("http://user.example", apps[4].url);
    }

    [Fact]
    public void Job02_AFrameAdvancesTimeTakesInputAndTalksToTheBrowser()
    {
      var focused = 0;
      new Reaction { ImpulseType = WebPane.InputFocusOn, Action = (i, d) => focused++ };
      float before = Time.time;
      Engine.Sent();
      VEngine.BrowserForward();

      Engine.Frame(KeyCode.B);

      Assert.True(Time.time > before);
      Assert.True(Input.GetKey(KeyCode.B));
      // Single() fails unless exactly one message is reported after the frame, and that message
      // must be the forward browser event.
      var sent = Engine.Sent().Single();
      Assert.Equal(BrowserEvent.Type.FORWARD, ((IPCMessageBrowserEvent)sent).data.type);
      // Answering focusOn must fire the Reaction registered above exactly once.
      Engine.Answer("focusOn");
      Assert.Equal(1, focused);
    }
  }

  public class IpcTests
  {
    [Fact]
    public void EveryMessageKindComesBackAsSent()
    {
      // The process id keeps the name distinct per test process. The writer creates 8 nodes of
      // 4096 bytes, and the reader opens that buffer by name.
      var writer = new CircularBuffer("VTest-ipc-" + System.Diagnostics.Process.GetCurrentProcess().Id, 8, 4096);
      var reader = new CircularBuffer("VTest-ipc-" + System.Diagnostics.Process.GetCurrentProcess().Id);
      var key = new IPCKeyEvent { Modifiers = 2, NativeKeyCode = 13, Type = 1, WindowsKeyCode = 13, IsSystemKey = true };
      IPCMessage[] messages =
      {
        new IPCMessageString("{\"url\": \"http://example.com/ü\"}"),
        new IPCMessageMouseEvent(10, 20, MouseEvent.Type.Wheel, -3, 4, true),
        new IPCMessageKeyEvent(key),
        new IPCMessageBrowserEvent(new BrowserEvent { type = BrowserEvent.Type.STOP })
      };
      foreach (var message in messages) writer.Write(message.ToIntPtr, 0);

      var read = new IPCMessage[4];
      for (int i = 0; i < 4; i++) reader.Read(ptr => IPCMessage.FromIntPtr(ptr, ref read[i]), 0);

      Assert.Equal("{\"url\": \"http://example.com/ü\"}", ((IPCMessageString)read[0]).message);
      var mouse = ((IPCMessageMouseEvent)read[1]).data;
      Assert.Equal(new[] { 10, 20, -3, 4 }, new[] { mouse.x, mouse.y, mouse.wheelDeltaX, mouse.wheelDeltaY });
      Assert.True(mouse.mouseUp && mouse.type == MouseEvent.Type.Wheel);
      Assert.Equal(key, ((IPCMessageKeyEvent)read[2]).data);
      Assert.Equal(BrowserEvent.Type.STOP, ((IPCMessageBrowserEvent)read[3]).data.type);
      // A fifth read with zero timeout finds no node and returns 0, so exactly four messages were
      // written.
      Assert.Equal(0, reader.Read(ptr => 0, 0));
    }
  }
}
