/*
 * Animates one keyboard key and turns a press into a character impulse. Construct caches the child
 * glyph, the wedge and face materials and the Keyboard, and registers the key's input strings with
 * their icon names in the static TextIcons table. Init then builds properties that write scale,
 * depth, tilt and opacities onto the transform and those materials, plus four states. Enable turns
 * the key upright and grows it, visible fades wedge and face in, focus enlarges and moves it, and
 * active pushes it in briefly. An ActiveOn aimed at the key either switches the keyboard mode
 * (Shift, Alt) or issues CharacterInput with the string for the current mode, which InputBar
 * consumes.
 */
using System;
using System.Collections.Generic;

namespace V
{
    public class Key : SceneObject
    {
        // States
        protected float scale = 0.36f;
        /// <summary>
        /// Base values of scale 0.36, depth 0 and tilt -90 degrees, returned by the GetBaseValue
        /// delegates below.
        /// </summary>
        private ScaleProperty scaleProperty;
        protected float z = 0;
        private FloatProperty zProperty;
        protected float xRotation = -90;
        private FloatProperty xRotationProperty;


        // Child game objects
        protected float wedgeOpacity;
        /// <summary>
        /// Wedge opacity is driven by both the visible and focus states; face opacity also drives
        /// the glyph.
        /// </summary>
        private Property<float> wedgeOpacityProperty;
        protected float faceOpacity;
        private Property<float> faceOpacityProperty;

        private Material WedgeMaterial;

        private Material FaceMaterial;

        private Material CharMaterial;

        /// <summary>
        /// Shared by every Key: maps an input string to an icon name, filled in Construct, where
        /// the first registration of a string wins.
        /// </summary>
        public static Dictionary<string, string> TextIcons = new Dictionary<string, string>();

        /// <summary>
        /// Per-mode icon and input strings; the input string sent depends on keyboard.Mode at the
        /// moment of the press.
        /// </summary>
        public string defaultIconName;
        public string defaultInputString = null;
        public string shiftedIconName;
        public string shiftedInputString;
        public string altIconName;
        public string altInputString;

        public Keyboard keyboard;
        public Char character;

        // Impulses
        private Impulse activeOnImpulse = new Impulse(ImpulseType.ActiveOn);
        private Impulse activeOffImpulse = new Impulse(ImpulseType.ActiveOff);
        /// <summary>
        /// Uses InputBar's impulse type, so presses reach the bar's characterInput reaction.
        /// </summary>
        private Impulse characterInputImpulse = new Impulse(InputBar.CharacterInput);

        // Renderers
        public List<Renderer> Renderers = new List<Renderer>();

        public Key(GameObject g) : base(g) { }

        protected override void Init()
        {

            // Writes the same value to all three scale axes.
            scaleProperty = new ScaleProperty
            {
                GetBaseValue = delegate {
                    return scale;
                },
                SetLiveValue = delegate (float value) {
                    transform.localScale = new Vector3(value, value, value);
                }
            };

            zProperty = new FloatProperty
            {
                GetBaseValue = delegate {
                    return z;
                },
                SetLiveValue = delegate (float value) {
                    // Moves only local z, keeping x and y.
                    transform.localPosition = new Vector3(transform.localPosition.x, transform.localPosition.y, value);
                }
            };

            xRotationProperty = new FloatProperty
            {
                GetBaseValue = delegate {
                    return xRotation;
                },
                SetLiveValue = delegate (float value) {
                    // Sets local rotation purely about the x axis, replacing any other rotation.
                    transform.localRotation = Quaternion.AngleAxis(value, Vector3.right);
                }
            };

            wedgeOpacityProperty = new FloatProperty
            {
                GetBaseValue = delegate {
                    return wedgeOpacity;
                },
                SetLiveValue = delegate (float value) {
                    WedgeMaterial.color = new Color(WedgeMaterial.color.r, WedgeMaterial.color.g, WedgeMaterial.color.b, value);
                }
            };

            // Fades the glyph's material along with the face, so the face and the character appear
            // together.
            faceOpacityProperty = new FloatProperty
            {
                GetBaseValue = delegate {
                    return faceOpacity;
                },
                SetLiveValue = delegate (float value) {
                    FaceMaterial.color = new Color(FaceMaterial.color.r, FaceMaterial.color.g, FaceMaterial.color.b, value);
                    CharMaterial.color = new Color(CharMaterial.color.r, CharMaterial.color.g, CharMaterial.color.b, value);
                }
            };
            
            // Focus smooth-steps scale from 1 to 1.25, z from 0 to -0.45 and wedge opacity from 0
            // to 0.65 over 0.2 s, all ADDITIVE; unlike the other states it sets no NonBeing phase.
            AnimatedState focusState = new AnimatedState
            {
                Becoming = new TemporalTransition
                {
                    duration = 0.2f,
                    Modifiers = new List<Modifier> {
                        new SmoothStepModifier {
                            Property = scaleProperty,
                            mode = Modifier.Mode.ADDITIVE,
                            start = 1,
                            finish = 1.25f
                        },
                        new SmoothStepModifier {
                            Property = zProperty,
                            mode = Modifier.Mode.ADDITIVE,
                            start = 0,
                            finish = -0.45f
                        },
                        new SmoothStepModifier {
                            Property = wedgeOpacityProperty,
                            mode = Modifier.Mode.ADDITIVE,
                            start = 0,
                            finish = 0.65f
                        }
                    }
                }
            };
            focusState.Being = new TransitionBoundryPhase { Transition = focusState.Becoming, Boundry = TransitionBoundryPhase.BoundryType.END };
            focusState.Ceasing = new TemporalTransitionReversal { Source = focusState.Becoming };

            // Focus follows FocusOn and FocusOff only when the details name this key.
            Reaction onFocus = new Reaction
            {
                ImpulseType = ImpulseType.FocusOn,
                Condition = delegate (ImpulseDetails details) {
                    return details.Focus == this;
                },
                Action = delegate (Impulse impulse, ImpulseDetails details)
                {
                    focusState.Become();
                }
            };

            Reaction onExitFocus = new Reaction
            {
                ImpulseType = ImpulseType.FocusOff,
                Condition = delegate(ImpulseDetails details) {
                    return details.Focus == this;
                },
                Action = delegate(Impulse impulse, ImpulseDetails details)
                {
                    focusState.Cease();
                }
            };

            // Define Primary activeState (On Press)
            AnimatedState activeState = new AnimatedState
            {
                Becoming = new TemporalTransition
                {
                    duration = 0.1f,
                    Modifiers = new List<Modifier> {
                        new SmoothStepModifier {
                            // A press moves z from 0 to 0.33 over 0.1 s.
                            Property = zProperty,
                            mode = Modifier.Mode.ADDITIVE,
                            start = 0,
                            finish = 0.33f
                        }
                    }
                }
            };
            activeState.Being = new TransitionBoundryPhase { Transition = activeState.Becoming, Boundry = TransitionBoundryPhase.BoundryType.END };
            activeState.Ceasing = new TemporalTransitionReversal { Source = activeState.Becoming };
            activeState.NonBeing = new TransitionBoundryPhase { Transition = activeState.Becoming, Boundry = TransitionBoundryPhase.BoundryType.START };

            // Send char to inputBar.
            Reaction charInput = new Reaction
            {
                ImpulseType = ImpulseType.ActiveOn,
                Condition = delegate(ImpulseDetails details) {
                    return details.Active == this;
                },
                Action = delegate(Impulse impulse, ImpulseDetails details)
                {
                    // Every press plays the press animation. Keys named Shift or Alt only switch
                    // keyboard.Mode and send nothing; other keys send the string for the current
                    // mode, for example shiftedInputString in SHIFTED. This reaction never returns
                    // the mode to DEFAULT.
                    activeState.Become();
                    if(name == "Shift")
                    {
                        keyboard.Mode = Keyboard.KeyboardMode.SHIFTED;
                    }
                    else if(name == "Alt")
                    {
                        keyboard.Mode = Keyboard.KeyboardMode.ALTERNATIVE;
                    }
                    else if(keyboard.Mode == Keyboard.KeyboardMode.DEFAULT)
                    {
                        characterInputImpulse.Issue(new ImpulseDetails { Input = defaultInputString });
                    }
                    else if(keyboard.Mode == Keyboard.KeyboardMode.SHIFTED)
                    {
                        characterInputImpulse.Issue(new ImpulseDetails { Input = shiftedInputString });
                    }
                    else if(keyboard.Mode == Keyboard.KeyboardMode.ALTERNATIVE)
                    {
                        characterInputImpulse.Issue(new ImpulseDetails { Input = altInputString });
                    }
                }
            };

            // Once the press reaches BEING it is ceased at once, so each press moves in over 0.1 s
            // and then back out through the reversal.
            Reaction charFinished = new Reaction
            {
                ImpulseType = ImpulseType.StateChange,
                Condition = delegate(ImpulseDetails details) {
                    return details.State == activeState && details.ToState == State.StatusType.BEING;
                },
                Action = delegate(Impulse impulse, ImpulseDetails details)
                {
                    activeState.Cease();
                }
            };

            // Define enableState (The whole keyboard before it's visible)
            AnimatedState enableState = new AnimatedState
            {
                Becoming = new TemporalTransition
                {
                    duration = 0.25f,
                    Modifiers = new List<Modifier> {
                        new SmoothStepModifier {
                            // Enable uses ABSOLUTE mode: tilt from -90 to 0 and scale from 0.33 to
                            // 1 over 0.25 s.
                            Property = xRotationProperty,
                            mode = Modifier.Mode.ABSOLUTE,
                            start = -90,
                            finish = 0
                        },
                        new SmoothStepModifier {
                            Property = scaleProperty,
                            mode = Modifier.Mode.ABSOLUTE,
                            start = 0.33f,
                            finish = 1
                        }
                    }
                }
            };
            enableState.Being = new TransitionBoundryPhase { Transition = enableState.Becoming, Boundry = TransitionBoundryPhase.BoundryType.END };
            enableState.NonBeing = new TransitionBoundryPhase { Transition = enableState.Becoming, Boundry = TransitionBoundryPhase.BoundryType.START };
            enableState.Ceasing = new TemporalTransitionReversal { Source = enableState.Becoming };


            AnimatedState visibleState = new AnimatedState
            {
                Becoming = new TemporalTransition
                {
                    duration = 0.2f,
                    Modifiers = new List<Modifier> {
                        new SmoothStepModifier {
                            // Visible fades the wedge from 0 to 0.35 and the face plus glyph from
                            // 0 to 1; the wedge property is also driven by focus, which finishes
                            // at 0.65.
                            Property = wedgeOpacityProperty,
                            mode = Modifier.Mode.ADDITIVE,
                            start = 0,
                            finish = 0.35f
                        },
                        new SmoothStepModifier {
                            Property = faceOpacityProperty,
                            mode = Modifier.Mode.ADDITIVE,
                            start = 0,
                            finish = 1
                        }
                    }
                }
            };
            visibleState.Being = new TransitionBoundryPhase { Transition = visibleState.Becoming, Boundry = TransitionBoundryPhase.BoundryType.END };
            visibleState.NonBeing = new TransitionBoundryPhase { Transition = visibleState.Becoming, Boundry = TransitionBoundryPhase.BoundryType.START };
            visibleState.Ceasing = new TemporalTransitionReversal { Source = visibleState.Becoming };

            Reaction Show = new Reaction
            {
                ImpulseType = ImpulseType.Show,
                Condition = delegate(ImpulseDetails details) {
                    return details.Visible == this;
                },
                Action = delegate(Impulse impulse, ImpulseDetails details)
                {
                    visibleState.Become();
                }
            };
            // Hide, like EnableOff below, also ceases focus, so a key leaving view or being
            // disabled does not keep its focus pose.
            Reaction Hide = new Reaction
            {
                ImpulseType = ImpulseType.Hide,
                Condition = delegate (ImpulseDetails details) {
                    return details.Visible == this;
                },
                Action = delegate(Impulse impulse, ImpulseDetails details)
                {
                    focusState.Cease();
                    visibleState.Cease();
                }
            };
            Reaction EnableOn = new Reaction
            {
                ImpulseType = ImpulseType.EnableOn,
                Condition = delegate(ImpulseDetails details) {
                    return details.Enable == this;
                },
                Action = delegate(Impulse impulse, ImpulseDetails details)
                {
                    enableState.Become();
                }
            };
            Reaction EnableOff = new Reaction
            {
                ImpulseType = ImpulseType.EnableOff,
                Condition = delegate(ImpulseDetails details) {
                    return details.Enable == this;
                },
                Action = delegate(Impulse impulse, ImpulseDetails details)
                {
                    focusState.Cease();
                    enableState.Cease();
                }
            };

            // Registers the four states by type with the base class and hands all five properties
            // to the base list.
            AddState(StateType.ACTIVE, activeState);
            AddState(StateType.FOCUS, focusState);
            AddState(StateType.VISIBLE, visibleState);
            AddState(StateType.ENABLE, enableState);

            Properties.Add(scaleProperty);
            Properties.Add(zProperty);
            Properties.Add(wedgeOpacityProperty);
            Properties.Add(faceOpacityProperty);
            Properties.Add(xRotationProperty);

            // Sets the glyph icon from the default name; character is assigned in Construct, so
            // this relies on Construct having run first.
            if(!string.IsNullOrEmpty(defaultIconName))
            {
                character.Icon = defaultIconName;
            }
        }

        protected override void Construct()
        {
            // The glyph material is kept for the face opacity property; keyboard is the instance
            // found with FindObjectOfType.
            character = GetComponentInChildren<Char>();
            CharMaterial = character.GetComponent<MeshRenderer>().material;
            keyboard = GameObject.FindObjectOfType<Keyboard>();

            MeshRenderer WedgeRenderer = FindChild("Wedge").GetComponentInChildren<MeshRenderer>();
            WedgeMaterial = WedgeRenderer.material;
            // The wedge starts black at 0.8 alpha on queue 3000 and the face white and opaque on
            // 3001; the glyph renderer is not added to Renderers.
            WedgeMaterial.color = new Color(0f, 0f, 0f, 0.8f);
            WedgeMaterial.renderQueue = 3000;
            Renderers.Add(WedgeRenderer);

            MeshRenderer FaceRenderer = FindChild("Face").GetComponentInChildren<MeshRenderer>();
            FaceMaterial = FaceRenderer.material;
            FaceMaterial.color = new Color(1, 1, 1, 1);
            FaceMaterial.renderQueue = 3001;

            Renderers.Add(FaceRenderer);

            // Registers each nonempty input string once across all keys; if two keys share a
            // string, the one whose Construct runs first keeps its icon. The icon name is stored
            // even when it is null.
            if (!string.IsNullOrEmpty(defaultInputString) && !TextIcons.ContainsKey(defaultInputString))
            {
                TextIcons.Add(defaultInputString, defaultIconName);
            }
            if (!string.IsNullOrEmpty(shiftedInputString) && !TextIcons.ContainsKey(shiftedInputString))
            {
                TextIcons.Add(shiftedInputString, shiftedIconName);
            }
            if (!string.IsNullOrEmpty(altInputString) && !TextIcons.ContainsKey(altInputString))
            {
                TextIcons.Add(altInputString, altIconName);
            }
            
            // Replaces the wedge mesh from the Mesh.meshes table and resets the wedge's local
            // rotation to identity.
            WedgeRenderer.mesh = Mesh.meshes["wedge"];
            FindChild("Wedge").transform.localRotation = Quaternion.identity;
            
        }
    }
}
