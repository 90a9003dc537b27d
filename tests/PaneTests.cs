/*
 * Drives the running engine through head tracking, controller axes, hand poses, keys and impulses,
 * and checks how the web pane, info bar, clock, frame-rate readout and instruction panel respond.
 * Head writes one rotation both to VRender and through the hook, then lets the engine run.
 * OpenPane and ClosePane bring the pane up and down through the main menu. Each job ends by
 * putting back what it changed, such as scale, rotation, parenting, hidden bars and hand state, so
 * the next job finds the scene as it was.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using VShared;
using Xunit;

namespace V.Tests
{
  public partial class Jobs
  {
    [DllImport("VHook.dll")]
    private static extern void SetTrackingState(float x, float y, float z, float w);

    /// <summary>
    /// Tilts the head by x about its x axis, as the host's head line does, and holds it about 25 ms.
    /// </summary>
    private static void Head(float x)
    {
      // A unit quaternion about x for any x in [-1, 1]: x = 0.26 gives w ≈ 0.9656, a turn of
      // 2·asin(0.26) ≈ 30 degrees.
      var q = new Quaternion(x, 0, 0, (float)Math.Sqrt(1 - x * x));
      VRender.singleton.headRotation = q;
      SetTrackingState(q.x, q.y, q.z, q.w);
      Engine.Run(0.025);
    }

    /// <summary>
    /// Opens the main menu, activates its WebButton and answers the page as loaded.
    /// </summary>
    private static WebPane OpenPane()
    {
      new Impulse(MainMenu.ShowMainMenu).Issue();
      new Impulse(ImpulseType.ActiveOn).Issue(new ImpulseDetails { Active = Engine.Find<Button>("WebButton") });
      Engine.Answer("pageLoaded");
      return Engine.Find<WebPane>();
    }

    /// <summary>
    /// Closes the pane through its close button, then the main menu.
    /// </summary>
    private static void ClosePane()
    {
      var pane = Engine.Find<WebPane>();
      new Impulse(ImpulseType.ActiveOn).Issue(new ImpulseDetails { Active = pane.CloseButton });
      Engine.RunUntil(() => !pane.gameObject.activeInHierarchy, 2);
      new Impulse(MainMenu.HideMainMenu).Issue();
      Engine.Run(0.3);
    }

    [Fact]
    public void Job04_QuickHeadNodsShowTheInfoBarAndASlowTurnDoesNot()
    {
      var infoBar = Engine.Find<InfoBar>();
      // Starts from a hidden bar, so a later show can only come from the nods.
      Engine.RunUntil(() => !Engine.Visible(infoBar), 15);
      Head(0.26f);
      Engine.Run(0.3);

      // The slow turn: 15 steps of 0.002, each held 25 ms, drifting steadily from 0.262 to 0.29 in
      // about 0.375 s with no change of direction.
      for (int i = 1; i <= 15; i++) Head(0.26f + 0.002f * i);
      Engine.Run(0.3);
      Assert.False(Engine.Visible(infoBar));

      // Twelve nods, each a 0.002 swing up and back, make 24 head updates in about 0.6 s.
      for (int i = 0; i < 12; i++)
      {
        Head(0.262f);
        Head(0.26f);
      }
      Engine.RunUntil(() => Engine.Visible(infoBar), 1);

      new Impulse(InfoBar.HideInfoBar).Issue();
      Engine.LookAway();
      Engine.Frame();
    }

    [Fact]
    public void Job15_WebPaneDragsWithTheSticksPinsAndUnpins()
    {
      var rotate = GameObject.Find("WebSphereRotate").transform;
      var rotation = rotate.localRotation;
      var corner = GameObject.Find("TopLeftCorner").GetComponent<MeshRenderer>().material;
      var pane = OpenPane();
      float yaw = pane.GetHorizontalRotation(), pitch = pane.GetVerticalRotation();
      Assert.Equal(State.StatusType.BEING, pane.GetState(SceneObject.StateType.ACTIVE).Status);

      // Holding the trigger for two frames switches the pane from ACTIVE to DRAG.
      Engine.Axis("RightTrigger", 1);
      Engine.Frame();
      Engine.Frame();
      Assert.True(pane.GetState(SceneObject.StateType.DRAG).IsOn() && pane.GetState(SceneObject.StateType.ACTIVE).IsOff());
      // The stick at 0.3 for 0.2 lowers the pane's horizontal rotation below the starting yaw.
      Engine.Axis("Horizontal", 0.3f);
      Engine.Run(0.2);
      Engine.Axis("Horizontal", 0);
      Assert.True(pane.GetHorizontalRotation() < yaw);
      // AltHorizontal scales the pane: 60 frames at 1 take it to about 2, and 90 frames at -1 take
      // it to about 0.48–0.5.
      Engine.Axis("AltHorizontal", 1);
      for (int i = 0; i < 60; i++) Engine.Frame();
      Assert.InRange(pane.GetScale(), 1.999f, 2.021f);
      Engine.Axis("AltHorizontal", -1);
      for (int i = 0; i < 90; i++) Engine.Frame();
      Assert.InRange(pane.GetScale(), 0.479f, 0.501f);
      Engine.Axis("AltHorizontal", 0);
      Engine.Axis("RightTrigger", 0);
      Engine.Frame();
      Engine.Frame();
      Assert.True(pane.GetState(SceneObject.StateType.DRAG).IsOff() && pane.GetState(SceneObject.StateType.ACTIVE).IsOn());

      // RightShoulder pins the pane: FREEZE turns on, the input bar, close button and menu hide,
      // and the corner shows at alpha 0.6.
      Engine.Push("RightShoulder");
      Engine.Run(0.3);
      Assert.True(pane.GetState(SceneObject.StateType.FREEZE).IsOn());
      Assert.False(Engine.Visible(pane.InputBar) || Engine.Visible(pane.CloseButton) || Engine.Visible(Engine.Find<MainMenu>()));
      Assert.Equal(0.6f, corner.color.a, 3);

      new Impulse(MainMenu.ShowMainMenu).Issue();
      Engine.Run(0.3);
      Assert.True(pane.GetState(SceneObject.StateType.FREEZE).IsOff());
      Assert.True(Engine.Visible(pane.InputBar) && Engine.Visible(pane.CloseButton));
      Assert.Equal(0f, corner.color.a, 3);

      ClosePane();
      // Restoring comes after closing, so the closed pane goes back to scale 1 and to its starting
      // yaw, pitch and sphere rotation.
      pane.SetScale(1);
      pane.SetHorizontalRotation(yaw);
      pane.SetVerticalRotation(pitch);
      rotate.localRotation = rotation;
    }

    [Fact]
    public void Job15_UnpinningTellsTheInfoBarThePaneIsNoLongerPinned()
    {
      var infoBar = Engine.Find<InfoBar>();
      var icon = Engine.Find<Icon>();
      OpenPane();
      Engine.Push("RightShoulder");
      new Impulse(MainMenu.ShowMainMenu).Issue();
      ClosePane();

      // A pinned pane lets a gaze at the icon bring the hidden bar back; an unpinned one does not.
      new Impulse(InfoBar.HideInfoBar).Issue();
      // Visibility is read while the gaze is on but asserted only after the gaze ends and the bar
      // is hidden again, so a failure still leaves the bar hidden.
      new Impulse(ImpulseType.GazeOn).Issue(new ImpulseDetails { Gaze = icon });
      bool shown = Engine.Visible(infoBar);
      new Impulse(ImpulseType.GazeOff).Issue(new ImpulseDetails { Gaze = icon });
      new Impulse(InfoBar.HideInfoBar).Issue();
      Engine.Frame();
      Assert.False(shown);
    }

    [Fact]
    public void Job16_HandsWakeFocusThePaneClickGrabAndScaleIt()
    {
      var user = Engine.Find<User>();
      var right = Engine.Find<Hand>("RightHand");
      var left = Engine.Find<Hand>("LeftHand");
      var root = GameObject.Find("WebSpherePosition").transform;
      // The pane root's parent and local pose are kept here and set back at the end, parent
      // included.
      var (parent, position, rotation) = (root.parent, root.localPosition, root.localRotation);
      var render = VRender.singleton;
      var pane = OpenPane();
      Engine.Push("RightShoulder");
      Assert.False(Engine.Visible(pane.InputBar));

      // Tracked (0.15, 0, 0) lands in the scene at (0.15, 1, -10); this first pose leaves the
      // hands asleep, and moving on to 0.25 wakes them.
      render.rightHandPosition = new Vector3(0.15f, 0, 0);
      Engine.Frame();
      Assert.True(right.transform.position == new Vector3(0.15f, 1, -10));
      Assert.False(user.HandsActive);
      render.rightHandPosition = new Vector3(0.25f, 0, 0);
      Engine.Frame();
      Assert.True(user.HandsActive);

      // The tracked pose has z mirrored and sits 1 up and 10 back of the scene.
      Func<Vector3, Vector3> tracked = world => new Vector3(world.x, world.y - 1, -(world.z + 10));
      // Putting the right hand 0.05 in front of the pane centre makes it the hand's focused pane,
      // blocks input, shows the bar and close button and lights the tip.
      render.rightHandPosition = tracked(pane.transform.position + new Vector3(0, 0, -0.05f));
      Engine.Frame();
      Assert.Same(pane, right.FocusingWebPane);
      Assert.True(VEngine.IsInputBlocked && Engine.Visible(pane.InputBar) && Engine.Visible(pane.CloseButton));
      Assert.True(right.Tip.gameObject.activeInHierarchy);

      // Read once and dropped before the press, so the later Sent is checked for the press's
      // messages.
      Engine.Sent();
      Engine.Axis("RightIndexTrigger", 1);
      Engine.Frame();
      Engine.Frame();
      Engine.Axis("RightIndexTrigger", 0);
      Assert.Contains(Engine.Sent(), m => m is IPCMessageMouseEvent e && e.data.type == MouseEvent.Type.Click && !e.data.mouseUp);

      // The grip holds the pane, and moving the hand 0.1 in x moves the pane by the same 0.1.
      Engine.Axis("RightGripTrigger", 1);
      Engine.Frame();
      Engine.Frame();
      Assert.Same(pane, right.HoldingWebPane);
      float x = pane.transform.position.x;
      render.rightHandPosition += new Vector3(0.1f, 0, 0);
      Engine.Frame();
      Assert.Equal(x + 0.1f, pane.transform.position.x, 3);

      // The left hand goes 0.4 left of and 0.15 behind the right in scene space, so the hands
      // start about 0.427 apart.
      render.leftHandPosition = tracked(right.transform.position + new Vector3(-0.4f, 0, -0.15f));
      Engine.Frame();
      Engine.Axis("LeftGripTrigger", 1);
      Engine.Frame();
      Engine.Frame();
      // With both grips held, scale follows the hand distance: moving the left hand 0.4 further
      // gives about 0.814 apart, so the scale grows by about 1.905.
      float apart = Vector3.Distance(left.transform.position, right.transform.position), scale = pane.GetScale();
      render.leftHandPosition += new Vector3(-0.4f, 0, 0);
      Engine.Frame();
      Assert.Equal(scale * Vector3.Distance(left.transform.position, right.transform.position) / apart, pane.GetScale(), 3);
      Engine.Axis("LeftGripTrigger", 0);
      Engine.Axis("RightGripTrigger", 0);
      Engine.Frame();
      Engine.Frame();
      Assert.Null(right.HoldingWebPane);

      // Tracked zero maps to (0, 1, -10), away from the pane, so focus ends, input unblocks and
      // the bar and tip hide.
      render.rightHandPosition = render.leftHandPosition = Vector3.zero;
      Engine.Frame();
      Assert.False(VEngine.IsInputBlocked || Engine.Visible(pane.InputBar) || right.Tip.gameObject.activeInHierarchy);

      new Impulse(MainMenu.ShowMainMenu).Issue();
      ClosePane();
      pane.SetScale(1);
      root.SetParent(parent, false);
      root.localPosition = position;
      root.localRotation = rotation;
      // Zeroes each hand's private distanceAccum by reflection and puts the hands back to sleep,
      // so the next job starts with idle hands.
      foreach (var hand in new[] { left, right })
        typeof(Hand).GetField("distanceAccum", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(hand, 0f);
      user.HandsActive = false;
    }

    [Fact]
    public void Job17_ClockShowsTheLocalTimeInTwelveHourForm()
    {
      new Impulse(InfoBar.ShowInfoBar).Issue();
      // A tile's digit is the name of its renderer's texture, and shown joins the five in order.
      Func<string, string> tile = name => GameObject.Find(name).GetComponent<MeshRenderer>().material.mainTexture.name;
      Func<string> shown = () => string.Join(",", new[] { "Hour1", "Hour2", "Colon", "Minute1", "Minute2" }.Select(tile));
      Func<string> expected = () =>
      {
        var now = DateTime.Now;
        // Converts to 12-hour form: (0 + 11) % 12 + 1 = 12, (13 + 11) % 12 + 1 = 1, and 12 stays
        // 12.
        int hour = (now.Hour + 11) % 12 + 1;
        // Hours 10 to 12 lead with a 1 and the others with the Space texture, so 9:05 becomes
        // Space,9,colon,0,5.
        return (hour > 9 ? "1" : "Space") + "," + hour % 10 + ",Symbol_colon-cutout," + now.Minute / 10 + "," + now.Minute % 10;
      };

      // expected reads the clock again on each try, so a minute turning over during the wait of up
      // to 6 still passes.
      Engine.RunUntil(() => shown() == expected(), 6);

      new Impulse(InfoBar.HideInfoBar).Issue();
      Engine.Frame();
    }

    [Fact]
    public void Job18_CtrlFTogglesTheReadoutAndALowFrameRateRecoloursIt()
    {
      var fps = Engine.Find<FPS>();
      var digit = GameObject.Find("Digit3").GetComponent<MeshRenderer>().material;
      // While the bar is hidden, Ctrl+F leaves the readout hidden; once the bar shows, the same
      // keys toggle it on.
      Engine.Press(KeyCode.LeftControl, KeyCode.F);
      Assert.False(Engine.Visible(fps));
      new Impulse(InfoBar.ShowInfoBar).Issue();
      Engine.Press(KeyCode.LeftControl, KeyCode.F);
      Assert.True(Engine.Visible(fps));

      // The readout counts its 8 s wait only while it runs: start at the wait's last reading.
      fps.initialAccum = fps.initialWait - fps.updateInterval;
      // Sleeping 25 ms per frame holds the real rate near 40 frames a second or lower, for up to 3
      // s, until the readout leaves NORMAL.
      var watch = Stopwatch.StartNew();
      while (fps.Current == FPS.Status.NORMAL && watch.Elapsed.TotalSeconds < 3)
      {
        Engine.Frame();
        Thread.Sleep(25);
      }
      Assert.NotEqual(FPS.Status.NORMAL, fps.Current);
      Assert.True(digit.color.r == 1 && digit.color.b < 0.1f);
      Assert.True(Engine.Visible(Engine.Find<InfoBar>()));

      Engine.Press(KeyCode.LeftControl, KeyCode.F);
      Assert.False(Engine.Visible(fps));
      new Impulse(FPS.FramerateNormal).Issue();
      fps.Current = FPS.Status.NORMAL;
      new Impulse(InfoBar.HideInfoBar).Issue();
      Engine.Frame();
    }

    [Fact]
    public void Job18_FrameRateImpulsesShowTheBarAndKeepItWhileTheMenuIsOpen()
    {
      var infoBar = Engine.Find<InfoBar>();
      new Impulse(InfoBar.HideInfoBar).Issue();
      new Impulse(FPS.FramerateWarning).Issue();
      Assert.True(Engine.Visible(infoBar));

      // With the menu open, a return to the normal rate leaves the bar shown; the reading is
      // asserted after cleanup so the menu and bar close either way.
      new Impulse(MainMenu.ShowMainMenu).Issue();
      new Impulse(FPS.FramerateNormal).Issue();
      bool shown = Engine.Visible(infoBar);
      new Impulse(MainMenu.HideMainMenu).Issue();
      new Impulse(InfoBar.HideInfoBar).Issue();
      Engine.Run(0.3);
      Assert.True(shown);
    }

    [Fact]
    public void Job20_InstructionPanelFadesInOnItsGazeAndOutWhenItEnds()
    {
      // Nothing in the program gazes at anything but the icon (User.Segment), so the gaze comes
      // from the impulses themselves.
      var panel = Engine.Find<Instruction>();
      var material = panel.GetComponent<MeshRenderer>().material;
      // Gaze on fades the panel's alpha to 1 within 0.3, and gaze off fades it back to 0 and
      // deactivates the panel.
      new Impulse(ImpulseType.GazeOn).Issue(new ImpulseDetails { Gaze = panel });
      Engine.Run(0.3);
      Assert.True(panel.gameObject.activeInHierarchy);
      Assert.Equal(1f, material.color.a, 3);

      new Impulse(ImpulseType.GazeOff).Issue(new ImpulseDetails { Gaze = panel });
      Engine.RunUntil(() => !panel.gameObject.activeInHierarchy, 1);
      Assert.Equal(0f, material.color.a, 3);
    }
  }
}
