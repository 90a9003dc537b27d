/*
 * Drives the URL bar: an outlined panel whose opacity, body shade and blinking cursor are animated
 * through three stacked states (visible, focus, active), and whose text row collects characters
 * while active. Construct must run first: it finds the outline, ground, character meshes, cursor,
 * WebPane and Keyboard and stores their materials and the text row. Every property setter and the
 * placeholder assignment in Init depend on those. Init then wires float properties to the
 * materials, builds the states from transitions, and registers reactions that move between states
 * on browser, focus, submit, cancel and keyboard impulses. While active, typed tokens are appended
 * to the row, and Enter or GO issues InputEnter carrying the row's text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace V
{
    public class InputBar : SceneObject
    {
        /// <summary>
        /// Declared static so other classes can target the bar: Key issues CharacterInput for each
        /// press, and the bar issues InputEnter when the text is sent.
        /// </summary>
        public static ImpulseType CharacterInput = new ImpulseType();
        public static ImpulseType InputEnter = new ImpulseType();

        /// <summary>
        /// Reads back as empty while the placeholder is showing, so callers never see it as typed
        /// text; for example a row holding "ENTER URL HERE" returns "". The setter writes straight
        /// through, so assigning Placeholder makes the getter return "" again.
        /// </summary>
        public string Text
        {
            get {
                if(charRow.Text == Placeholder)
                {
                    return "";
                }
                else
                {
                    return charRow.Text;
                }
            }
            set { charRow.Text = value; }
        }
        // States
        private AnimatedState visibleState;
        /// <summary>
        /// The states are fields rather than locals because reaction conditions read across them;
        /// for example submit needs visible on, focus fully BEING and active off.
        /// </summary>
        private AnimatedState focusState;
        private AnimatedState activeState;

        // Children
        protected GameObject Outline;
        protected GameObject Cursor;
        
        /// <summary>
        /// Base values returned by the GetBaseValue delegates; nothing in this class assigns them,
        /// so they keep their default of zero.
        /// </summary>
        protected float opacity;
        protected float outlineOpacity;
        private FloatProperty outlineOpacityProperty;
        protected float cursorOpacity;
        private FloatProperty cursorOpacityProperty;
        protected float bodyColor;
        private FloatProperty bodyColorProperty;

        /// <summary>
        /// Taken from renderers in Construct; every SetLiveValue delegate writes to one of these,
        /// so they must be set before any property is driven.
        /// </summary>
        private Material BaseMaterial;
        private Material OutlineMaterial;
        private Material CursorMaterial;

        /// <summary>
        /// Both are located in Construct with FindObjectOfType. The Keyboard is named as Active in
        /// the ActiveOn and ActiveOff impulses the bar issues, and WebPane supplies the ACTIVE
        /// state that one condition compares against.
        /// </summary>
        public WebPane WebPane;
        public Keyboard Keyboard;

        protected Impulse inputEnter = new Impulse(InputEnter);
        protected Impulse characterImpulse = new Impulse(CharacterInput);
        
        /// <summary>
        /// Shown when nothing has been typed; the Text getter, submit and cancel all compare the
        /// row against it exactly.
        /// </summary>
        public const string Placeholder = "ENTER URL HERE";

        // Representations

        private FloatProperty opacityProperty = new FloatProperty();

        /// <summary>
        /// Material of each Char child; the opacity property keeps their alpha equal to the base
        /// alpha.
        /// </summary>
        private List<Material> TextMaterials = new List<Material>();

        private CharRow charRow;

        /// <summary>
        /// Outline, base, character and cursor renderers collected in Construct; they are switched
        /// on when the visible state starts becoming.
        /// </summary>
        private List<Renderer> Renderers = new List<Renderer>();

        /// <summary>
        /// Issued when cancel arrives with the bar visible, focused and inactive.
        /// </summary>
        private Impulse hideBrowserImpulse = new Impulse(WebPane.HideBrowser);

        public InputBar(GameObject g) : base(g) { }

        protected override void Init()
        {
            // Opacity drives the base and all text materials together. The alpha comparison skips
            // both writes when the base already has that alpha, so a repeated value costs nothing.
            opacityProperty = new FloatProperty
            {
                // read from base
                GetBaseValue = delegate {
                    return opacity;
                },
                // listen to material opacity
                SetLiveValue = delegate (float value) {
                    if(BaseMaterial.color.a != value)
                    {
                        BaseMaterial.color = new Color(BaseMaterial.color.r, BaseMaterial.color.g, BaseMaterial.color.b, value);
                        foreach(Material mat in TextMaterials)
                        {
                            mat.color = new Color(mat.color.r, mat.color.g, mat.color.b, value);
                        }
                    }
                }
            };

            // Writes the same value to red, green and blue, giving a gray level, and carries over
            // the current alpha so it does not undo the opacity property.
            bodyColorProperty = new FloatProperty
            {
                GetBaseValue = delegate
                {
                    return bodyColor;
                },
                SetLiveValue = delegate (float value)
                {
                    BaseMaterial.color = new Color(value, value, value, BaseMaterial.color.a);
                }
            };

            // The outline and cursor properties change only alpha, keeping each material's color
            // as set in Construct.
            outlineOpacityProperty = new FloatProperty
            {
                GetBaseValue = delegate {
                    return outlineOpacity;
                },
                SetLiveValue = delegate (float value) {
                    OutlineMaterial.color = new Color(OutlineMaterial.color.r, OutlineMaterial.color.g, OutlineMaterial.color.b, value);
                }
            };
            cursorOpacityProperty = new FloatProperty
            {
                GetBaseValue = delegate {
                    return cursorOpacity;
                },
                SetLiveValue = delegate (float value) {
                    CursorMaterial.color = new Color(CursorMaterial.color.r, CursorMaterial.color.g, CursorMaterial.color.b, value);
                }
            };


            // being visible state

            visibleState = new AnimatedState
            {
                Becoming = new TemporalTransition
                {
                    duration = 0.18f,
                    Modifiers = new List<Modifier> {
                        new LinearModifier {
                            // Visible fades opacity from 0 to 0.25 over 0.18 s on a linear curve;
                            // Being holds the end value, NonBeing holds the start, and Ceasing
                            // plays the same transition backwards.
                            Property = opacityProperty,
                            mode = Modifier.Mode.ADDITIVE,
                            start = 0,
                            finish = 0.25f
                        }
                    }
                }
            };
            visibleState.Being = new TransitionBoundryPhase { Transition = visibleState.Becoming, Boundry = TransitionBoundryPhase.BoundryType.END };
            visibleState.Ceasing = new TemporalTransitionReversal { Source = visibleState.Becoming };
            visibleState.NonBeing = new TransitionBoundryPhase { Transition = visibleState.Becoming, Boundry = TransitionBoundryPhase.BoundryType.START };



            // An open webpage in focus and being being seen.
            // Base becomes less transparent.
            focusState = new AnimatedState
            {
                Becoming = new TemporalTransition
                {
                    duration = 0.2f,
                    Modifiers = new List<Modifier> {
                        new SmoothStepModifier {
                            // Focus smooth-steps opacity from 0 to 0.75 over 0.2 s; it drives the
                            // same opacity property as the visible fade, both in ADDITIVE mode.
                            Property = opacityProperty,
                            mode = Modifier.Mode.ADDITIVE,
                            start = 0,
                            finish = 0.75f
                        }
                    }
                }
            };
            focusState.Being = new TransitionBoundryPhase { Transition = focusState.Becoming, Boundry = TransitionBoundryPhase.BoundryType.END };
            // NonBeing holds the visible transition at its start; losing focus runs the focus fade
            // backwards.
            focusState.Ceasing = new TemporalTransitionReversal { Source = focusState.Becoming };
            focusState.NonBeing = new TransitionBoundryPhase { Transition = visibleState.Becoming, Boundry = TransitionBoundryPhase.BoundryType.START };


            
            // Active does not reverse its Becoming: Ceasing is a separate 0.2 s transition listing
            // the same two modifiers and values. Opacity is held at 0.75 throughout, while body
            // color runs smoothly from 1 to 0.
            activeState = new AnimatedState();
            activeState.Becoming = new TemporalTransition
            {
                duration = 0.2f,
                Modifiers = new List<Modifier> {
                    new SmoothStepModifier {
                        Property = opacityProperty,
                        mode = Modifier.Mode.ADDITIVE,
                        start = 0.75f,
                        finish = 0.75f
                    },
                    new SmoothStepModifier {
                        Property = bodyColorProperty,
                        mode = Modifier.Mode.ADDITIVE,
                        start = 1,
                        finish = 0
                    }
                }
            };
            // While active holds, the wave phase at speed 2.5 pulses the cursor alpha through a
            // sine modifier and holds opacity at 1 with a constant linear modifier.
            activeState.Being = new WavePhase
            {
                Speed = 2.5f,
                Modifiers = new List<Modifier> {
                    new SineModifier
                    {
                        Property = cursorOpacityProperty
                    },
                    new LinearModifier
                    {
                        Property = opacityProperty,
                        start = 1,
                        finish = 1,
                        mode = Modifier.Mode.ADDITIVE
                    }
                }
            };
            activeState.Ceasing = new TemporalTransition
            {
                duration = 0.2f,
                Modifiers = new List<Modifier> {
                    new SmoothStepModifier {
                        Property = opacityProperty,
                        mode = Modifier.Mode.ADDITIVE,
                        start = 0.75f,
                        finish = 0.75f
                    },
                    new SmoothStepModifier {
                        Property = bodyColorProperty,
                        mode = Modifier.Mode.ADDITIVE,
                        start = 1,
                        finish = 0
                    }
                }
            };



            // Handles cancel only when the bar is not active; outlineCancel below requires active
            // to be on, so the two conditions differ on activeState.
            Reaction hideBrowserOnCancel = new Reaction
            {
                ImpulseType = ImpulseType.Cancel,
                Condition = delegate (ImpulseDetails details)
                {
                    return visibleState.IsOn() && focusState.IsOn() && activeState.IsOff();
                },
                Action = delegate (Impulse impulse, ImpulseDetails details)
                {
                    hideBrowserImpulse.Issue(new ImpulseDetails());
                }
            };

            // Show input bar
            Reaction websiteIsShown = new Reaction
            {
                ImpulseType = V.WebPane.ShowBrowser,
                Action = delegate(Impulse impulse, ImpulseDetails details)
                {
                    visibleState.Become();
                }
            };


            // Hiding the browser drops all three states, innermost first.
            Reaction websiteNotShown = new Reaction
            {
                ImpulseType = V.WebPane.HideBrowser,
                Action = delegate (Impulse impulse, ImpulseDetails details)
                {
                    activeState.Cease();
                    focusState.Cease();
                    visibleState.Cease();
                }
            };


            // isFocus and notFocus react only while visible and only when this bar is the focus
            // target; websiteisFocus below drops focus when anything else gains it.
            Reaction isFocus = new Reaction
            {
                ImpulseType = ImpulseType.FocusOn,
                Condition = delegate(ImpulseDetails details) {
                    return visibleState.IsOn() && details.Focus == this;
                },
                Action = delegate(Impulse impulse, ImpulseDetails details)
                {
                    focusState.Become();
                }
            };

            Reaction notFocus = new Reaction
            {
                ImpulseType = ImpulseType.FocusOff,
                Condition = delegate(ImpulseDetails details) {
                    return visibleState.IsOn() && details.Focus == this;
                },
                Action = delegate(Impulse impulse, ImpulseDetails details)
                {
                    focusState.Cease();
                }
            };

            Reaction websiteisFocus = new Reaction
            {
                ImpulseType = ImpulseType.FocusOn,
                Condition = delegate(ImpulseDetails details)
                {
                    return visibleState.IsOn() && details.Focus != this;
                },
                Action = delegate (Impulse impulse, ImpulseDetails details)
                {
                    focusState.Cease();
                }
            };

            // An ActiveOff naming this bar ends editing.
            Reaction isInActive = new Reaction
            {
                ImpulseType = ImpulseType.ActiveOff,
                Condition = delegate(ImpulseDetails details) {
                    return details.Active == this;
                },
                Action = delegate(Impulse impulse, ImpulseDetails details)
                {
                    activeState.Cease();
                }
            };
            Reaction Show = new Reaction
            {
                ImpulseType = ImpulseType.Show,
                Condition = delegate (ImpulseDetails details)
                {
                    return details.Visible == this;
                },
                Action = delegate (Impulse impulse, ImpulseDetails details)
                {
                    visibleState.Become();
                }
            };
            Reaction Hide = new Reaction
            {
                ImpulseType = ImpulseType.Hide,
                Condition = delegate(ImpulseDetails details) {
                    return details.Visible == this;
                },
                Action = delegate(Impulse impulse, ImpulseDetails details)
                {
                    visibleState.Cease();
                }
            };
            Reaction submitGo = new Reaction
            {
                ImpulseType = ImpulseType.Submit,
                Condition = delegate(ImpulseDetails details) {
                    return visibleState.IsOn() && focusState.Status == State.StatusType.BEING && activeState.IsOff();
                },
                Action = delegate(Impulse impulse, ImpulseDetails details)
                {
                    focusState.Cease();
                    activeState.Become();
                    if(charRow.Text == Placeholder)
                    {
                        charRow.Clear();
                        charRow.Text += "HTTP://";
                    }
                }
            };
            Reaction outlineCancel = new Reaction
            {
                ImpulseType = ImpulseType.Cancel,
                Condition = delegate(ImpulseDetails details)
                {
                    return activeState.IsOn();
                },
                Action = delegate(Impulse impulse, ImpulseDetails details)
                {
                    activeState.Cease();
                    new Impulse(ImpulseType.ActiveOff).Issue(new ImpulseDetails { Active = Keyboard });
                    focusState.Become();
                    if(charRow.Text == null || charRow.Text == "" || charRow.Text == "HTTP://")
                    {
                        charRow.Text = Placeholder;
                    }
                }
            };

            // Editing stops when the WebPane's ACTIVE state starts becoming.
            Reaction activeStateHasBegun = new Reaction
            {
                ImpulseType = ImpulseType.StateChange,
                Condition = delegate(ImpulseDetails details) {
                    return activeState.IsOn() && details.State == WebPane.GetState(StateType.ACTIVE) && details.ToState == State.StatusType.BECOMING;
                },
                Action = delegate(Impulse impulse, ImpulseDetails details)
                {
                    activeState.Cease();
                }
            };
            
            Reaction characterInput = new Reaction
            {
                ImpulseType = CharacterInput,
                Condition = delegate(ImpulseDetails details) {
                    return activeState.IsOn();
                },
                Action = delegate(Impulse impulse, ImpulseDetails details)
                {
                    if(details.Input == "SPACE")
                    {
                        charRow.Text += " ";
                    }
                    else if(details.Input == "DELETE")
                    {
                        charRow.Backspace();
                    }
                    else if(details.Input == "GO" && activeState.IsOn())
                    {
                        inputEnter.Issue(new ImpulseDetails { Input = charRow.Text });
                    }
                    else if(details.Input == "COM")
                    {
                        charRow.Text += ".COM";
                    }
                    else if(details.Input == "ORG")
                    {
                        charRow.Text += ".ORG";
                    }
                    else if(details.Input == "NET")
                    {
                        charRow.Text += ".NET";
                    }
                    else
                    {
                        charRow.Text += details.Input;
                    }
                }
            };


            // Physical keyboard input is re-issued as CharacterInput with the same details, so it
            // goes through the token mapping above.
            Reaction keyboardInput = new Reaction
            {
                ImpulseType = UserKeyboard.KeyboardInput,
                Condition = delegate (ImpulseDetails details) {
                    return activeState.IsOn();
                },
                Action = delegate (Impulse impulse, ImpulseDetails details)
                {
                    characterImpulse.Issue(details);
                }
            };

            // Enter and the GO token both send the raw row text, not the Text property.
            Reaction enter = new Reaction
            {
                ImpulseType = ImpulseType.Enter,
                Condition = delegate(ImpulseDetails details) {
                    return activeState.IsOn();
                },
                Action = delegate(Impulse impulse, ImpulseDetails details)
                {
                    inputEnter.Issue(new ImpulseDetails { Input = charRow.Text });
                }
            };

            // Pinning the page drops all three states, the same as hiding the browser.
            Reaction webpinon = new Reaction
            {
                ImpulseType = WebPane.WebPinOn,
                Action = delegate(Impulse impulse, ImpulseDetails details)
                {
                    activeState.Cease();
                    focusState.Cease();
                    visibleState.Cease();
                }
            };

            // Renderers are switched on as soon as visibility begins; this class only ever enables
            // them.
            Reaction fromNotVisibleToVisible = new Reaction
            {
                ImpulseType = ImpulseType.StateChange,
                Condition = delegate(ImpulseDetails details) {
                    return details.State == visibleState && details.ToState == State.StatusType.BECOMING;
                },
                Action = delegate(Impulse impulse, ImpulseDetails details)
                {
                    foreach(var r in Renderers)
                    {
                        r.enabled = true;
                    }
                }
            };

            // Activate the keyboard
            Reaction fromNonActiveToActive = new Reaction
            {
                ImpulseType = ImpulseType.StateChange,
                Condition = delegate(ImpulseDetails details) {
                    return details.State == activeState && details.ToState == State.StatusType.BECOMING;
                },
                Action = delegate(Impulse impulse, ImpulseDetails details)
                {
                    // The ActiveOn names the Keyboard and pairs with the ActiveOff that cancel
                    // issues.
                    new Impulse(ImpulseType.ActiveOn).Issue(new ImpulseDetails { Active = Keyboard });
                }
            };
            // Hiding the main menu, or the web pane's ProximityOff below, ends editing if it is
            // under way.
            Reaction MenuOut = new Reaction
            {
                ImpulseType = MainMenu.HideMainMenu,
                Condition = delegate(ImpulseDetails details)
                {
                    return activeState.IsOn();
                },
                Action = delegate(Impulse impulse, ImpulseDetails details)
                {
                    activeState.Cease();
                }
            };

            Reaction proximityOff = new Reaction
            {
                ImpulseType = V.WebPane.ProximityOff,
                Condition = delegate(ImpulseDetails details)
                {
                    return activeState.IsOn();
                },
                Action = delegate(Impulse impulse, ImpulseDetails details)
                {
                    activeState.Cease();
                }
            };


            // Registers the states by type with the base class, under the same StateType keys this
            // class uses when it reads WebPane.GetState(StateType.ACTIVE).
            AddState(StateType.VISIBLE, visibleState);
            AddState(StateType.FOCUS, focusState);
            AddState(StateType.ACTIVE, activeState);

            // The properties are added to the base class list; their delegates touch the
            // materials, so Construct's lookups must already be done.
            Properties.Add(opacityProperty);
            Properties.Add(bodyColorProperty);
            Properties.Add(outlineOpacityProperty);
            Properties.Add(cursorOpacityProperty);

            // Starts on the placeholder; charRow is assigned in Construct, and a null charRow here
            // would throw.
            charRow.Text = Placeholder;
        }

        protected override void Construct()
        {

            // Children are found by name; the Ground child holds the base material.
            GameObject outline = FindChild("Outline");
            GameObject Base = FindChild("Ground");
            
            WebPane = GameObject.FindObjectOfType<WebPane>();
            Keyboard = GameObject.FindObjectOfType<Keyboard>();

            // The outline starts white and fully transparent. Render queue numbers rank the base
            // at 3000, text and cursor at 3001 and the outline at 3002.
            MeshRenderer OutlineRenderer = outline.GetComponentInChildren<MeshRenderer>();
            Renderers.Add(OutlineRenderer);
            OutlineMaterial = OutlineRenderer.material;
            OutlineMaterial.color = new Color(1, 1, 1, 0);
            OutlineMaterial.renderQueue = 3002;

            MeshRenderer BaseRenderer = Base.GetComponentInChildren<MeshRenderer>();
            Renderers.Add(BaseRenderer);
            BaseMaterial = BaseRenderer.material;
            BaseMaterial.color = new Color(0f, 0f, 0f, 1);
            BaseMaterial.renderQueue = 3000;

            // Each Char child adds a renderer and a material, so the opacity property fades every
            // glyph together.
            foreach (var c in GetComponentsInChildren<Char>())
            {
                MeshRenderer r = c.GetComponent<MeshRenderer>();
                Renderers.Add(r);
                Material m = r.material;
                TextMaterials.Add(m);
                m.renderQueue = 3001;
            }

            // The text row whose Text, Clear and Backspace the reactions operate on.
            charRow = GetComponentInChildren<CharRow>();

            // The cursor is found by name across the whole scene, not among this bar's children.
            MeshRenderer CursorRenderer = GameObject.Find("Cursor").GetComponent<MeshRenderer>();
            Renderers.Add(CursorRenderer);
            CursorMaterial = CursorRenderer.material;
            CursorMaterial.renderQueue = 3001;

            // The outline texture is fetched by name from the Texture2D.textures table.
            OutlineMaterial.mainTexture = Texture2D.textures["border-white-transparent-URL-thin"];
        }
    }
}
