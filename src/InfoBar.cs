namespace V {


/// <summary>
/// Status bar holding the icon and clock. It hides 4 s after its last reset unless the main menu is
/// open, and it stays up during frame-rate warnings.
/// </summary>
public class InfoBar : SceneObject {
    public InfoBar(GameObject g) : base(g) { }

    public static ImpulseType ShowInfoBar = new ImpulseType();
    public static ImpulseType HideInfoBar = new ImpulseType();

    private Icon icon;
    private Clock clock;
    private FPS fps;

    private bool isInvoked = false;
    private bool isPinned = false;

    protected override void Init() {
      #pragma warning disable 219
      // Define the visible state.

      var visibleState = new AnimatedState() {
      };

      // Define the expire state.

      var expiredState = new AnimatedState() {
        Becoming = new TemporalTransition() {
          duration = 4.0F,
          Modifiers = new System.Collections.Generic.List<Modifier>() {
          }
        }
      };

      // Define the init reaction.

      var initReaction = new Reaction() {
        ImpulseType = ImpulseType.Initialize,

        Action = (Impulse impulse, ImpulseDetails details) => {
          visibleState.Become();
        }
      };

      // Define the show reaction.

      var showReaction = new Reaction() {
        ImpulseType = ShowInfoBar,

        Action = (Impulse impulse, ImpulseDetails details) => {
          visibleState.Become();
          // The expiry restarts from zero on each show. Without Reset, an already-expired state
          // would not fire its BEING StateChange again.
          expiredState.Reset();
          expiredState.Become();
        }
      };

      // Define the icon gazeOff reaction.

      var iconGazeOffReaction = new Reaction() {
        ImpulseType = ImpulseType.GazeOff,

        Condition = (ImpulseDetails details) => details.Gaze == icon,

        Action = (Impulse impulse, ImpulseDetails details) => {
          expiredState.Reset();
          expiredState.Become();
        }
      };

      // Define the icon gazeOn reaction.

      var iconGazeOnReaction = new Reaction() {
        ImpulseType = ImpulseType.GazeOn,

        Condition = (ImpulseDetails details) => (visibleState.IsOn() && details.Gaze == icon),

        Action = (Impulse impulse, ImpulseDetails details) => {
          // Looking at the icon stops the 4 s countdown, so the bar cannot hide while the ring is
          // filling.
          expiredState.Cease();
        }
      };

      // Define the icon gazeOn reaction with when invisible.

      var iconGazeOnHiddenReaction = new Reaction() {
        ImpulseType = ImpulseType.GazeOn,

        Condition = (ImpulseDetails details) => (visibleState.IsOff() && isPinned && details.Gaze == icon),

        Action = (Impulse impulse, ImpulseDetails details) => {
          visibleState.Become();
          expiredState.Reset();
          expiredState.Become();
        }
      };

      // Define the show main menu reaction.

      var showMainMenuReaction = new Reaction() {
        ImpulseType = MainMenu.ShowMainMenu,

        Action = (Impulse impulse, ImpulseDetails details) => {
          // Do not dismiss the InfoBar if the MainMenu is invoked. The MainMenu is invoked by looking at the Icon.
          isInvoked = true;
        }
      };

      // Define the hide main menu reaction.

      var hideMainMenuReaction = new Reaction() {
        ImpulseType = MainMenu.HideMainMenu,

        Action = (Impulse impulse, ImpulseDetails details) => {
          isInvoked = false;
          expiredState.Reset();
          expiredState.Become();
        }
      };

      // Define the expired reaction.

      var expiredStateReaction = new Reaction() {
        ImpulseType = ImpulseType.StateChange,

        Condition = (ImpulseDetails details) => (details.State == expiredState && details.ToState == State.StatusType.BEING),

        Action = (Impulse impulse, ImpulseDetails details) => {
          // The countdown expiring while the menu is open does nothing. The menu's hide resets the
          // timer and the bar stays for another 4 s.
          if (!isInvoked) new Impulse(HideInfoBar).Issue();
        }
      };

      // Define the hide reaction.

      var hideReaction = new Reaction() {
        ImpulseType = HideInfoBar,

        Action = (Impulse impulse, ImpulseDetails details) => {
          visibleState.Cease();
        }
      };

      // Define the visible state enter reaction.

      var visibleStateEnterReaction = new Reaction() {
        ImpulseType = ImpulseType.StateChange,

        Condition = (ImpulseDetails details) => (details.State == visibleState && details.ToState == State.StatusType.BEING),

        Action = (Impulse impulse, ImpulseDetails details) => {
          icon.GetState(StateType.VISIBLE).Become();
          clock.GetState(StateType.VISIBLE).Become();
        }
      };

      // Define the visible state exit reaction.

      var visibleStateExitReaction = new Reaction() {
        ImpulseType = ImpulseType.StateChange,

        Condition = (ImpulseDetails details) => (details.State == visibleState && details.ToState == State.StatusType.NONBEING),

        Action = (Impulse impulse, ImpulseDetails details) => {
          // A pinned web pane keeps the icon showing when the bar hides; the clock always hides.
          if (!isPinned) icon.GetState(StateType.VISIBLE).Cease();
          clock.GetState(StateType.VISIBLE).Cease();
        }
      };

      // Define the framerate normal reaction.

      var framerateNormalReaction = new Reaction() {
        ImpulseType = FPS.FramerateNormal,

        Condition = (ImpulseDetails details) => visibleState.IsOn(),

        Action = (Impulse impulse, ImpulseDetails details) => {
          // When the frame rate recovers while the menu is open, nothing happens here; the menu's
          // hide restarts the countdown.
          if (isInvoked) { } // The MainMenu is still invoked. Don't hide InfoBar until MainMenu is dismissed.
          else {
            expiredState.Reset();
            expiredState.Become();
          }
        }
      };

      // Define the framerate warning reaction.

      var framerateWarningReaction = new Reaction() {
        ImpulseType = FPS.FramerateWarning,

        Action = (Impulse impulse, ImpulseDetails details) => {
          // Warnings and problems only show the bar and do not start the expiry. It stays until
          // FramerateNormal arrives.
          visibleState.Become();
        }
      };

      // Define the framerate problem reaction.

      var framerateProblemReaction = new Reaction() {
        ImpulseType = FPS.FramerateProblem,

        Action = (Impulse impulse, ImpulseDetails details) => {
          visibleState.Become();
        }
      };

      // Define the web pin on reaction.

      var webPinOnReaction = new Reaction() {
        ImpulseType = WebPane.WebPinOn,

        Action = (Impulse impulse, ImpulseDetails details) => {
          isPinned = true;
        }
      };

      // Define the web pin off reaction.

      var webPinOffReaction = new Reaction() {
        ImpulseType = WebPane.WebPinOff,

        Action = (Impulse impulse, ImpulseDetails details) => {
          isPinned = false;
        }
      };

      AddState(StateType.VISIBLE, visibleState);
      AddState(StateType.EXPIRE, expiredState);

      #pragma warning restore 219
    }

    protected override void Construct() {
      // These come from the bar's children; Init's reactions dereference them, so each must exist.
      icon = GetComponentInChildren<Icon>();
      clock = GetComponentInChildren<Clock>();
      fps = GetComponentInChildren<FPS>();
    }

    public override void Update() {
      base.Update();

      // Ctrl+F toggles the FPS readout only while the bar is visible. GetKeyDown fires once per
      // press, not per held frame.
      if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.F) && GetState(StateType.VISIBLE).IsOn()) {
        if (fps.GetState(StateType.VISIBLE).IsOff()) {
          fps.GetState(StateType.VISIBLE).Become();
        }
        else {
          fps.GetState(StateType.VISIBLE).Cease();
        }
      }        
    }
  }
}
