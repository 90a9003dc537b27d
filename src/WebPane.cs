/*
 * Drives a floating web-browser panel through a set of animated states (visible, focus, active,
 * drag, text-input enable and pinned) by reacting to impulses. Construct looks up the scene
 * objects and materials. Init builds FloatProperty objects whose setters write material alpha,
 * colour or position, the AnimatedStates whose transitions animate those properties, and a set of
 * Reaction objects that map incoming impulses to state changes, engine calls on VEngine and
 * further impulses. Shared fields such as lastLoaded, IsLoading, IsPinned, horiz and vert carry
 * information between reactions. The property setters read the materials only when invoked, so
 * Construct must have run before any transition animates them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace V
{
    /// <summary>
    /// Scene object for the browser panel: it owns the panel's materials, pointer, rotation and
    /// scale transforms, and the reactions that move focus between the panel, the input bar and the
    /// Back, Forward and Close buttons.
    /// </summary>
    public class WebPane : SceneObject
    {
        /// <summary>
        /// Impulse types owned by the panel. Each is a distinct instance, so reactions and issuers
        /// elsewhere match on object identity, and other code uses these fields to drive or observe
        /// the browser.
        /// </summary>
        public static ImpulseType ShowBrowser = new ImpulseType();
        public static ImpulseType HideBrowser = new ImpulseType();
        public static ImpulseType InputFocusOn = new ImpulseType();
        public static ImpulseType InputFocusOff = new ImpulseType();
        public static ImpulseType WebPinOn = new ImpulseType();
        public static ImpulseType WebPinOff = new ImpulseType();

        public static ImpulseType LoadApp = new ImpulseType();
        public static ImpulseType PageLoaded = new ImpulseType();

        public static ImpulseType Back = new ImpulseType();
        public static ImpulseType Forward = new ImpulseType();

        public static ImpulseType ProximityOn = new ImpulseType();
        public static ImpulseType ProximityOff = new ImpulseType();

        /// <summary>
        /// Each float/FloatProperty pair below holds a base value that GetBaseValue returns, plus a
        /// property whose SetLiveValue writes the animated result onto a material or transform.
        /// None of the base fields are assigned here, so they stay at 0.
        /// </summary>
        protected float z;
        private FloatProperty zProperty;

        protected float opacity;
        private FloatProperty opacityProperty;

        protected float outlineOpacity;
        private FloatProperty outlineOpacityProperty;

        protected float outlineColor;
        private FloatProperty outlineColorProperty;

        protected float pointerOpacity;
        private FloatProperty pointerOpacityProperty;

        protected float arrowOpacity;
        private FloatProperty arrowOpacityProperty;

        protected float cornerOpacity;
        private FloatProperty cornerOpacityProperty;

        /// <summary>
        /// Scene objects looked up by name in Construct; Outline's material becomes
        /// OutlineMaterial.
        /// </summary>
        protected GameObject WebTexture;
        protected GameObject Outline;

        /// <summary>
        /// Marker moved across the page by the stick while the panel is active; its local x and y
        /// are clamped to ±0.495 in the move reactions.
        /// </summary>
        public GameObject Pointer;

        /// <summary>
        /// Navigation targets for directional focus: from the input bar, left goes to BackButton
        /// and right to ForwardButton; CloseButton sits above the panel.
        /// </summary>
        public WebButton BackButton;
        public WebButton ForwardButton;
        public WebButton CloseButton;

        /// <summary>
        /// Instances taken from the child MeshRenderers in Construct; the property setters in Init
        /// change only these, and only their colour.
        /// </summary>
        private Material WebMaterial;
        private Material OutlineMaterial;
        private Material PointerMaterial;

        /// <summary>
        /// Four arrow materials and four corner materials, filled in Construct and faded together
        /// by arrowOpacityProperty (drag) and cornerOpacityProperty (pinned).
        /// </summary>
        private List<Material> ArrowMaterials = new List<Material>();
        private List<Material> CornerMaterials = new List<Material>();

        /// <summary>
        /// rotationTransform receives the (vert, horiz, 0) Euler angles; customScaleTransform
        /// receives a uniform scale during drag.
        /// </summary>
        protected Transform rotationTransform;
        protected Transform customScaleTransform;

        /// <summary>
        /// pointerVelocity scales stick input into pointer movement per second. dragVelocity scales
        /// it into degrees of rotation per second while dragging.
        /// </summary>
        protected float pointerVelocity = 1.0f;
        protected float dragVelocity = 40.0f;

        /// <summary>
        /// Current Euler angles in degrees applied to rotationTransform. horiz is stored negated:
        /// GetHorizontalRotation returns -horiz, so the starting value reports as 36.55.
        /// </summary>
        private float vert = 7.8f;
        private float horiz = -36.55f;

        /// <summary>
        /// Peer scene objects found by type in Construct; reactions read their states and target
        /// them in impulse details.
        /// </summary>
        protected InputBar inputBar;
        protected Keyboard keyboard;
        protected MainMenu mainMenu;

        /// <summary>
        /// Reusable impulses. Each Issue call supplies fresh ImpulseDetails naming the target, so
        /// one instance serves every button or bar.
        /// </summary>
        private Impulse showImpulse = new Impulse(ImpulseType.Show);
        private Impulse hideImpulse = new Impulse(ImpulseType.Hide);

        private Impulse focusOnImpulse = new Impulse(ImpulseType.FocusOn);
        private Impulse focusOffImpulse = new Impulse(ImpulseType.FocusOff);

        private Impulse activeOnImpulse = new Impulse(ImpulseType.ActiveOn);
        private Impulse activeOffImpulse = new Impulse(ImpulseType.ActiveOff);

        private Impulse enableOnImpulse = new Impulse(ImpulseType.EnableOn);
        private Impulse enableOffImpulse = new Impulse(ImpulseType.EnableOff);

        private Impulse moveHorizontalImpulse = new Impulse(ImpulseType.MoveHorizontal);
        private Impulse moveVerticalImpulse = new Impulse(ImpulseType.MoveVertical);

        /// <summary>
        /// Issued by the cancel reaction to route through the same hide logic as an external
        /// HideBrowser.
        /// </summary>
        private Impulse hideBrowserImpulse = new Impulse(HideBrowser);

        /// <summary>
        /// focusState, activeState and visibleState are created in Init. The three dragStateSave
        /// flags record which of focus, active and text input were on when a drag began, so
        /// dragStopReaction can restore them.
        /// </summary>
        private AnimatedState visibleState;
        private AnimatedState focusState;
        private AnimatedState activeState;
        protected bool dragStateSaveFocus;
        protected bool dragStateSaveActive;
        protected bool dragStateSaveEnable;
        /// <summary>
        /// Created with no transitions; textInputEnabledState is replaced in Init and registered as
        /// the ENABLE state.
        /// </summary>
        private AnimatedState browserActiveState = new AnimatedState();
        private AnimatedState textInputEnabledState = new AnimatedState();

        private AnimatedState dragState;
        private AnimatedState pinnedState;

        /// <summary>
        /// Every child MeshRenderer collected once in Construct. The visibility reactions switch
        /// them all on or off together.
        /// </summary>
        private List<Renderer> Renderers = new List<Renderer>();
        private WebButton[] buttons;

        /// <summary>
        /// lastLoaded is the input most recently sent to VEngine.AppLoad. A repeat entry skips the
        /// reload, and cancelling a load clears it so the same input loads again. IsLoading is true
        /// between AppLoad and PageLoaded or a cancel. IsPinned survives pinnedState fading.
        /// </summary>
        private string lastLoaded;
        private bool IsLoading;
        private bool IsPinned;

        /// <summary>
        /// Passes the GameObject to SceneObject; all setup happens in Construct and Init.
        /// </summary>
        public WebPane(GameObject g) : base(g)
        {
        }

        /// <summary>
        /// Exposes the input bar found in Construct; it is null until Construct runs.
        /// </summary>
        public InputBar InputBar
        {
            get
            {
                return inputBar;
            }
        }

        /// <summary>
        /// Builds every animated property, the six states and all reactions, then registers the
        /// states and properties with the base class. The lambdas capture fields rather than
        /// values, so materials, buttons and transforms are read when a reaction fires, not here.
        /// </summary>
        protected override void Init()
        {
            textInputEnabledState = new AnimatedState();

            // Sets r, g and b of the outline to the same value, so animating from 0 to 1 moves the
            // outline from black to white while keeping its alpha.
            outlineColorProperty = new FloatProperty
            {
                GetBaseValue = () => { return outlineOpacity; },
                SetLiveValue = (value) => { OutlineMaterial.color = new Color(value, value, value, OutlineMaterial.color.a); }
            };

            // Each of the next alpha-only setters rebuilds the colour from its current r, g and b
            // so that only alpha changes.
            outlineOpacityProperty = new FloatProperty
            {
                GetBaseValue = () => { return outlineOpacity; },
                SetLiveValue = (value) => { OutlineMaterial.color = new Color(OutlineMaterial.color.r, OutlineMaterial.color.g, OutlineMaterial.color.b, value); }
            };

            pointerOpacityProperty = new FloatProperty
            {
                GetBaseValue = () => { return pointerOpacity; },
                SetLiveValue = (value) => { PointerMaterial.color = new Color(PointerMaterial.color.r, PointerMaterial.color.g, PointerMaterial.color.b, value); }
            };

            opacityProperty = new FloatProperty
            {
                GetBaseValue = () => { return opacity; },
                SetLiveValue = (value) => {
                    WebMaterial.color = new Color(WebMaterial.color.r, WebMaterial.color.g, WebMaterial.color.b, value);
                }
            };

            // Moves the panel along its local z while keeping x and y.
            zProperty = new FloatProperty
            {
                GetBaseValue = () => { return z; },
                SetLiveValue = (value) =>
                {
                    this.transform.localPosition = new Vector3(this.transform.localPosition.x, this.transform.localPosition.y, value);
                }
            };

            // Applies one alpha to all four arrows in a single step, so they always fade together.
            arrowOpacityProperty = new FloatProperty
            {
                GetBaseValue = () => { return arrowOpacity; },
                SetLiveValue = (value) =>
                {
                    for(int i = 0; i < ArrowMaterials.Count; i++)
                    {
                        Material material = ArrowMaterials[i];

                        material.color = new Color(material.color.r, material.color.g, material.color.b, value);
                    }
                }
            };

            cornerOpacityProperty = new FloatProperty
            {
                GetBaseValue = () => { return cornerOpacity; },
                SetLiveValue = (value) =>
                {
                    for (int i = 0; i < CornerMaterials.Count; i++)
                    {
                        Material material = CornerMaterials[i];

                        material.color = new Color(material.color.r, material.color.g, material.color.b, value);
                    }
                }
            };

            // Fade-in over 0.2 s using smoothstep: panel opacity 0→1 and outline opacity 0→0.25.
            // Both modifiers are additive; focusState adds a further 0→0.75 to the same outline
            // property.
            visibleState = new AnimatedState
            {
                Becoming = new TemporalTransition
                {
                    duration = 0.2f,
                    Modifiers = new List<Modifier>
                    {
                        new SmoothStepModifier {
                            Property = opacityProperty,
                            mode = Modifier.Mode.ADDITIVE,
                            start = 0.0f,
                            finish = 1.0f
                        },
                        new SmoothStepModifier {
                            Property = outlineOpacityProperty,
                            mode = Modifier.Mode.ADDITIVE,
                            start = 0.0f,
                            finish = 0.25f
                        },
                    }
                }
            };

            // Being and NonBeing hold the end and start of the Becoming transition. Ceasing plays
            // Becoming backwards, so fading out mirrors fading in. The other states below follow
            // the same four-phase pattern.
            visibleState.Being = new TransitionBoundryPhase
            {
                Transition = visibleState.Becoming,
                Boundry = TransitionBoundryPhase.BoundryType.END
            };

            visibleState.Ceasing = new TemporalTransitionReversal
            {
                Source = visibleState.Becoming
            };

            visibleState.NonBeing = new TransitionBoundryPhase
            {
                Transition = visibleState.Becoming,
                Boundry = TransitionBoundryPhase.BoundryType.START
            };

            // Focus raises outline opacity by up to 0.75. Its outline-colour modifier runs 0 to 0,
            // so focus leaves the outline colour where it was.
            focusState = new AnimatedState
            {
                Becoming = new TemporalTransition
                {
                    duration = 0.2f,
                    Modifiers = new List<Modifier>
                    {
                        new SmoothStepModifier {
                            Property = outlineOpacityProperty,
                            mode = Modifier.Mode.ADDITIVE,
                            start = 0.0f,
                            finish = 0.75f
                        },
                        new SmoothStepModifier {
                            Property = outlineColorProperty,
                            mode = Modifier.Mode.ADDITIVE,
                            start = 0.0f,
                            finish = 0.0f
                        },
                    }
                }
            };

            focusState.Being = new TransitionBoundryPhase
            {
                Transition = focusState.Becoming,
                Boundry = TransitionBoundryPhase.BoundryType.END
            };

            focusState.Ceasing = new TemporalTransitionReversal
            {
                Source = focusState.Becoming
            };

            focusState.NonBeing = new TransitionBoundryPhase
            {
                Transition = focusState.Becoming,
                Boundry = TransitionBoundryPhase.BoundryType.START
            };

            // Active fades the pointer alpha in and drives the outline colour toward white (r = g
            // = b = 1).
            activeState = new AnimatedState
            {
                Becoming = new TemporalTransition
                {
                    duration = 0.2f,
                    Modifiers = new List<Modifier>
                    {
                        new SmoothStepModifier {
                            Property = pointerOpacityProperty,
                            mode = Modifier.Mode.ADDITIVE,
                            start = 0.0f,
                            finish = 1.0f
                        },

                        new SmoothStepModifier {
                            Property = outlineColorProperty,
                            mode = Modifier.Mode.ADDITIVE,
                            start = 0.0f,
                            finish = 1.0f
                        }
                    }
                }
            };

            activeState.Being = new TransitionBoundryPhase
            {
                Transition = activeState.Becoming,
                Boundry = TransitionBoundryPhase.BoundryType.END
            };

            activeState.Ceasing = new TemporalTransitionReversal
            {
                Source = activeState.Becoming
            };

            activeState.NonBeing = new TransitionBoundryPhase
            {
                Transition = activeState.Becoming,
                Boundry = TransitionBoundryPhase.BoundryType.START
            };

            // Dragging shows only the four arrows, fading them from 0 to full alpha.
            dragState = new AnimatedState
            {
                Becoming = new TemporalTransition
                {
                    duration = 0.2f,
                    Modifiers = new List<Modifier>
                    {
                        new SmoothStepModifier {
                            Property = arrowOpacityProperty,
                            mode = Modifier.Mode.ADDITIVE,
                            start = 0.0f,
                            finish = 1.0f
                        }
                    }
                }
            };

            dragState.Being = new TransitionBoundryPhase
            {
                Transition = dragState.Becoming,
                Boundry = TransitionBoundryPhase.BoundryType.END
            };

            dragState.Ceasing = new TemporalTransitionReversal
            {
                Source = dragState.Becoming
            };

            dragState.NonBeing = new TransitionBoundryPhase
            {
                Transition = dragState.Becoming,
                Boundry = TransitionBoundryPhase.BoundryType.START
            };

            // Pinned fades the corner triangles up to 0.6 alpha rather than fully opaque.
            pinnedState = new AnimatedState
            {
                Becoming = new TemporalTransition
                {
                    duration = 0.2f,
                    Modifiers = new List<Modifier>
                    {
                        new SmoothStepModifier {
                            Property = cornerOpacityProperty,
                            mode = Modifier.Mode.ADDITIVE,
                            start = 0.0f,
                            finish = 0.6f
                        }
                    }
                }
            };

            pinnedState.Being = new TransitionBoundryPhase
            {
                Transition = pinnedState.Becoming,
                Boundry = TransitionBoundryPhase.BoundryType.END
            };

            pinnedState.Ceasing = new TemporalTransitionReversal
            {
                Source = pinnedState.Becoming
            };

            pinnedState.NonBeing = new TransitionBoundryPhase
            {
                Transition = pinnedState.Becoming,
                Boundry = TransitionBoundryPhase.BoundryType.START
            };

            // Opens the browser: fades in, drops active and focus, gives focus to the input bar,
            // sets the engine flag, shows every child button and clears any pending load.
            Reaction showBrowserReaction = new Reaction
            {
                ImpulseType = ShowBrowser,
                Action = (impulse, details) =>
                {
                    visibleState.Become();
                    activeState.Cease();
                    focusState.Cease();

                    new Impulse(ImpulseType.FocusOn).Issue(new ImpulseDetails { Focus = inputBar });

                    VEngine.browserActive = true;

                    foreach (WebButton wb in buttons)
                        showImpulse.Issue(new ImpulseDetails { Visible = wb });

                    IsLoading = false;
                }
            };

            // Closes the browser. The panel fades and browserActive is cleared only when not
            // pinned, so a pinned page stays on screen. The buttons are hidden in both cases.
            Reaction hideBrowserReaction = new Reaction
            {
                ImpulseType = HideBrowser,
                Action = (impulse, details) =>
                {
                    activeState.Cease();

                    new Impulse(ImpulseType.FocusOff).Issue(new ImpulseDetails { Focus = inputBar });

                    if (pinnedState.IsOff())
                    {
                        visibleState.Cease();
                        VEngine.browserActive = false;
                    }

                    foreach (WebButton wb in buttons)
                        hideImpulse.Issue(new ImpulseDetails { Visible = wb });
                }
            };

            // Cancel while the panel has focus but is not active closes the browser by reusing the
            // HideBrowser path.
            Reaction cancelUnpinnedReaction = new Reaction
            {
                ImpulseType = ImpulseType.Cancel,
                Condition = (details) => { return visibleState.IsOn() && focusState.IsOn() && activeState.IsOff(); },
                Action = (impulse, details) =>
                {
                    hideBrowserImpulse.Issue(new ImpulseDetails { });
                }
            };

            // Focus is taken when a FocusOn names this panel, and the paired reaction below drops
            // it when a FocusOn names anything else. Both require the panel to be visible.
            Reaction focusOnReaction = new Reaction
            {
                ImpulseType = ImpulseType.FocusOn,
                Condition = (details) => { return visibleState.IsOn() && details.Focus == this; },
                Action = (impulse, details) =>
                {
                    focusState.Become();
                }
            };

            Reaction focusOffReaction = new Reaction
            {
                ImpulseType = ImpulseType.FocusOn,
                Condition = (details) => { return visibleState.IsOn() && details.Focus != this; },
                Action = (impulse, details) =>
                {
                    focusState.Cease();
                }
            };

            // Submit while fully focused (BEING, not still animating in) switches from focus to
            // active.
            Reaction submitReaction = new Reaction
            {
                ImpulseType = ImpulseType.Submit,
                Condition = (details) => { return focusState.Status == State.StatusType.BEING; },
                Action = (impulse, details) =>
                {
                    focusState.Cease();
                    activeState.Become();
                }
            };

            Reaction activeOnReaction = new Reaction
            {
                ImpulseType = ImpulseType.ActiveOn,
                Condition = (details) => { return details.Active == this; },
                Action = (impulse, details) =>
                {
                    focusState.Cease();
                    activeState.Become();
                }
            };

            Reaction activeOffReaction = new Reaction
            {
                ImpulseType = ImpulseType.ActiveOff,
                Condition = (details) => { return details.Active == this; },
                Action = (impulse, details) =>
                {
                    activeState.Cease();
                }
            };

            // Cancel while active steps back from active to focused.
            Reaction cancelLoadedReaction = new Reaction
            {
                ImpulseType = ImpulseType.Cancel,
                Condition = (details) => { return activeState.IsOn(); },
                Action = (impulse, details) =>
                {
                    activeState.Cease();
                    focusState.Become();
                }
            };

            // Down navigation: from the focused panel it sends focus to the input bar; from the
            // focused Close button it removes that button's focus and focuses the panel itself.
            Reaction directionalDownReaction = new Reaction
            {
                ImpulseType = ImpulseType.DirectionalDown,
               Condition = (details) => { return focusState.IsOn() || CloseButton.GetState(SceneObject.StateType.FOCUS).IsOn(); },
                Action = (impulse, details) =>
                {
                    if (focusState.IsOn())
                        focusOnImpulse.Issue(new ImpulseDetails { Focus = inputBar });
                    else if (CloseButton.GetState(SceneObject.StateType.FOCUS).IsOn())
                    {
                        focusOffImpulse.Issue(new ImpulseDetails { Focus = CloseButton });
                        focusState.Become();
                    }
                }
            };

            // Up from the focused panel drops the panel's focus and moves it to CloseButton. Up
            // from the focused input bar (next reaction) focuses the panel.
            Reaction directionalUpReaction = new Reaction
            {
                ImpulseType = ImpulseType.DirectionalUp,
                Condition = (details) => { return focusState.IsOn(); },
                Action = (impulse, details) =>
                {
                    focusState.Cease();
                    focusOnImpulse.Issue(new ImpulseDetails { Focus = CloseButton });
                }
            };

            Reaction inputUpReaction = new Reaction
            {
                ImpulseType = ImpulseType.DirectionalUp,
                Condition = (details) => { return inputBar.GetState(SceneObject.StateType.FOCUS).IsOn(); },
                Action = (impulse, details) =>
                {
                    focusOnImpulse.Issue(new ImpulseDetails { Focus = this });
                }
            };

            // Left and right move focus across the row Back – input bar – Forward. Neither has a
            // Condition, so they test the focus states themselves, and they do nothing when no
            // member of the row is focused.
            Reaction directionalLeftReaction = new Reaction
            {
                ImpulseType = ImpulseType.DirectionalLeft,
                Action = (impulse, details) =>
                {
                    if (inputBar.GetState(SceneObject.StateType.FOCUS).IsOn())
                        focusOnImpulse.Issue(new ImpulseDetails { Focus = BackButton });
                    else if (ForwardButton.GetState(SceneObject.StateType.FOCUS).IsOn())
                        focusOnImpulse.Issue(new ImpulseDetails { Focus = inputBar });
                }
            };

            Reaction directionalRightReaction = new Reaction
            {
                ImpulseType = ImpulseType.DirectionalRight,
                Action = (impulse, details) =>
                {
                    if (inputBar.GetState(SceneObject.StateType.FOCUS).IsOn())
                        focusOnImpulse.Issue(new ImpulseDetails { Focus = ForwardButton });
                    else if (BackButton.GetState(SceneObject.StateType.FOCUS).IsOn())
                        focusOnImpulse.Issue(new ImpulseDetails { Focus = inputBar });
                }
            };

            // Pointer step = magnitude × deltaTime × pointerVelocity, clamped to ±0.495. For
            // example, magnitude 0.5 at deltaTime 0.016 moves 0.008 units; from x = 0.49 that
            // would reach 0.498, which is clamped to 0.495.
            Reaction moveHorizontalReaction = new Reaction
            {
                ImpulseType = ImpulseType.MoveHorizontal,
                Condition = (details) => { return activeState.IsOn(); },
                Action = (impulse, details) =>
                {
                    Pointer.transform.localPosition = new Vector3(Mathf.Clamp(Pointer.transform.localPosition.x + (details.Magnitude * details.DeltaTime * pointerVelocity), -0.495f, 0.495f), Pointer.transform.localPosition.y, Pointer.transform.localPosition.z);
                }
            };

            Reaction moveVerticalReaction = new Reaction
            {
                ImpulseType = ImpulseType.MoveVertical,
                Condition = (details) => { return activeState.IsOn(); },
                Action = (impulse, details) =>
                {
                    Pointer.transform.localPosition = new Vector3(Pointer.transform.localPosition.x, Mathf.Clamp(Pointer.transform.localPosition.y + (details.Magnitude * details.DeltaTime * pointerVelocity), -0.495f, 0.495f), Pointer.transform.localPosition.z);
                }
            };

            // Splits the primary stick into separate horizontal and vertical move impulses. The
            // move reactions then pick pointer movement (active) or rotation (drag) from their own
            // conditions.
            Reaction primaryStickReaction = new Reaction
            {
                ImpulseType = ImpulseType.PrimaryStick,
                Condition = (details) => { return activeState.IsOn() || dragState.IsOn(); },
                Action = (impulse, details) =>
                {
                    moveHorizontalImpulse.Issue(new ImpulseDetails { Magnitude = details.Horizontal, DeltaTime = details.DeltaTime });
                    moveVerticalImpulse.Issue(new ImpulseDetails { Magnitude = details.Vertical, DeltaTime = details.DeltaTime });
                }
            };

            // Zoom while dragging: the axis with the larger absolute value wins, and its value ×
            // 0.02 is added to all three scale components. The limits 0.5 and 2.0 are tested on x
            // before the step, so a step can end just past them; for example, 1.995 + 1.0 × 0.02 =
            // 2.015.
            Reaction secondaryStickReaction = new Reaction
            {
                ImpulseType = ImpulseType.SecondaryStick,
                Condition = (details) => { return dragState.IsOn(); },
                Action = (impulse, details) =>
                {
                    float scaleChange = 0.0f;
                    if(Mathf.Abs(details.Horizontal) > Mathf.Abs(details.Vertical))
                    {
                        if((details.Horizontal > 0.0f && customScaleTransform.localScale.x < 2.0f) || (details.Horizontal < 0.0f && customScaleTransform.localScale.x > 0.5f))
                            scaleChange = details.Horizontal * 0.02f;
                    }
                    else
                    {
                        if ((details.Vertical > 0.0f && customScaleTransform.localScale.x < 2.0f) || (details.Vertical < 0.0f && customScaleTransform.localScale.x > 0.5f))
                            scaleChange = details.Vertical * 0.02f;
                    }
                    
                    customScaleTransform.localScale = new Vector3(customScaleTransform.localScale.x + scaleChange, customScaleTransform.localScale.y + scaleChange, customScaleTransform.localScale.z + scaleChange);
                }
            };

            // Drag starts only from a settled focused or active state. The current focus, active
            // and text-input flags are saved, those states are ceased and the arrows are faded in.
            Reaction dragStartReaction = new Reaction
            {
                ImpulseType = ImpulseType.DragStart,
                Condition = (details) => { return activeState.Status == State.StatusType.BEING || focusState.Status == State.StatusType.BEING; },
                Action = (impulse, details) => {
                    dragStateSaveFocus = focusState.IsOn();
                    dragStateSaveActive = activeState.IsOn();
                    dragStateSaveEnable = textInputEnabledState.IsOn();

                    focusState.Cease();
                    activeState.Cease();
                    textInputEnabledState.Cease();

                    dragState.Become();

                }
            };

            // Horizontal drag turns the panel by magnitude × deltaTime × dragVelocity degrees
            // around y; magnitude 1 at deltaTime 0.02 adds 0.8°. The vertical handler subtracts,
            // so pushing up lowers vert.
            Reaction moveHorizontalDragReaction = new Reaction
            {
                ImpulseType = ImpulseType.MoveHorizontal,
                Condition = (details) => { return dragState.IsOn(); },
                Action = (impulse, details) => { horiz += details.Magnitude * details.DeltaTime * dragVelocity; rotationTransform.localEulerAngles = new Vector3(vert, horiz, 0.0f); }
            };

            Reaction moveVerticalDragReaction = new Reaction
            {
                ImpulseType = ImpulseType.MoveVertical,
                Condition = (details) => { return dragState.IsOn(); },
                Action = (impulse, details) => { vert -= details.Magnitude * details.DeltaTime * dragVelocity; rotationTransform.localEulerAngles = new Vector3(vert, horiz, 0.0f); }
            };

            // Ends the drag and restores whichever states were on at drag start, then announces
            // that text focus has moved to this panel.
            Reaction dragStopReaction = new Reaction
            {
                ImpulseType = ImpulseType.DragStop,
                Condition = (details) => { return dragState.IsOn(); },
                Action = (impulse, details) => {
                    dragState.Cease();

                    if(dragStateSaveFocus)
                        focusState.Become();

                    if (dragStateSaveActive)
                        activeState.Become();

                    if (dragStateSaveEnable)
                        textInputEnabledState.Become();

                    new Impulse(Keyboard.TextFocusMoved).Issue(new ImpulseDetails { Focus = this });
                }
            };

            // Entering text in the input bar while the panel is visible is forwarded unchanged as
            // a LoadApp impulse.
            Reaction loadAppReaction = new Reaction
            {
                ImpulseType = InputBar.InputEnter, Condition = (details) => { return visibleState.IsOn(); },
                Action = (impulse, details) => { new Impulse(LoadApp).Issue(details); }
            };

            // A new input starts a load: it marks loading, remembers the input, asks the engine to
            // load it, shows it upper-cased in the bar, and deactivates the bar and keyboard.
            // Re-entering the same input skips the engine and jumps straight to PageLoaded.
            Reaction preLoadReaction = new Reaction
            {
                ImpulseType = LoadApp, Action = (impulse, details) =>
                {
                    if (lastLoaded != details.Input)
                    {
                        this.IsLoading = true;
                        this.lastLoaded = details.Input;
                        VEngine.AppLoad(details.Input);
                        this.InputBar.Text = details.Input.ToUpper();
                        activeOffImpulse.Issue(new ImpulseDetails { Active = this.InputBar });
                        enableOffImpulse.Issue(new ImpulseDetails { Enable = this.keyboard });
                        activeOffImpulse.Issue(new ImpulseDetails { Active = this.keyboard });
                    }
                    else
                    {
                        new Impulse(PageLoaded).Issue(details);
                    }
                }
            };

            // After a load: clears focus from the panel, the input bar and every button, makes the
            // panel active for pointer use, and enables the keyboard while leaving it inactive.
            Reaction postLoadReaction = new Reaction
            {
                ImpulseType = PageLoaded, Action = (impulse, details) =>
                {
                    IsLoading = false;
                    focusState.Cease();
                    activeOffImpulse.Issue(new ImpulseDetails { Active = this.inputBar });
                    focusOffImpulse.Issue(new ImpulseDetails { Focus = this.inputBar });
                    foreach (var button in buttons)
                        focusOffImpulse.Issue(new ImpulseDetails { Focus = button });
                    activeState.Become();
                    enableOnImpulse.Issue(new ImpulseDetails { Enable = this.keyboard });
                    activeOffImpulse.Issue(new ImpulseDetails { Active = this.keyboard });
                }
            };

            Reaction backReaction = new Reaction
            {
                ImpulseType = Back,
                Action = (impulse, details) =>
                {
                    VEngine.BrowserBack();
                }
            };

            Reaction forwardReaction = new Reaction
            {
                ImpulseType = Forward,
                Action = (impulse, details) =>
                {
                    VEngine.BrowserForward();
                }
            };

            // Typed keys go straight to the page only while the input bar itself is not active.
            // Single characters, "GO" and "DELETE" pass through; ".io" and ".com" are sent as
            // separate characters; any other multi-character input is dropped.
            Reaction sendKeyToBrowserReaction = new Reaction
            {
                ImpulseType = InputBar.CharacterInput,
                Condition = (details) => { return inputBar.GetState(SceneObject.StateType.ACTIVE).IsOff(); },
                Action = (impulse, details) =>
                {
                    if(details.Input.Length == 1 || details.Input == "GO" || details.Input == "DELETE")
                        VEngine.SendBrowserKey(details.Input);
                    if(details.Input == ".io")
                    {
                        VEngine.SendBrowserKey(".");
                        VEngine.SendBrowserKey("i");
                        VEngine.SendBrowserKey("o");
                    }
                    if (details.Input == ".com")
                    {
                        VEngine.SendBrowserKey(".");
                        VEngine.SendBrowserKey("c");
                        VEngine.SendBrowserKey("o");
                        VEngine.SendBrowserKey("m");
                    }
                }
            };

            // Starts text entry into the page: enables text input, leaves pointer mode and
            // activates the keyboard.
            Reaction inputFocusOnReaction = new Reaction
            {
                ImpulseType = InputFocusOn,
                Action = (impulse, details) =>
                {
                    textInputEnabledState.Become();
                    activeState.Cease();
                    activeOnImpulse.Issue(new ImpulseDetails { Active = this.keyboard });
                    
                }
            };

            // Cancel during text entry returns to pointer mode, deactivates the keyboard and shows
            // the pointer again.
            Reaction inputFocusOffReaction = new Reaction
            {
                ImpulseType = ImpulseType.Cancel,
                Condition = (details) => { return textInputEnabledState.IsOn(); },
                Action = (impulse, details) =>
                {
                    activeOffImpulse.Issue(new ImpulseDetails { Active = this.keyboard });
                    textInputEnabledState.Cease();
                    activeState.Become();
                    Pointer.SetActive(true);
                }
            };
            // Builds a second reaction for InputFocusOff that shares the Cancel handler's
            // condition and action, so both impulses end text entry the same way.
            new Reaction { ImpulseType = InputFocusOff, Condition = inputFocusOffReaction.Condition, Action = inputFocusOffReaction.Action };

            // Cancel during a load stops the browser and returns to focus. Clearing lastLoaded
            // lets the same input be loaded again.
            Reaction cancelLoadReaction = new Reaction
            {
                ImpulseType = ImpulseType.Cancel,
                Condition = (details) => { return IsLoading; },
                Action = (impulse, details) => 
                {
                    IsLoading = false;
                    lastLoaded = null;
                    VEngine.BrowserStop();
                    focusState.Become();
                }
            };

            // The gamepad back button navigates back only while the pointer is active.
            Reaction backButtonReaction = new Reaction
            {
                ImpulseType = UserGamepad.BackButton,
                Condition = (details) => { return activeState.IsOn(); },
                Action = (impulse, details) =>
                {
                    VEngine.BrowserBack();
                }
            };


            // Pins the visible page: drops interaction states, shows the corner markers, hides the
            // input bar and buttons, and announces WebPinOn. hideBrowserReaction checks
            // pinnedState so the page then stays visible.
            Reaction freezeReaction = new Reaction
            {
                ImpulseType = ImpulseType.Freeze,
                Condition = (details) => { return visibleState.IsOn() && pinnedState.IsOff(); },
                Action = (impulse, details) =>
                {
                    IsPinned = true;
                    focusState.Cease();
                    activeState.Cease();
                    textInputEnabledState.Cease();
                    pinnedState.Become();
                    hideImpulse.Issue(new ImpulseDetails { Visible = this.inputBar });
                    foreach (var button in buttons)
                        hideImpulse.Issue(new ImpulseDetails { Visible = button });
                    new Impulse(WebPinOn).Issue(new ImpulseDetails());
                }
            };

            // Hiding the info bar only fades the corners; IsPinned stays true, and ShowMainMenu
            // fades them back in through the next reaction.
            Reaction hideFreezeReaction = new Reaction
            {
                ImpulseType = InfoBar.HideInfoBar,
                Condition = (details) => { return IsPinned; },
                Action = (impulse, details) =>
                {
                    pinnedState.Cease();
                }
            };

            Reaction showFreezeReaction = new Reaction
            {
                ImpulseType = MainMenu.ShowMainMenu,
                Condition = (details) => { return IsPinned; },
                Action = (impulse, details) =>
                {
                    pinnedState.Become();
                }
            };

            // Renderers switch on as the fade-in starts and off only once NONBEING is reached, so
            // they stay drawn through the whole fade-out.
            Reaction visibleOnReaction = new Reaction
            {
                ImpulseType = ImpulseType.StateChange,
                Condition = (details) => { return details.State == visibleState && details.ToState == State.StatusType.BECOMING; },
                Action = (impulse, details) =>
                {
                    foreach (var renderer in Renderers)
                        renderer.enabled = true;
                }
            };

            // The pointer appears as active begins becoming, but disappears as soon as active
            // leaves BEING, so its alpha fade is seen only on the way in.
            Reaction pointerOnReaction = new Reaction
            {
                ImpulseType = ImpulseType.StateChange,
                Condition = (details) => { return details.State == activeState && details.ToState == State.StatusType.BECOMING; },
                Action = (impulse, details) =>
                {
                    Pointer.SetActive(true);
                }
            };

            Reaction pointerOffReaction = new Reaction
            {
                ImpulseType = ImpulseType.StateChange,
                Condition = (details) => { return details.State == activeState && details.FromState == State.StatusType.BEING; },
                Action = (impulse, details) =>
                {
                    Pointer.SetActive(false);
                }
            };

            Reaction visibleOffReaction = new Reaction
            {
                ImpulseType = ImpulseType.StateChange,
                Condition = (details) => { return details.State == visibleState && details.ToState == State.StatusType.NONBEING; },
                Action = (impulse, details) =>
                {
                    foreach (var renderer in Renderers)
                        renderer.enabled = false;
                }
            };

            // Proximity shows the buttons and the input bar. Leaving proximity hides only the
            // buttons, and only while the main menu is not visible.
            Reaction showProximityReaction = new Reaction
            {
                ImpulseType = ProximityOn,
                Action = (impulse, details) =>
                {
                    foreach (var button in buttons)
                        showImpulse.Issue(new ImpulseDetails { Visible = button });
                    showImpulse.Issue(new ImpulseDetails { Visible = inputBar });
                }
            };

            Reaction hideProximityReaction = new Reaction
            {
                ImpulseType = ProximityOff,
                Action = (impulse, details) =>
                {
                    if (mainMenu.GetState(SceneObject.StateType.VISIBLE).IsOff())
                    {
                        foreach (var button in buttons)
                            hideImpulse.Issue(new ImpulseDetails { Visible = button });
                    }
                }
            };

            // Opening the main menu while pinned unpins: the corners fade, IsPinned is cleared,
            // the buttons and input bar return and WebPinOff is announced.
            Reaction hideFreezeButtonReaction = new Reaction
            {
                ImpulseType = MainMenu.ShowMainMenu,
                Condition = (details) => { return pinnedState.IsOn(); },
                Action = (impulse, details) =>
                {
                    pinnedState.Cease();
                    IsPinned = false;
                    foreach (var button in buttons)
                        showImpulse.Issue(new ImpulseDetails { Visible = button });
                    showImpulse.Issue(new ImpulseDetails { Visible = inputBar });
                    new Impulse(WebPinOff).Issue(new ImpulseDetails());
                }
            };

            Reaction showButtonsFreezeReaction = new Reaction
            {
                ImpulseType = MainMenu.ShowMainMenu,
                Condition = (details) => { return visibleState.IsOn(); },
                Action = (impulse, details) =>
                {
                    foreach (var button in buttons)
                        showImpulse.Issue(new ImpulseDetails { Visible = button });
                    showImpulse.Issue(new ImpulseDetails { Visible = inputBar });
                }
            };

            // Registers the states under their SceneObject keys so other objects can query them,
            // as this class does with inputBar, CloseButton and mainMenu.
            AddState(SceneObject.StateType.VISIBLE, visibleState);
            AddState(SceneObject.StateType.ACTIVE, activeState);
            AddState(SceneObject.StateType.FOCUS, focusState);
            AddState(SceneObject.StateType.DRAG, dragState);
            AddState(SceneObject.StateType.ENABLE, textInputEnabledState);
            AddState(SceneObject.StateType.FREEZE, pinnedState);

            Properties.Add(opacityProperty);
            Properties.Add(outlineOpacityProperty);
            Properties.Add(outlineColorProperty);
            Properties.Add(pointerOpacityProperty);
            Properties.Add(zProperty);
            Properties.Add(arrowOpacityProperty);
            Properties.Add(cornerOpacityProperty);
        }

        /// <summary>
        /// Returns the horizontal angle with the sign flipped back, matching SetHorizontalRotation;
        /// setting 20 stores horiz = -20, and this returns 20.
        /// </summary>
        public float GetHorizontalRotation()
        {
            return -horiz;
        }

        public float GetVerticalRotation()
        {
            return vert;
        }

        /// <summary>
        /// Reports only the x component; the drag reaction and SetScale keep all three components
        /// equal.
        /// </summary>
        public float GetScale()
        {
            return customScaleTransform.localScale.x;
        }

        /// <summary>
        /// Both setters update the stored angle and rewrite the full Euler vector, so the other
        /// axis keeps its current value.
        /// </summary>
        public void SetHorizontalRotation(float degrees)
        {
            horiz = -degrees;
            rotationTransform.localEulerAngles = new Vector3(vert, horiz, 0.0f);
        }

        public void SetVerticalRotation(float degrees)
        {
            vert = degrees;
            rotationTransform.localEulerAngles = new Vector3(vert, horiz, 0.0f);
        }

        public void SetScale(float scale)
        {
            customScaleTransform.localScale = new Vector3(scale, scale, scale);
        }

        /// <summary>
        /// Scrolling is allowed when the panel is shown and not being dragged, and either the main
        /// menu is open or the panel is in pointer mode.
        /// </summary>
        public bool IsScrollable()
        {
            return visibleState.IsOn() && dragState.IsOff() && (mainMenu.GetState(SceneObject.StateType.VISIBLE).IsOn() || activeState.IsOn());
        }

        /// <summary>
        /// Resolves scene objects by name or type, takes their materials and fixes the relative
        /// draw-queue values: outline 3000, page 3001, pointer and corners 3002, arrows 3003. It
        /// also publishes the page material and pointer on VEngine.
        /// </summary>
        protected override void Construct()
        {
            WebTexture = GameObject.Find("WebTexture");

            Outline = GameObject.Find("WebOutline");
            Pointer = GameObject.Find("WebPointer");

            WebMaterial = WebTexture.GetComponentInChildren<MeshRenderer>().material;
            WebMaterial.renderQueue = 3001;

            OutlineMaterial = Outline.GetComponentInChildren<MeshRenderer>().material;
            OutlineMaterial.renderQueue = 3000;

            MeshRenderer pointerMesh = Pointer.GetComponentInChildren<MeshRenderer>();
            PointerMaterial = pointerMesh.material;
            PointerMaterial.renderQueue = 3002;

            // Collects the arrow materials in left, right, up, down order. FindChild searches
            // under this object, unlike the global GameObject.Find calls.
            foreach (string name in new string[]{ "LeftArrow", "RightArrow", "UpArrow", "DownArrow" })
            {
                GameObject g = FindChild(name);
                Material material = g.GetComponentInChildren<MeshRenderer>().material;
                material.renderQueue = 3003;
                ArrowMaterials.Add(material);
            }

            foreach (string name in new string[] { "TopLeftCorner", "TopRightCorner", "BottomLeftCorner", "BottomRightCorner" })
            {
                GameObject g = FindChild(name);
                Material material = g.GetComponentInChildren<MeshRenderer>().material;
                material.renderQueue = 3002;
                CornerMaterials.Add(material);
            }

            // Peer objects found by type. Many reactions dereference these without checks, so the
            // scene must contain one of each.
            inputBar = (InputBar)FindObjectOfType(typeof(InputBar));
            keyboard = (Keyboard)FindObjectOfType(typeof(Keyboard));
            mainMenu = (MainMenu)FindObjectOfType(typeof(MainMenu));

            CloseButton = GameObject.Find("WebCloseButton").GetComponent<WebButton>();
            BackButton = GameObject.Find("BackButton").GetComponent<WebButton>();
            ForwardButton = GameObject.Find("ForwardButton").GetComponent<WebButton>();

            rotationTransform = GameObject.Find("WebSphereRotate").transform;
            customScaleTransform = GameObject.Find("WebCustomScale").transform;

            // Snapshot of the child renderers at this moment; renderers added later are not
            // toggled by the visibility reactions.
            foreach (MeshRenderer mr in GetComponentsInChildren<MeshRenderer>())
                Renderers.Add(mr);

            // Every WebButton under this panel. The show, hide and load reactions loop over this
            // array, while CloseButton, BackButton and ForwardButton are looked up by name above.
            buttons = GetComponentsInChildren<WebButton>();

            GameObject wedgeObject = GameObject.Find("WebOutlineWedge");

            // Resets the wedge's rotation and places it at a fixed offset.
            wedgeObject.transform.localRotation = Quaternion.identity;
            wedgeObject.transform.localPosition = new Vector3(0.0062f, 0.038f, 0.0f);

            GameObject outlineObject = GameObject.Find("WebOutlineDefault");
            MeshRenderer renderer = outlineObject.GetComponent<MeshRenderer>();
            renderer.mesh = Mesh.meshes["wedge"];
            renderer.material.color = new Color(0f, 0f, 0f, 0.6f);
            
            // Gives the pointer a triangle mesh and red colour; pointerOpacityProperty later
            // controls only its alpha.
            pointerMesh.mesh = Mesh.meshes["tri"];
            PointerMaterial.color = new Color(1.0f, 0.0f, 0.0f);
            PointerMaterial.renderQueue = 3002;

            // Arrows and corners start at zero alpha, so they stay invisible until dragState or
            // pinnedState animates their alpha up.
            ArrowMaterials.ForEach(material => { material.mainTexture = Texture2D.textures["arrow"]; material.color = new Color(1f, 1f, 1f, 0f); });
            CornerMaterials.ForEach(material => { material.mainTexture = Texture2D.textures["black triangle"]; material.color = new Color(0f, 0f, 0f, 0f); });


            // Makes the page material and pointer available to VEngine.
            VEngine.webMaterial = WebMaterial;
            VEngine.webPointer = Pointer;
        }
    }
}
