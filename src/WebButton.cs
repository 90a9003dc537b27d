/*
 * Implements a 3D web-pane button whose appearance is driven by three animated states, visible,
 * focus and active, that react to impulses. Init builds four float properties. Their live setters
 * write the wedge and face material alpha, a uniform scale and the local z position. Each state's
 * 0.2 s transition applies smooth-step modifiers to these properties. Reactions tie impulse types
 * and detail checks to moves between these states. Construct locates the child meshes, caches the
 * two materials the setters dereference, collects every child renderer and finds a sibling Label,
 * so the setters can only run once Construct has assigned WedgeMaterial and FaceMaterial.
 */
using System.Collections.Generic;

namespace V
{
    public class WebButton : SceneObject
    {
        /// <summary>
        /// Base value for wedgeOpacityProperty; the visible transition targets 0.35 and the focus
        /// transition 0.65 on this same property, both in ADDITIVE mode.
        /// </summary>
        protected float wedgeOpacity;
        Property<float> wedgeOpacityProperty;

        protected float faceOpacity;
        Property<float> faceOpacityProperty;

        ScaleProperty scaleProperty;
        /// <summary>
        /// Base uniform scale, matching the focus modifier's start of 1 so its growth to 1.25
        /// begins from the resting size.
        /// </summary>
        protected float scale = 1f;

        protected float z;
        FloatProperty zProperty;
        
        /// <summary>
        /// Key into Texture2D.textures for the icon quad; it is read in Construct, so it has to be
        /// set before Construct runs.
        /// </summary>
        public string iconName;
        
        Material WedgeMaterial;
        Material FaceMaterial;
        

        /// <summary>
        /// Filled in Construct with every child MeshRenderer and switched on or off as the visible
        /// state starts or ends.
        /// </summary>
        List<Renderer> Renderers = new List<Renderer>();

        /// <summary>
        /// Sibling label found in Construct; it can be null, so every reaction that shows or hides
        /// it checks first.
        /// </summary>
        Label label;

        public WebButton(GameObject g) : base(g) { }

        /// <summary>
        /// Impulse instances are reused across presses; each Issue call gets fresh ImpulseDetails.
        /// </summary>
        private Impulse activeOnImpulse = new Impulse(ImpulseType.ActiveOn);
        private Impulse activeOffImpulse = new Impulse(ImpulseType.ActiveOff);

        private Impulse backImpulse = new Impulse(WebPane.Back);
        private Impulse forwardImpulse = new Impulse(WebPane.Forward);

        private Impulse hideBrowserImpulse = new Impulse(WebPane.HideBrowser);

        protected override void Init()
        {
            // The live setter keeps the material's RGB and replaces only alpha, so any alpha given
            // to the color in Construct is overwritten once the property is applied.
            wedgeOpacityProperty = new FloatProperty()
            {
                GetBaseValue = () => { return wedgeOpacity; },
                SetLiveValue = (value) =>
                {
                    WedgeMaterial.color = new Color(WedgeMaterial.color.r, WedgeMaterial.color.g, WedgeMaterial.color.b, value);
                }
            };

            faceOpacityProperty = new FloatProperty()
            {
                GetBaseValue = () => { return faceOpacity; },
                SetLiveValue = (value) =>
                {
                    FaceMaterial.color = new Color(FaceMaterial.color.r, FaceMaterial.color.g, FaceMaterial.color.b, value);
                }
            };

            // One value drives x, y and z, so the button always scales uniformly.
            scaleProperty = new ScaleProperty()
            {
                GetBaseValue = () => { return scale; },
                SetLiveValue = (value) =>
                {
                    transform.localScale = new Vector3(value, value, value);
                }
            };

            // Only z changes, so focus and active animations move the button in depth without
            // shifting it sideways.
            zProperty = new FloatProperty()
            {
                GetBaseValue = () => { return z; },
                SetLiveValue = (value) =>
                {
                    transform.localPosition = new Vector3(transform.localPosition.x, transform.localPosition.y, value);
                }
            };

            // Visible state fades the wedge and face in over 0.2 s.
            AnimatedState visibleState = new AnimatedState()
            {
                Becoming = new TemporalTransition()
                {
                    duration = 0.2f,
                    Modifiers = new List<Modifier>()
                    {
                        new SmoothStepModifier()
                        {
                            Property = wedgeOpacityProperty,
                            mode = Modifier.Mode.ADDITIVE,
                            start = 0f,
                            finish = 0.35f
                        },
                        new SmoothStepModifier()
                        {
                            Property = faceOpacityProperty,
                            mode = Modifier.Mode.ADDITIVE,
                            start = 0f,
                            finish = 1f
                        }
                    }
                }
            };

            // Being and NonBeing hold the properties at the transition's END and START values, and
            // Ceasing replays Becoming backwards, so fading out mirrors fading in.
            visibleState.Being = new TransitionBoundryPhase()
            {
                Boundry = TransitionBoundryPhase.BoundryType.END,
                Transition = visibleState.Becoming
            };

            visibleState.NonBeing = new TransitionBoundryPhase()
            {
                Boundry = TransitionBoundryPhase.BoundryType.START,
                Transition = visibleState.Becoming
            };

            visibleState.Ceasing = new TemporalTransitionReversal()
            {
                Source = visibleState.Becoming
            };

            // Focus enlarges the button from 1 to 1.25, pulls it to z -0.25 toward the viewer's
            // side of the pane and darkens the wedge.
            AnimatedState focusState = new AnimatedState()
            {
                Becoming = new TemporalTransition()
                {
                    duration = 0.2f,
                    Modifiers = new List<Modifier>()
                    {
                        new SmoothStepModifier()
                        {
                            Property = scaleProperty,
                            mode = Modifier.Mode.ADDITIVE,
                            start = 1f,
                            finish = 1.25f
                        },
                        new SmoothStepModifier()
                        {
                            Property = zProperty,
                            mode = Modifier.Mode.ADDITIVE,
                            start = 0f,
                            finish = -0.25f
                        },
                        new SmoothStepModifier()
                        {
                            Property = wedgeOpacityProperty,
                            mode = Modifier.Mode.ADDITIVE,
                            start = 0f,
                            finish = 0.65f
                        }
                    }
                }
            };

            focusState.Being = new TransitionBoundryPhase()
            {
                Transition = focusState.Becoming,
                Boundry = TransitionBoundryPhase.BoundryType.END
            };

            focusState.Ceasing = new TemporalTransitionReversal()
            {
                Source = focusState.Becoming
            };

            focusState.NonBeing = new TransitionBoundryPhase()
            {
                Boundry = TransitionBoundryPhase.BoundryType.START,
                Transition = focusState.Becoming
            };

            Reaction showReaction = new Reaction()
            {
                ImpulseType = ImpulseType.Show,
                Condition = (details) =>
                {
                    // Show only applies when the impulse names this button as the visible object,
                    // so showing another object does not affect it.
                    return details.Visible == this;
                },
                Action = (impulse, details) =>
                {
                    visibleState.Become();
                }
            };

            Reaction hideReaction = new Reaction()
            {
                ImpulseType = ImpulseType.Hide,
                Condition = (details) =>
                {
                    return details.Visible == this;
                },
                Action = (impulse, details) =>
                {
                    // Hiding also drops focus and hides the label, so a hidden button does not
                    // stay enlarged or labelled.
                    visibleState.Cease();
                    focusState.Cease();
                    if (label != null)
                    {
                        new Impulse(ImpulseType.Hide).Issue(new ImpulseDetails() { Visible = label });
                    }
                }
            };

            Reaction focusOnReaction = new Reaction()
            {
                ImpulseType = ImpulseType.FocusOn,
                Condition = (details) =>
                {
                    return details.Focus == this;
                },
                Action = (impulse, details) =>
                {
                    focusState.Become();
                    // Raising both queues by 2 (wedge 5000 to 5002, face 5001 to 5003) draws the
                    // focused button after unfocused neighbours at 5000 and 5001; the focus-off
                    // reactions subtract the same 2.
                    FaceMaterial.renderQueue += 2;
                    WedgeMaterial.renderQueue += 2;
                    if (label != null)
                    {
                        new Impulse(ImpulseType.Show).Issue(new ImpulseDetails() { Visible = label });
                    }
                }
            };

            // The IsOn check limits this to the button that currently holds focus, so only that
            // one shrinks and restores its queues when focus moves elsewhere.
            Reaction focusOffReaction = new Reaction()
            {
                ImpulseType = ImpulseType.FocusOn,
                Condition = (details) =>
                {
                    // this detects when the focus as switched from this button to another
                    return details.Focus != this && focusState.IsOn();
                },
                Action = (impulse, details) =>
                {
                    focusState.Cease();
                    FaceMaterial.renderQueue -= 2;
                    WedgeMaterial.renderQueue -= 2;
                    if (label != null)
                    {
                        new Impulse(ImpulseType.Hide).Issue(new ImpulseDetails() { Visible = label });
                    }
                }
            };

            Reaction focusReactionOff = new Reaction()
            {
                ImpulseType = ImpulseType.FocusOff,
                Condition = (details) =>
                {
                    // Handles an explicit FocusOff for this button; the IsOn check stops the
                    // render queues from being lowered for a button that is not focused.
                    return details.Focus == this && focusState.IsOn();
                },
                Action = (impulse, details) =>
                {
                    focusState.Cease();
                    FaceMaterial.renderQueue -= 2;
                    WedgeMaterial.renderQueue -= 2;
                    if (label != null)
                    {
                        new Impulse(ImpulseType.Hide).Issue(new ImpulseDetails() { Visible = label });
                    }
                }
            };

            // Active pushes the button to z +0.25, the opposite direction to focus, giving a
            // pressed-in look.
            AnimatedState activeState = new AnimatedState()
            {
                Becoming = new TemporalTransition()
                {
                    duration = 0.2f,
                    Modifiers = new List<Modifier>()
                    {
                        new SmoothStepModifier()
                        {
                            Property = zProperty,
                            mode = Modifier.Mode.ADDITIVE,
                            start = 0f,
                            finish = 0.25f
                        }
                    }
                }
            };

            activeState.Being = new TransitionBoundryPhase()
            {
                Transition = activeState.Becoming,
                Boundry = TransitionBoundryPhase.BoundryType.END
            };

            activeState.Ceasing = new TemporalTransitionReversal()
            {
                Source = activeState.Becoming
            };

            Reaction activeOnReaction = new Reaction()
            {
                ImpulseType = ImpulseType.ActiveOn,
                Condition = (details) =>
                {
                    return details.Active == this;
                },
                Action = (impulse, details) =>
                {
                    activeState.Become();
                    // Behaviour is chosen by GameObject name: exact matches for the back and
                    // forward buttons, a suffix match for close, so for example "PaneCloseButton"
                    // also closes.
                    if (gameObject.name == "BackButton")
                    {
                        backImpulse.Issue(new ImpulseDetails());
                    }
                    if (gameObject.name == "ForwardButton")
                    {
                        forwardImpulse.Issue(new ImpulseDetails());
                    }

                    if (gameObject.name.EndsWith("CloseButton"))
                    {
                        // Hiding the browser is delayed 0.1 s, letting the press animation start
                        // before the pane goes away.
                        DelayedImpulse(hideBrowserImpulse, new ImpulseDetails(), 0.1f);
                    }
                }
            };

            Reaction submitReaction = new Reaction()
            {
                ImpulseType = ImpulseType.Submit,
                Condition = (details) =>
                {
                    // The condition ignores the details, so any Submit while this button has focus
                    // turns into an ActiveOn aimed at it, the same path as a direct press.
                    return focusState.IsOn();
                },
                Action = (impulse, details) =>
                {
                    activeOnImpulse.Issue(new ImpulseDetails() { Active = this });
                }
            };

            Reaction cancelReaction = new Reaction()
            {
                ImpulseType = ImpulseType.Cancel,
                Condition = (details) =>
                {
                    return focusState.IsOn();
                },
                Action = (impulse, details) =>
                {
                    // Cancel while this button is focused hides the browser at once, without the
                    // close button's delay.
                    hideBrowserImpulse.Issue(new ImpulseDetails());
                }
            };

            Reaction activeBeingReaction = new Reaction()
            {
                ImpulseType = ImpulseType.StateChange,
                Condition = (details) =>
                {
                    // When the press animation reaches BEING, the state is ceased straight away,
                    // so activation plays as a 0.2 s push in followed by a reverse out rather than
                    // staying pressed.
                    return details.State == activeState && details.ToState == State.StatusType.BEING;
                },
                Action = (impulse, details) =>
                {
                    activeState.Cease();
                }
            };

            Reaction visibleBecomingReaction = new Reaction()
            {
                ImpulseType = ImpulseType.StateChange,
                Condition = (details) =>
                {
                    // Renderers are enabled at the start of BECOMING so the fade-in is visible
                    // from its first frame.
                    return details.State == visibleState && details.ToState == State.StatusType.BECOMING;
                },
                Action = (impulse, details) =>
                {
                    foreach (var renderer in Renderers)
                    {
                        renderer.enabled = true;
                    }
                }
            };

            Reaction visibleNonBeingReaction = new Reaction()
            {
                ImpulseType = ImpulseType.StateChange,
                Condition = (details) =>
                {
                    // Renderers are disabled only at NONBEING, after the fade-out has finished, so
                    // the reverse animation stays visible.
                    return details.State == visibleState && details.ToState == State.StatusType.NONBEING;
                },
                Action = (impulse, details) =>
                {
                    foreach (var renderer in Renderers)
                    {
                        renderer.enabled = false;
                    }
                }
            };

            // States are registered under their StateType keys, through which the base class and
            // other objects address them.
            AddState(StateType.VISIBLE, visibleState);
            AddState(StateType.ACTIVE, activeState);
            AddState(StateType.FOCUS, focusState);

            // All four animated properties go into the base class's Properties list.
            Properties.Add(wedgeOpacityProperty);
            Properties.Add(faceOpacityProperty);
            Properties.Add(scaleProperty);
            Properties.Add(zProperty);
        }

        protected override void Construct()
        {
            MeshRenderer renderer = FindChild("Wedge").GetComponentInChildren<MeshRenderer>();
            WedgeMaterial = renderer.material;
            // Black wedge; its 0.8 alpha lasts only until wedgeOpacityProperty writes its live
            // value.
            WedgeMaterial.color = new Color(0f, 0f, 0f, 0.8f);
            // Wedge at queue 5000 and face at 5001 makes the face draw over the wedge; focus keeps
            // this order by adding the same 2 to both.
            WedgeMaterial.renderQueue = 5000;

            FaceMaterial = FindChild("Face").GetComponentInChildren<MeshRenderer>().material;
            FaceMaterial.color = new Color(1f, 1f, 1f, 1f);
            FaceMaterial.renderQueue = 5001;

            // Includes the Default, Wedge, Face and Quad children, so the visible state toggles
            // the whole button together.
            var renderers = GetComponentsInChildren<MeshRenderer>();
            foreach (var r in renderers)
            {
                Renderers.Add(r);
            }

            // The label is looked up under the parent, so it can be any label among the button's
            // siblings; if there is none, label stays null.
            label = transform.parent.GetComponentInChildren<Label>();

            GameObject background = FindChild("Default");
            // The background reuses the shared "wedge" mesh with a 0.6-alpha black tint.
            background.GetComponent<MeshRenderer>().mesh = Mesh.meshes["wedge"];
             background.GetComponent<MeshRenderer>().material.color = new Color(0f, 0f, 0f, 0.6f);
            
            GameObject wedge = FindChild("Wedge");
            wedge.transform.localRotation = Quaternion.identity;
            // The wedge's rotation is reset and it is placed at a fixed local offset from the
            // button origin.
            wedge.transform.localPosition = new Vector3(0.012f, 0.044f, 0.000f);

            GameObject quad = FindChild("Quad");
            quad.GetComponent<MeshRenderer>().mesh = Mesh.meshes["quad"];
            // The icon quad uses the texture keyed by iconName, drawn white at 0.6 alpha.
            quad.GetComponent<MeshRenderer>().material.mainTexture = Texture2D.textures[iconName];
            quad.GetComponent<MeshRenderer>().material.color = new Color(1f, 1f, 1f, 0.6f);
        }
    }
}
