/*
 * Shows a row of text characters that fades in and out with its visibility. Construct gathers the
 * character row and each character's renderer material. Init copies the stored text into the row
 * and builds a 0.18-second opacity transition. The opacity property writes its live value into the
 * alpha of every gathered material, and Show and Hide impulses aimed at this label drive the
 * visible state.
 */
using System;
using System.Collections.Generic;

namespace V
{
    public class Label : SceneObject
    {
        /// <summary>
        /// Set in Construct and used by both Init and the Text setter.
        /// </summary>
        private CharRow characters;
        public string text;
        public List<Material> TextMaterials = new List<Material>();
        public List<Renderer> TextRenderers = new List<Renderer>();

        private AnimatedState visibleState;
        protected float opacity;
        private FloatProperty opacityProperty = new FloatProperty();

        /// <summary>
        /// Write-only: stores the string, clears the row only if it already holds text, then hands
        /// the new string to the row.
        /// </summary>
        public string Text
        {
            set
            {
                text = value;
                if (this.characters.Text != null)
                {
                    this.characters.Clear();
                }
                this.characters.Text = text;
            }
        }

        public Label(GameObject gameObject) : base(gameObject) { }

        protected override void Init()
        {
            // Uses characters assigned in Construct, so Construct has to have run before Init.
            this.characters.Text = this.text;

            opacityProperty = new FloatProperty
            {
                GetBaseValue = () =>
                {
                    return opacity;
                },
                SetLiveValue = (float value) =>
                {
                    // The first material's alpha stands in for all of them, so nothing is
                    // rewritten when the value has not changed. With no materials the write is
                    // skipped.
                    if (TextMaterials.Count > 0 && TextMaterials[0].color.a != value)
                    {
                        foreach (Material textMaterial in TextMaterials)
                        {
                            // Only alpha is replaced; each material keeps its own red, green and
                            // blue.
                            textMaterial.color = new Color(
                                textMaterial.color.r,
                                textMaterial.color.g,
                                textMaterial.color.b,
                                value);
                        }
                    }
                }
            };
            
            // Becoming runs a linear 0-to-1 opacity change over 0.18 seconds. Being and NonBeing
            // hold that transition's end and start, and Ceasing plays it in reverse, so fading out
            // mirrors fading in.
            visibleState = new AnimatedState
            {
                Becoming = new TemporalTransition()
                {
                    duration = 0.18f,
                    Modifiers = new List<Modifier> { new LinearModifier { Property = opacityProperty, mode = Modifier.Mode.ADDITIVE, start = 0.0f, finish = 1.0f } }
                }
            };
            visibleState.Being = new TransitionBoundryPhase { Transition = visibleState.Becoming, Boundry = TransitionBoundryPhase.BoundryType.END };
            visibleState.Ceasing = new TemporalTransitionReversal { Source = visibleState.Becoming };
            visibleState.NonBeing = new TransitionBoundryPhase { Transition = visibleState.Becoming, Boundry = TransitionBoundryPhase.BoundryType.START };

            Reaction becomeVisibleReaction = new Reaction
            {
                ImpulseType = ImpulseType.Show,
                Condition = (ImpulseDetails details) =>
                {
                    return (details.Visible == this);
                },
                Action = (Impulse impulse, ImpulseDetails details) =>
                {
                    visibleState.Become();
                }
            };

            Reaction becomeInvisibleReaction = new Reaction
            {
                ImpulseType = ImpulseType.Hide,
                Condition = (ImpulseDetails details) =>
                {
                    return (details.Visible == this);
                },
                Action = (Impulse impulse, ImpulseDetails details) =>
                {
                    visibleState.Cease();
                }
            };


            AddState(SceneObject.StateType.VISIBLE, visibleState);

            Properties.Add(opacityProperty);
        }

        protected override void Construct()
        {
            characters = GetComponentInChildren<CharRow>();
            Char[] chars = GetComponentsInChildren<Char>();
            foreach (Char c in chars)
            {
                MeshRenderer textRenderer = c.GetComponent<MeshRenderer>();
                TextRenderers.Add(textRenderer);
                // Unity's Renderer.material gives this renderer its own material instance, so
                // alpha changes affect only this label's characters.
                Material textMaterial = textRenderer.material;
                TextMaterials.Add(textMaterial);
                // 3001 is one past Unity's standard Transparent queue value of 3000.
                textMaterial.renderQueue = 3001; /* make sure to draw on top of pretty much everything else */
            }
        }
    }
}
