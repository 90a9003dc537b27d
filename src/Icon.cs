/*
 * Animates a gaze-driven icon: a logo that fades in and plays a one-time intro, then becomes a
 * ring that fills and tints while gazed at. After 1.5 seconds of held gaze it hides itself and
 * issues the main-menu show impulse. Init wraps material colors and transform values in float
 * properties, builds four animated states whose transitions drive those properties, and wires
 * reactions that move between states on impulses and on state changes. During the intro,
 * initialized is false and the reactions chain Initialize, then the expire timer, then visible,
 * then drag and focus ceasing; the last step sets initialized, swaps the logo for the ring and
 * starts a coroutine that shows the info bar about 100 ms later. Gaze reactions test initialized,
 * so gaze is ignored until the intro finishes.
 */
namespace V {


public class Icon : SceneObject {
    public Icon(GameObject g) : base(g) { }

    /// <summary>
    /// Issued once the focus state reaches BEING, handing control to the main menu.
    /// </summary>
    private Impulse showMainMenuImpulse = new Impulse(MainMenu.ShowMainMenu);
    private Impulse hideMainMenuImpulse = new Impulse(MainMenu.HideMainMenu);

    /// <summary>
    /// Base alpha for the opacity property; the visible state's ADDITIVE modifier adds 0 to 1 on
    /// top of it, so at the default 0 the icon runs from transparent to opaque.
    /// </summary>
    protected float opacity;
    private Property<float> opacityProperty;

    /// <summary>
    /// Base RGB read by the three color properties; the focus modifiers work against these channels
    /// in SUBTRACTIVE mode.
    /// </summary>
    private Color nonFocusColor = Color.white;
    private Color focusColor = Color.red;
    private Property<float> colorRedProperty;
    private Property<float> colorGreenProperty;
    private Property<float> colorBlueProperty;

    /// <summary>
    /// Rest position for the position properties; the drag ceasing animation ends Y and Z at 0,
    /// matching this origin.
    /// </summary>
    private Vector3 originalPosition = new Vector3(0F, 0F, 0F);
    private FloatProperty positionXProperty;
    private FloatProperty positionYProperty;
    private FloatProperty positionZProperty;

    /// <summary>
    /// The property setters read LogoMaterial, RingMaterial and RingFill when they are called, so
    /// Construct must have assigned those before any state drives a property.
    /// </summary>
    protected override void Init() {

      // Create the opacity property.

      opacityProperty = new FloatProperty() {
        GetBaseValue = () => opacity,
        SetLiveValue = (float value) => {
          // Only alpha changes here, and logo and ring fade together, each keeping the RGB it last
          // had.
          LogoMaterial.color = new Color(LogoMaterial.color.r, LogoMaterial.color.g, LogoMaterial.color.b, value);
          RingMaterial.color = new Color(RingMaterial.color.r, RingMaterial.color.g, RingMaterial.color.b, value);
        }
      };

      // Create the color property.

      colorRedProperty = new FloatProperty() {
        GetBaseValue = () => nonFocusColor.r,
        SetLiveValue = (float value) => {
          // The color channels touch only the logo material, so the ring keeps its own RGB during
          // focus.
          LogoMaterial.color = new Color(value, LogoMaterial.color.g, LogoMaterial.color.b, LogoMaterial.color.a);
        }
      };

      colorGreenProperty = new FloatProperty() {
        GetBaseValue = () => nonFocusColor.g,
        SetLiveValue = (float value) => {
          LogoMaterial.color = new Color(LogoMaterial.color.r, value, LogoMaterial.color.b, LogoMaterial.color.a);
        }
      };

      colorBlueProperty = new FloatProperty() {
        GetBaseValue = () => nonFocusColor.b,
        SetLiveValue = (float value) => {
          LogoMaterial.color = new Color(LogoMaterial.color.r, LogoMaterial.color.g, value, LogoMaterial.color.a);
        }
      };

      // Create the position properties.

      positionXProperty = new FloatProperty() {
        GetBaseValue = () => originalPosition.x,
        SetLiveValue = (float value) => { if (transform.localPosition.x != value) transform.localPosition = new Vector3(value, transform.localPosition.y, transform.localPosition.z); }
      };

      positionYProperty = new FloatProperty() {
        GetBaseValue = () => originalPosition.y,
        SetLiveValue = (float value) => { if (transform.localPosition.y != value) transform.localPosition = new Vector3(transform.localPosition.x, value, transform.localPosition.z); }
      };

      // The transform setters here and below write only when the value differs, which avoids
      // redundant transform assignments each frame; the rotate setter also zeroes Y and Z
      // rotation, and both scale setters apply one value to all three axes.
      positionZProperty = new FloatProperty() {
        GetBaseValue = () => originalPosition.z,
        SetLiveValue = (float value) => { if (transform.localPosition.z != value) transform.localPosition = new Vector3(transform.localPosition.x, transform.localPosition.y, value); }
      };

      // Create the rotateX property.

      var rotateXProperty = new FloatProperty() {
        GetBaseValue = () => 0F,
        SetLiveValue = (float value) => { if (value != transform.localEulerAngles.x) transform.localEulerAngles = new Vector3(value, 0F, 0F); }
      };

      // Create the scale property.

      var scaleProperty = new FloatProperty() {
        GetBaseValue = () => 1F,
        SetLiveValue = (float value) => { if (value != transform.localScale.x) transform.localScale = new Vector3(value, value, value); }
      };

      // Create the fill scale property.

      var fillScaleProperty = new FloatProperty() {
        GetBaseValue = () => 1F,
        SetLiveValue = (float value) => { if (value != RingFill.transform.localScale.x) RingFill.transform.localScale = new Vector3(value, value, value); }
      };

      // Define the visible state.

      var visibleState = new AnimatedState() {
        Becoming = new TemporalTransition() {
          duration = 0.2F,
          Modifiers = new System.Collections.Generic.List<Modifier>() {
            // Apply a cubic ease-in-out transition to the opacity.
            new SmoothStepModifier() { Property = opacityProperty, mode = Modifier.Mode.ADDITIVE, start = 0F, finish = 1F },
          }
        }
      };

      // Being holds the fade-in's end values and NonBeing its start values, and Ceasing replays
      // the same fade in reverse, so the fade-out uses whatever duration Becoming has at that
      // moment: 2.5 s in the intro, 0.45 s when focus opens the menu, and 0.2 s otherwise.
      visibleState.Being = new TransitionBoundryPhase() { Boundry = TransitionBoundryPhase.BoundryType.END, Transition = visibleState.Becoming };
      visibleState.Ceasing = new TemporalTransitionReversal() { Source = visibleState.Becoming };
      visibleState.NonBeing = new TransitionBoundryPhase() { Boundry = TransitionBoundryPhase.BoundryType.START, Transition = visibleState.Becoming };

      // Define the focus state.

      var focusState = new AnimatedState() {
        Becoming = new TemporalTransition() {
          duration = 1.5F,
          Modifiers = new System.Collections.Generic.List<Modifier>() {
            // Apply a cubic ease-in-out transition to the color.
            new SmoothStepModifier() { Property = colorRedProperty, start = 0F, finish = 0.0117F, mode = Modifier.Mode.SUBTRACTIVE },
            new SmoothStepModifier() { Property = colorGreenProperty, start = 0F, finish = 0.8823F, mode = Modifier.Mode.SUBTRACTIVE },
            new SmoothStepModifier() { Property = colorBlueProperty, start = 0F, finish = 0.2862F, mode = Modifier.Mode.SUBTRACTIVE },
            new LinearModifier() { Property = fillScaleProperty, start = 0.02F, finish = 2F, mode = Modifier.Mode.ABSOLUTE }
          }
        }
      };

      // Focus needs 1.5 s of continuous gaze: the fill grows linearly from 0.02 to 2 while the
      // logo channels ease away from white. If gaze leaves first, gazeOff ceases focus before
      // BEING and the menu never opens.
      focusState.Being = new TransitionBoundryPhase() { Transition = focusState.Becoming, Boundry = TransitionBoundryPhase.BoundryType.END };
      focusState.Ceasing = new TemporalTransitionReversal() { Source = focusState.Becoming };
      focusState.NonBeing = new TransitionBoundryPhase() { Boundry = TransitionBoundryPhase.BoundryType.START, Transition = focusState.Becoming };

      // Define the drag state.

      var dragState = new AnimatedState() {
        Becoming = new TemporalTransition() {
          duration = 0.27F,
          Modifiers = new System.Collections.Generic.List<Modifier>() {
          }
        }
      };

      // Drag has an empty becoming transition; all motion lives in Ceasing, which eases the icon
      // from raised (Y 25, Z -5, tilted -35 degrees on X) back to rest over 0.27 s.
      dragState.Ceasing = new TemporalTransition() {
        duration = 0.27F,
        Modifiers = new System.Collections.Generic.List<Modifier>() {
          new SmoothStepModifier() { Property = positionYProperty, start = 25F, finish = 0F, mode = Modifier.Mode.ABSOLUTE },
          new SmoothStepModifier() { Property = positionZProperty, start = -5F, finish = 0F, mode = Modifier.Mode.ABSOLUTE },
          new SmoothStepModifier() { Property = rotateXProperty, start = -35F, finish = 0F, mode = Modifier.Mode.ABSOLUTE }
        }
      };

      // Being is pinned to the start of Ceasing, so the drag state shows the raised, tilted pose,
      // and NonBeing is pinned to its end, the rest pose.
      dragState.Being = new TransitionBoundryPhase() { Transition = dragState.Ceasing, Boundry = TransitionBoundryPhase.BoundryType.START };
      dragState.NonBeing = new TransitionBoundryPhase() { Boundry = TransitionBoundryPhase.BoundryType.END, Transition = dragState.Ceasing };

      // Define the expire state.

      var expiredState = new AnimatedState() {
        Becoming = new TemporalTransition() {
          duration = 1F,  // This timer starts after initialization completes--not at the start of the scene.
          Modifiers = new System.Collections.Generic.List<Modifier>() {
          }
        }
      };

      // Define the show reaction.

      var showReaction = new Reaction() {
        ImpulseType = ImpulseType.Show,

        Condition = (ImpulseDetails details) => (details.Visible == this),

        Action = (Impulse impulse, ImpulseDetails details) => {
          // Show and hide react only when the impulse names this icon as its Visible target;
          // unlike the gaze reactions, they do not test initialized.
          visibleState.Become();
        }
      };

      // Define the hide reaction.

      var hideReaction = new Reaction() {
        ImpulseType = ImpulseType.Hide,

        Condition = (ImpulseDetails details) => (details.Visible == this),

        Action = (Impulse impulse, ImpulseDetails details) => {
          visibleState.Cease();
        }
      };

      // Define the gazeOn reaction.

      var gazeOnReaction = new Reaction() {
        ImpulseType = ImpulseType.GazeOn,

        Condition = (ImpulseDetails details) => (initialized && visibleState.IsOn() && details.Gaze == this),

        Action = (Impulse impulse, ImpulseDetails details) => {
          // GazeOn is ignored unless the icon is initialized and visible; the fill is activated
          // before focus starts so its growth is seen.
          RingFill.SetActive(true);
          focusState.Become();
        }
      };

      // Define the gazeOff reaction.

      var gazeOffReaction = new Reaction() {
        ImpulseType = ImpulseType.GazeOff,

        Condition = (ImpulseDetails details) => (initialized && details.Gaze == this),

        Action = (Impulse impulse, ImpulseDetails details) => {
          // Ceasing focus reverses the fill and tint, and the fill is then hidden again.
          focusState.Cease();
          RingFill.SetActive(false);
        }
      };

      // Define the focus state reaction.

      var focusStateReaction = new Reaction() {
        ImpulseType = ImpulseType.StateChange,

        Condition = (ImpulseDetails details) => (initialized && details.State == focusState && details.ToState == State.StatusType.BEING),

        Action = (Impulse impulse, ImpulseDetails details) => {
          ((TemporalTransition)(visibleState.Becoming)).duration = 0.45F;
          // With the fade now lengthened to 0.45 s, focus and visibility both cease, the icon
          // enters drag, and the main menu is told to show; the main-menu hide reaction later
          // brings visibility back.
          focusState.Cease();
          visibleState.Cease();
          dragState.Become();
          showMainMenuImpulse.Issue();
        }
      };

      // Define the hidden drag state reaction.

      var hiddenDragStateReaction = new Reaction() {
        ImpulseType = ImpulseType.StateChange,

        Condition = (ImpulseDetails details) => (initialized && details.State == visibleState && details.ToState == State.StatusType.NONBEING),

        Action = (Impulse impulse, ImpulseDetails details) => {
          // Setting Status directly instead of calling Cease puts drag at its rest-pose boundary
          // without running the 0.27 s ceasing transition.
          dragState.Status = State.StatusType.NONBEING;
        }
      };

      // Define the main menu hide reaction.

      var mainMenuHideReaction = new Reaction() {
        ImpulseType = MainMenu.HideMainMenu,

        Condition = (ImpulseDetails details) => (visibleState.IsOff()),

        Action = (Impulse impulse, ImpulseDetails details) => {
          // Fires only while the icon is off; the 0.2 s duration is written after Become is
          // called, restoring the value the focus reaction raised to 0.45 s.
          visibleState.Become();
          ((TemporalTransition)(visibleState.Becoming)).duration = 0.2F;
        }
      };

      // Define the initialize reaction.

      var initializeReaction = new Reaction() {
        ImpulseType = ImpulseType.Initialize,

        Condition = (ImpulseDetails details) => !initialized,

        Action = (Impulse impulse, ImpulseDetails details) => {
          // Intro step one: start the logo fade-in, then stretch the fade to 2.5 s and the drag
          // descent to 1 s.
          visibleState.Become();
          // Display the logo in the first view for a couple of seconds before morphing into ring.
          ((TemporalTransition)(visibleState.Becoming)).duration = 2.5F;
          ((TemporalTransition)(dragState.Ceasing)).duration = 1.0F;
          // Statuses are set directly, so the icon starts in the raised, tilted and tinted pose
          // with no animation; the 1 s expire timer paces the next step.
          dragState.Status = State.StatusType.BEING;
          focusState.Status = State.StatusType.BEING;
          expiredState.Become();
        }
      };

      // Define the expired reaction.

      var expiredStateReaction = new Reaction() {
        ImpulseType = ImpulseType.StateChange,

        Condition = (ImpulseDetails details) => (!initialized && details.State == expiredState && details.ToState == State.StatusType.BEING),

        Action = (Impulse impulse, ImpulseDetails details) => {
          // Intro step two: once the expire timer completes, issue a Reposition impulse and
          // request visibility again.
          new Impulse(User.Reposition).Issue();
          visibleState.Become();
        }
      };

      // Define the initial visible state reaction.

      var initialVisibleStateReaction = new Reaction() {
        ImpulseType = ImpulseType.StateChange,

        Condition = (ImpulseDetails details) => (!initialized && details.State == visibleState && details.ToState == State.StatusType.BEING),

        Action = (Impulse impulse, ImpulseDetails details) => {
          // Intro step three: once visible, play the 1 s descent from the raised pose and let the
          // tint ease back toward white.
          dragState.Cease();
          focusState.Cease();
        }
      };

      // Define the initial drag state reaction.

      var initialDragStateReaction = new Reaction() {
        ImpulseType = ImpulseType.StateChange,

        Condition = (ImpulseDetails details) => (!initialized && details.State == dragState && details.ToState == State.StatusType.NONBEING),

        Action = (Impulse impulse, ImpulseDetails details) => {
          ((TemporalTransition)(visibleState.Becoming)).duration = 0.2F;
          ((TemporalTransition)(dragState.Ceasing)).duration = 0.27F;
          // Intro step four: with both durations back to their normal values, setting the flag
          // here enables the gaze reactions and disables every intro reaction, since those test
          // for !initialized.
          initialized = true; // All initialization is complete.
          // From here on, the ring replaces the logo for all interaction.
          Ring.SetActive(true);
          Logo.SetActive(false);
          StartCoroutine(DelayShowInfoBar());
        }
      };

      // Registering under StateType keys lets other objects reach these states, as InfoBar does
      // through GetState(StateType.VISIBLE).
      AddState(StateType.VISIBLE, visibleState);
      AddState(StateType.FOCUS, focusState);
      AddState(StateType.DRAG, dragState);
      AddState(StateType.EXPIRE, expiredState);

      Properties.Add(opacityProperty);
      Properties.Add(colorRedProperty);
      Properties.Add(colorGreenProperty);
      Properties.Add(colorBlueProperty);
      Properties.Add(positionXProperty);
      Properties.Add(positionYProperty);
      Properties.Add(positionZProperty);
      Properties.Add(rotateXProperty);
      Properties.Add(scaleProperty);
      Properties.Add(fillScaleProperty);
    }

    /// <summary>
    /// Finds the three visuals by scene name and caches their materials, so objects named Logo,
    /// Ring and RingFill must exist in the scene.
    /// </summary>
    protected override void Construct() {
      Logo = GameObject.Find("Logo");
      var logoMeshRenderer = Logo.GetComponentInChildren<MeshRenderer>();
      LogoMaterial = logoMeshRenderer.material;
      // Queue 3000 is Unity's transparent queue, which the alpha fades rely on; the fill uses 3001
      // so it draws after the logo and the ring.
      LogoMaterial.renderQueue = 3000;

      Ring = GameObject.Find("Ring");
      var ringMeshRenderer = Ring.GetComponentInChildren<MeshRenderer>();
      RingMaterial = ringMeshRenderer.material;
      RingMaterial.renderQueue = 3000;
      // Ring and fill start hidden; the last intro step shows the ring, and gaze toggles the fill.
      Ring.SetActive(false);

      RingFill = GameObject.Find("RingFill");
      RingFillMaterial = RingFill.GetComponentInChildren<MeshRenderer>().material;
      RingFillMaterial.renderQueue = 3001;
      RingFill.SetActive(false);

      LogoMaterial.mainTexture = Texture2D.textures["V_Logo_White"];
      RingMaterial.mainTexture = Texture2D.textures["Ring_128"];
      RingFillMaterial.mainTexture = Texture2D.textures["Reticle_32"];
      // The fill color is fixed at opaque white; no property here drives it.
      RingFillMaterial.color = new Color(1F, 1F, 1F, 1F);
    }

    private GameObject Logo;
    private GameObject Ring;
    private GameObject RingFill;

    private Material LogoMaterial;
    private Material RingMaterial;
    private Material RingFillMaterial;

    /// <summary>
    /// False through the whole intro; only the final intro reaction sets it, and nothing in this
    /// class resets it.
    /// </summary>
    public bool initialized = false;

    /// <summary>
    /// Started after init completes: it waits one frame, then about 100 ms of frame time, then
    /// issues ShowInfoBar, which InfoBar handles by showing itself and starting its 4 s expiry.
    /// </summary>
    public System.Collections.IEnumerator DelayShowInfoBar() {
        yield return null;
        var waitTime = 100F / 1000F; // 100F mS
        // The timer starts at one frame's delta, and the condition adds another before the first
        // comparison. At a steady 60 fps the sums run 0.033, 0.05, 0.067 and 0.083, so the loop
        // yields about five or six times before reaching 0.1 s.
        for (float timer = Time.deltaTime; (timer += Time.deltaTime) < waitTime; ) {
            yield return null;
        } // for

        new Impulse(InfoBar.ShowInfoBar).Issue();
    }
}

} // V
