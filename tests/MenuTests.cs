/*
 * Walks the menus through whole engine frames as both user and browser: startup animation timing,
 * gaze opening the main menu and blocking input, arrow focus and the menu's buttons, bookmark
 * tiles, the library, browser buttons and events, a frame carried from the image buffer to the web
 * texture, and recentering. OpenMenu opens the menu by gaze, Hand plays a trigger press, and Home
 * steps back with Cancel and checks that nothing is left shown, blocked or active. Timings come
 * from Time.time inside Reactions registered on impulses, with a watching flag that stops them
 * recording once a test has its numbers.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using SharedMemory;
using VShared;
using Xunit;

namespace V.Tests
{
  public partial class Jobs
  {
    /// <summary>
    /// The value of this VHook.dll export is checked beside VEngine.IsInputBlocked: 1 while the
    /// menu holds input, 0 after.
    /// </summary>
    [DllImport("VHook.dll")]
    private static extern int _GetInputBlocked();

    /// <summary>
    /// Header written at the start of the image buffer, fields in this order; the pixel bytes
    /// follow at FastStructure&lt;ImageDetails&gt;.Size.
    /// </summary>
    private struct ImageDetails
    {
      public int Id;
      public int Height;
      public int Stride;
      public int Width;
    }

    /// <summary>
    /// Each property looks its object up again on every use.
    /// </summary>
    private static MainMenu Menu { get { return Engine.Find<MainMenu>(); } }
    private static WebPane Pane { get { return Engine.Find<WebPane>(); } }
    private static Library Shelf { get { return Engine.Find<Library>(); } }

    private static State.StatusType Status(SceneObject o, SceneObject.StateType type)
    {
      return o.GetState(type).Status;
    }

    /// <summary>
    /// Shows the info bar (Shift) and gazes at its icon until the main menu is open and takes input.
    /// </summary>
    private static void OpenMenu()
    {
      Engine.Press(KeyCode.LeftShift);
      // An identity head rotation looks straight at the icon, so gaze opens the menu.
      VRender.singleton.headRotation = Quaternion.identity;
      Engine.RunUntil(() => Engine.Visible(Menu));
      // Looking away once the menu shows keeps gaze from acting further; the menu takes input only
      // when its ACTIVE state reaches BEING.
      Engine.LookAway();
      Engine.RunUntil(() => Status(Menu, SceneObject.StateType.ACTIVE) == State.StatusType.BEING);
    }

    /// <summary>
    /// Presses a button as a hand's index trigger does.
    /// </summary>
    private static void Hand(string button, bool on = true)
    {
      // on sends ActiveOn and off sends ActiveOff, naming the button's SceneObject; 0.3 s of
      // frames lets the effect show.
      new Impulse(on ? ImpulseType.ActiveOn : ImpulseType.ActiveOff).Issue(new ImpulseDetails { Active = GameObject.Find(button).GetComponent<SceneObject>() });
      Engine.Run(0.3);
    }

    /// <summary>
    /// Back to HOME by Cancel, one step at a time: bar, page, pane (closes the browser), menu.
    /// </summary>
    private static void Home()
    {
      // The head is turned away first, so gaze cannot open the menu again while stepping back.
      Engine.LookAway();
      // At most six Cancels, and only while the menu or pane still shows; each step back takes
      // one.
      for (int i = 0; i < 6 && (Engine.Visible(Menu) || Engine.Visible(Pane)); i++)
      {
        Engine.Press(KeyCode.Escape);
        Engine.Run(0.3);
      }
      // The last 0.5 s lets fades finish before checking that nothing is shown, blocked or active;
      // Sent drains what the steps sent.
      Engine.Run(0.5);
      Assert.False(Engine.Visible(Menu) || Engine.Visible(Pane) || Engine.Visible(Shelf) || VEngine.IsInputBlocked);
      Assert.True(Engine.Find<Keyboard>().GetState(SceneObject.StateType.ACTIVE).IsOff() && Pane.InputBar.GetState(SceneObject.StateType.ACTIVE).IsOff());
      Engine.Sent();
    }

    private static string Title(App app)
    {
      var label = app.transform.parent.GetComponentInChildren<Label>();
      // The label holds more Char objects than its text; only the first text.Length of them are
      // joined.
      return string.Concat(label.GetComponentsInChildren<Char>().Take(label.text.Length).Select(c => c.Character));
    }

    private static Material Face(SceneObject o)
    {
      return SceneObject.FindChild(o.gameObject, "Face").GetComponent<MeshRenderer>().material;
    }

    [Fact]
    public void Job03_StartupFadesTheLogoIntoTheRingAndHidesTheInfoBar4sAfterShowingIt()
    {
      var icon = Engine.Find<Icon>();
      var drag = icon.GetState(SceneObject.StateType.DRAG);
      bool watching = true;
      float settling = 0, settled = 0, shown = 0, hidden = 0;
      // The time the drag state changes to CEASING is taken as settling, and any other change of
      // it as settled.
      new Reaction { ImpulseType = ImpulseType.StateChange, Condition = d => watching && d.State == drag,
        Action = (i, d) => { if (d.ToState == State.StatusType.CEASING) settling = Time.time; else settled = Time.time; } };
      new Reaction { ImpulseType = InfoBar.ShowInfoBar, Condition = d => watching, Action = (i, d) => shown = Time.time };
      new Reaction { ImpulseType = InfoBar.HideInfoBar, Condition = d => watching, Action = (i, d) => hidden = Time.time };
      // The logo shows at startup; the ring replaces it once the icon is initialized.
      Assert.True(GameObject.Find("Logo").activeInHierarchy);

      Engine.RunUntil(() => icon.initialized);
      Assert.True(GameObject.Find("Ring").activeInHierarchy && !GameObject.Find("Logo").activeInHierarchy);
      Engine.RunUntil(() => hidden > 0);
      // Clearing watching stops the reactions, which stay registered, from recording later
      // changes.
      watching = false;

      // The logo settles over the 1.0 s set for the drag state's Ceasing.
      Assert.InRange(settled - settling, 0.9f, 1.3f);
      // The info bar hides about 4 s after it is shown.
      Assert.InRange(hidden - shown, 3.9f, 4.5f);
      Assert.False(Engine.Visible(Engine.Find<InfoBar>()));
    }

    [Fact]
    public void Job05_GazeAtTheIconOpensTheMainMenuAndBlocksInput()
    {
      Engine.Press(KeyCode.LeftShift);
      VRender.singleton.headRotation = Quaternion.identity;
      Engine.RunUntil(() => Engine.Visible(Menu));

      // Gaze blocks input both in the engine and on the native side.
      Assert.True(VEngine.IsInputBlocked);
      Assert.Equal(1, _GetInputBlocked());
      Engine.LookAway();
      // The icon gives way to the menu: it fades out in 0.45 s and then takes its rest pose again.
      Engine.RunUntil(() => Status(Engine.Find<Icon>(), SceneObject.StateType.VISIBLE) == State.StatusType.NONBEING);
      Engine.Press(KeyCode.F1);
      // F1 closes the menu and gives input back within the same press.
      Assert.False(Engine.Visible(Menu));
      Assert.Equal(0, _GetInputBlocked());
    }

    [Fact]
    public void Job06_MainMenuArrowsMoveFocusAndTheButtonsDoTheirPart()
    {
      OpenMenu();
      var apps = Menu.GetComponentsInChildren<App>();
      var top = Engine.Find<Button>("AwayButton");
      // Focus starts on the first tile.
      Assert.Same(apps[0], Menu.CurrentFocus);

      Engine.Press(KeyCode.RightArrow);
      Assert.Same(apps[1], Menu.CurrentFocus);
      // Only the tile that had focus gives back its +2; the others keep their queues.
      // The focused tile's label draws above its face.
      Engine.Run(0.3);
      Assert.Equal(new[] { 4001, 4003, 4001, 5001, 5001, 4004 },
        new[] { Face(apps[0]), Face(apps[1]), Face(apps[2]), Face(top), Face(Engine.Find<WebButton>("BackButton")),
          apps[1].transform.parent.GetComponentInChildren<Label>().TextMaterials[0] }.Select(m => m.renderQueue));
      Engine.Press(KeyCode.UpArrow);
      // Up from the tiles leaves no tile focused and puts focus on the top button.
      Assert.Null(Menu.CurrentFocus);
      Assert.True(top.GetState(SceneObject.StateType.FOCUS).IsOn());
      Engine.Press(KeyCode.DownArrow);
      // Down returns to the tile that had focus.
      Assert.Same(apps[1], Menu.CurrentFocus);
      Engine.Press(KeyCode.LeftArrow);
      Assert.Same(apps[0], Menu.CurrentFocus);

      // Holding the WebButton shows the pane; releasing it hides the pane again.
      Hand("WebButton");
      Assert.True(Engine.Visible(Pane));
      Hand("WebButton", false);
      Assert.False(Engine.Visible(Pane));
      Hand("LibraryButton");
      // The library takes input from the menu while it shows.
      Assert.True(Engine.Visible(Shelf) && Shelf.GetState(SceneObject.StateType.ACTIVE).IsOn());
      Assert.True(Menu.GetState(SceneObject.StateType.ACTIVE).IsOff());
      Hand("LibraryButton", false);
      Assert.False(Engine.Visible(Shelf));

      Hand("AwayButton");
      // AwayButton closes the menu and frees input.
      Assert.False(Engine.Visible(Menu));
      Assert.False(VEngine.IsInputBlocked);
      Home();
    }

    [Fact]
    public void Job07_BookmarksSetTileTitlesAndIcons()
    {
      var apps = Menu.GetComponentsInChildren<App>();

      // Titles show in upper case; the user file's entry at index 4 gives MINE on apps[4], and its
      // entry titled Ignored shows on none of these tiles.
      Assert.Equal(new[] { "EXAMPLE", "ORG", "NET", "MINE" }, new[] { apps[0], apps[1], apps[2], apps[4] }.Select(Title));
      Assert.Equal("GenericWidget", Face(apps[0]).mainTexture.name);
      // The user file's icon name arrow becomes apps[4]'s face texture, while apps[0] shows
      // GenericWidget.
      Assert.Equal("arrow", Face(apps[4]).mainTexture.name);
    }

    [Fact]
    public void Job08_EnterOnABookmarkShowsTheBrowserAndLoadsIt()
    {
      OpenMenu();
      Engine.Sent();

      // Return acts on the focused first tile: the pane shows and the tile's url goes out as a
      // JSON string.
      Engine.Press(KeyCode.Return);
      Assert.True(Engine.Visible(Pane));
      Assert.Contains("{\"url\":\"http://example.com\"}", Engine.SentStrings());
      Engine.Answer("pageLoaded");

      // Once loaded, the pane is active and the keyboard enabled.
      Assert.True(Pane.GetState(SceneObject.StateType.ACTIVE).IsOn());
      Assert.True(Engine.Find<Keyboard>().GetState(SceneObject.StateType.ENABLE).IsOn());
      Home();
    }

    [Fact]
    public void Job09_LibraryShowsNavigatesGivesInputBackAndSubmits()
    {
      // Nothing in the first commit fills the library (Library.SetBookmark is never called), so two
      // of its tiles get urls here. The top button becomes the LibraryButton, as a scene may name it.
      var tiles = Shelf.GetComponentsInChildren<App>();
      tiles[0].SetURL("http://library.example");
      tiles[1].SetURL("http://library.example/1");
      var top = GameObject.Find("AwayButton");
      var bottom = GameObject.Find("LibraryButton");
      // Names are swapped so that lookups of LibraryButton find the top button; finally restores
      // them for the tests that follow.
      bottom.name = "BottomLibraryButton";
      top.name = "LibraryButton";
      try
      {
        OpenMenu();
        Engine.Press(KeyCode.UpArrow);
        Engine.Press(KeyCode.Return);
        Engine.Run(0.3);
        Assert.True(Engine.Visible(Shelf));
        Assert.True(Menu.GetState(SceneObject.StateType.ACTIVE).IsOff());
        // Opening the library focuses its first tile and leaves the menu inactive.
        Assert.Same(tiles[0], Shelf.CurrentFocus);
        Engine.Press(KeyCode.RightArrow);
        Assert.Same(tiles[1], Shelf.CurrentFocus);
        Engine.Press(KeyCode.Escape);
        Engine.Run(0.3);
        // Cancel closes the library and gives input back to the menu.
        Assert.False(Engine.Visible(Shelf));
        Assert.True(Engine.Visible(Menu) && Menu.GetState(SceneObject.StateType.ACTIVE).IsOn());
        Engine.Press(KeyCode.DownArrow);
        Assert.Same(Menu.GetComponentsInChildren<App>()[1], Menu.CurrentFocus);

        Engine.Press(KeyCode.UpArrow);
        Engine.Press(KeyCode.Return);
        Engine.Run(0.6);
        Engine.Sent();
        Engine.Press(KeyCode.Return);
        // The library kept its focus on the second tile, so only that tile's url is sent.
        Assert.Equal(new[] { "{\"url\":\"http://library.example/1\"}" }, Engine.SentStrings().Where(m => m.Contains("url")));
        Engine.Answer("pageLoaded");
        Home();
      }
      finally
      {
        top.name = "AwayButton";
        bottom.name = "LibraryButton";
      }
    }

    [Fact]
    public void Job13_BrowserStopsGoesBackAndForwardClosesAndSwitchesTextInput()
    {
      // Drains what was sent and keeps only browser event types, so each call sees the events
      // since the one before.
      Func<BrowserEvent.Type[]> events = () => Engine.Sent().OfType<IPCMessageBrowserEvent>().Select(m => m.data.type).ToArray();
      var keyboard = Engine.Find<Keyboard>();
      OpenMenu();
      // The icon finishes fading out, so it is back at rest to be gazed at again.
      Engine.Run(0.5);
      Engine.Press(KeyCode.RightArrow);
      Engine.Press(KeyCode.Return);
      Engine.Sent();
      Engine.Press(KeyCode.Escape);
      // Cancel before the page answers stops the load.
      Assert.Equal(new[] { BrowserEvent.Type.STOP }, events());
      // The stopped address loads again when it is entered again.
      Home();
      OpenMenu();
      Engine.Press(KeyCode.Return);
      Assert.Contains("{\"url\":\"http://example.org\"}", Engine.SentStrings());
      Engine.Answer("pageLoaded");

      // Cancel gives the pane focus and Down the bar; Left then reaches back and Right forward,
      // and each Submit sends exactly its one event.
      foreach (var arrow in new[] { KeyCode.LeftArrow, KeyCode.RightArrow })
      {
        Engine.Press(KeyCode.Escape);
        Engine.Press(KeyCode.DownArrow);
        Engine.Press(arrow);
        Engine.Run(0.3);
        Engine.Push("Submit");
        Assert.Equal(new[] { arrow == KeyCode.LeftArrow ? BrowserEvent.Type.BACK : BrowserEvent.Type.FORWARD }, events());
        Engine.Answer("pageLoaded");
      }
      // The XButton axis sends BACK as well.
      Engine.Push("XButton");
      Assert.Equal(new[] { BrowserEvent.Type.BACK }, events());

      Engine.Answer("focusOn");
      // focusOn enables the pane and activates the keyboard; focusOff undoes both while the pane
      // stays active.
      Assert.True(Pane.GetState(SceneObject.StateType.ENABLE).IsOn() && keyboard.GetState(SceneObject.StateType.ACTIVE).IsOn());
      Engine.Answer("focusOff");
      Assert.False(Pane.GetState(SceneObject.StateType.ENABLE).IsOn() || keyboard.GetState(SceneObject.StateType.ACTIVE).IsOn());
      Assert.True(Pane.GetState(SceneObject.StateType.ACTIVE).IsOn());

      bool watching = true;
      float pressed = 0, closed = 0;
      // Records when the close button gets ActiveOn and when HideBrowser is issued.
      new Reaction { ImpulseType = ImpulseType.ActiveOn, Condition = d => watching && d.Active == Pane.CloseButton, Action = (i, d) => pressed = Time.time };
      new Reaction { ImpulseType = WebPane.HideBrowser, Condition = d => watching, Action = (i, d) => closed = Time.time };
      Engine.Press(KeyCode.Escape);
      // Cancel and Up reach the close button; the browser must hide 0.08 to 0.25 s after it is
      // pressed.
      Engine.Press(KeyCode.UpArrow);
      Engine.Push("Submit");
      Engine.RunUntil(() => closed > 0);
      watching = false;
      Assert.InRange(closed - pressed, 0.08f, 0.25f);
      Engine.Run(0.3);
      Assert.False(Engine.Visible(Pane));
      Home();
    }

    [Fact]
    public void Job14_AFrameInTheImageBufferReachesTheWebTexture()
    {
      OpenMenu();
      Engine.Press(KeyCode.RightArrow);
      Engine.Press(KeyCode.Return);
      // Id from TickCount differs from run to run; 1200 pixels wide at 4 bytes each gives the
      // stride of 4800.
      var details = new ImageDetails { Id = Environment.TickCount, Height = 1200, Stride = 4800, Width = 1200 };
      // VImage-0 has one name for every process and tests running elsewhere make it anew, so the
      // frame also goes to the one the engine opened (at the first page loaded).
      var opened = typeof(VEngine).GetField("imageBuffer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
      // Distinct writes only once when both are the same buffer, and null is skipped when the
      // engine has not opened one.
      foreach (var image in new[] { Engine.Image, (BufferReadWrite)opened }.Where(b => b != null).Distinct())
      {
        // Under the write lock, the header goes first and then one pixel of 7, 8, 9, 255 right
        // after it.
        Assert.True(image.AcquireWriteLock(1000));
        image.Write(ref details, 0);
        image.Write(ptr => Marshal.Copy(new byte[] { 7, 8, 9, 255 }, 0, ptr, 4), FastStructure<ImageDetails>.Size);
        image.ReleaseWriteLock();
      }

      // The pageLoaded answer lets the engine copy the frame: VRender then names the texture web
      // plus a frame count and keeps its bytes in webPixels.
      Engine.Answer("pageLoaded");

      var texture = (Texture2D)VEngine.webMaterial.mainTexture;
      Assert.StartsWith("web ", texture.name);
      Assert.Equal(new byte[] { 7, 8, 9, 255 }, VRender.singleton.webPixels[texture].Take(4));
      Home();
    }

    [Fact]
    public void Job19_RecenterAndRepositionPutTheInterfaceInFrontOfTheHead()
    {
      var view = GameObject.Find("OrientToUser").transform;
      // Head at (0.2, 0.6, 0.3), turned 40 degrees about Y.
      VRender.singleton.headPosition = new Vector3(0.2f, 0.6f, 0.3f);
      VRender.singleton.headRotation = Quaternion.AngleAxis(40, new Vector3(0, 1, 0));

      Engine.Push("Alt1");

      // Recentering puts the view at the head plus (0, 1, -10): (0.2, 1.6, -10.3).
      Assert.True(Vector3.Distance(new Vector3(0.2f, 1.6f, -10.3f), view.localPosition) < 0.001f);
      // The icon now lies straight ahead of the turned head: gazing opens the menu.
      Engine.Press(KeyCode.LeftShift);
      Engine.RunUntil(() => Engine.Visible(Menu));
      Engine.LookAway();
      VRender.singleton.headPosition = new Vector3(0, 0, 0);
      // A frame passes so the engine sees the head at the origin before Reposition, which then
      // gives (0, 1, -10).
      Engine.Frame();
      new Impulse(User.Reposition).Issue();
      Assert.True(Vector3.Distance(new Vector3(0, 1, -10), view.localPosition) < 0.001f);
      Engine.Push("Alt1");
      // LookAway leaves the head with no turn about Y, so recentering again brings the view's Y
      // angle back to 0.
      Assert.True(Mathf.Abs(view.localEulerAngles.y) < 0.01f);
      // Waits for the icon to finish fading out before going home.
      Engine.RunUntil(() => Status(Engine.Find<Icon>(), SceneObject.StateType.VISIBLE) == State.StatusType.NONBEING);
      Home();
    }
  }
}
