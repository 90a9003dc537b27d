using System;
using System.Collections.Generic;

namespace V
{
    /// <summary>
    /// Controller hint panel that fades in while it is looked at and fades out when the gaze
    /// leaves.
    /// </summary>
    public class Instruction : SceneObject
    {
        // Representations
        protected float opacity;
        private Property<float> opacityProperty;

        private Material InstructionMaterial;

        public Instruction(GameObject g) : base(g)
        {

        }

        protected override void Init()
        {
            // Define how transformation modifiers are used
            // AnimatedStates change their values based on how these are defined. 
            opacityProperty = new FloatProperty
            {
                // read from base
                GetBaseValue = delegate {
                    // Base opacity stays at zero, so the panel is invisible until the visible
                    // state adds its 0 to 1 ramp.
                    return opacity;
                },
                SetLiveValue = delegate (float value) {
                    InstructionMaterial.color = new Color(InstructionMaterial.color.r, InstructionMaterial.color.g, InstructionMaterial.color.b, value);
                }
            };

            // Define the modifiers that are used, and what phases go in and out of those states. 
            AnimatedState visibleState = new AnimatedState
            {
                Becoming = new TemporalTransition
                {
                    duration = 0.2f,
                    Modifiers = new List<Modifier> {
                        new SmoothStepModifier {
                            // Additive from 0 to 1 over 0.2 s, so with the base at zero the fully
                            // visible panel reaches alpha 1.
                            Property = opacityProperty,
                            mode = Modifier.Mode.ADDITIVE,
                            start = 0,
                            finish = 1
                        }
                    }
                }
            };
            visibleState.Being = new TransitionBoundryPhase { Transition = visibleState.Becoming, Boundry = TransitionBoundryPhase.BoundryType.END };
            visibleState.Ceasing = new TemporalTransitionReversal { Source = visibleState.Becoming };
            visibleState.NonBeing = new TransitionBoundryPhase { Transition = visibleState.Becoming, Boundry = TransitionBoundryPhase.BoundryType.START };

            // Define how the visibleState changes based on ImpluseType.
            Reaction onGazeStart = new Reaction
            {
                ImpulseType = ImpulseType.GazeOn,
                // Only if this object is the gaze reciever
                Condition = delegate(ImpulseDetails details) {
                    // Gaze impulses reach every object, so without this check the panel would
                    // react when any object is looked at.
                    return details.Gaze == this;
                },
                // Become visible upon recieved impulse
                Action = delegate(Impulse impulse, ImpulseDetails details)
                {
                    visibleState.Become();
                }
            };

            Reaction onGazeEnd = new Reaction
            {
                ImpulseType = ImpulseType.GazeOff,
                Condition = delegate (ImpulseDetails details) {
                    return details.Gaze == this;
                },
                // Cease to be visible upon recieved impulse
                Action = delegate(Impulse impulse, ImpulseDetails details)
                {
                    visibleState.Cease();
                }
            };

            AddState(SceneObject.StateType.VISIBLE, visibleState);
            Properties.Add(opacityProperty);

        }

        // Define game objects, game components, colors, shaders, materials, etc.
        protected override void Construct()
        {
            MeshRenderer InstructionRenderer = GetComponentInChildren<MeshRenderer>();
            InstructionMaterial = InstructionRenderer.material;
            // The panel's texture is replaced here, overriding whatever the mesh carried.
            InstructionMaterial.mainTexture = Texture2D.textures["Xbox_Controller"];
        }
    }
}
