/*
 * Builds a round menu button that fades in and out, pops forward when focused and presses back
 * when activated. Init wraps wedge opacity, face opacity, uniform scale and local z in animatable
 * properties, then builds visible, focus and active states that animate them over 0.2 s. Reactions
 * pick up Show/Hide, FocusOn and ActiveOn/ActiveOff impulses whose details name this instance, and
 * they also show or hide the sibling label. Construct must run before any reaction fires, because
 * the property setters and reactions write straight to the materials and renderers it collects.
 * Buttons named WebButton, LibraryButton and AwayButton also send extra impulses when pressed or
 * released.
 */
using System;
using System.Collections.Generic;
using V;

namespace V
{
  public class Button : SceneObject
  {
    // Private Instance Members
    protected float wedgeOpacity;
    /// <summary>
    /// Each property pairs a base-value getter over a field with a live setter that writes to the
    /// scene; the states' modifiers drive the live value, so a base field is only the value the
    /// modifiers work from.
    /// </summary>
    private Property<float> wedgeOpacityProperty;
    protected float faceOpacity;
    private Property<float> faceOpacityProperty;
    private ScaleProperty scaleProperty;
    protected float z;
    private FloatProperty zProperty;
    /// <summary>
    /// Impulse objects made once per button and reissued with fresh details on every press or
    /// release.
    /// </summary>
    private Impulse activeOnImpulse = new Impulse(ImpulseType.ActiveOn);
    private Impulse activeOffImpulse = new Impulse(ImpulseType.ActiveOff);
    private Impulse showBrowserImpulse = new Impulse(WebPane.ShowBrowser);
    private Impulse hideBrowserImpulse = new Impulse(WebPane.HideBrowser);
    private Impulse showLibraryImpulse = new Impulse(Library.ShowLibrary);
    private Impulse hideLibraryImpulse = new Impulse(Library.HideLibrary);
    private Impulse hideMainMenuImpulse = new Impulse(MainMenu.HideMainMenu);
    // Public Instance Members
    public string iconName;
    /// <summary>
    /// Per-instance material copies taken from the child renderers in Construct; opacity and render
    /// order are changed on these alone.
    /// </summary>
    private Material WedgeMaterial;
    private Material FaceMaterial;

    protected float scale = 1;

    /// <summary>
    /// Every MeshRenderer under the button, turned on and off together as the visible state starts
    /// or ends.
    /// </summary>
    private List<Renderer> Renderers = new List<Renderer>();

    /// <summary>
    /// Target of the extra ActiveOn impulse sent when the LibraryButton is pressed; it is null when
    /// no Library exists in the scene.
    /// </summary>
    private Library _library;

    // Child Labels
    private Label label;

    public Button(GameObject g) : base(g) {}

    protected override void Init()
    {
      // Only the alpha channel is replaced; the RGB values set in Construct stay as they are.
      wedgeOpacityProperty = new FloatProperty()
      {
        GetBaseValue = delegate() { return wedgeOpacity; },
        SetLiveValue = delegate(float value)
        {
          WedgeMaterial.color = new Color
          (
            WedgeMaterial.color.r,
            WedgeMaterial.color.g,
            WedgeMaterial.color.b,
            value
          );
        }
      };

      faceOpacityProperty = new FloatProperty()
      {
        GetBaseValue = delegate() { return faceOpacity; },
        SetLiveValue = delegate(float value)
        {
          FaceMaterial.color = new Color
          (
            FaceMaterial.color.r,
            FaceMaterial.color.g,
            FaceMaterial.color.b,
            value
          );
        }
      };

      // One float drives all three axes, so the button always scales uniformly.
      scaleProperty = new ScaleProperty()
      {
        GetBaseValue = delegate() { return scale; },
        SetLiveValue = delegate(float value)
        { transform.localScale = new Vector3(value, value, value); }
      };

      // Only local z changes. With the values below, focus moves it by -0.33 and activation by
      // +0.33.
      zProperty = new FloatProperty()
      {
        GetBaseValue = delegate() { return z; },
        SetLiveValue = delegate(float value)
        {
          transform.localPosition = new Vector3
          (
            transform.localPosition.x,
            transform.localPosition.y,
            value
          );
        }
      };

      /* Define state behaviors here
       * ******************************************************************** */
      AnimatedState visibleState = new AnimatedState()
      {
        Becoming = new TemporalTransition()
        {
          duration = 0.2f,
          Modifiers = new List<Modifier>()
          {
            // Wedge goes from .8 - 0 - .8, but I want the states at 
            // .8, .35 and .8, so I interpolate from 0 to
            // .35 and behave as if it were from .8 to 0;
            new SmoothStepModifier()
            {
              Property = wedgeOpacityProperty,
              mode = Modifier.Mode.ADDITIVE,
              start = 0,
              finish = .35f
            },
            new SmoothStepModifier()
            {
              Property = faceOpacityProperty,
              mode = Modifier.Mode.ADDITIVE,
              start = 0,
              finish = 1
            }
          }
        }
      };
      // Being holds the values at the end of Becoming and NonBeing holds them at its start, so a
      // settled state matches the ends of its own 0.2 s fade.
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
      // Fading out plays the fade-in transition backwards, so the two always use the same curve
      // and duration.
      visibleState.Ceasing = new TemporalTransitionReversal()
      {
        Source = visibleState.Becoming
      };

      AnimatedState focusState = new AnimatedState()
      {
        Becoming = new TemporalTransition()
        {
          duration = 0.2f,
          Modifiers = new List<Modifier>()
          {
            // Add a percentages of additive deltas to the
            // base scale, z coordinate and glow wedge
            // opacity.

            new SmoothStepModifier()
            {
              Property = scaleProperty,
              mode = Modifier.Mode.ADDITIVE,
              start = 1,
              finish = 1.25f
            },

            new SmoothStepModifier()
            {
              Property = zProperty,
              mode = Modifier.Mode.ADDITIVE,
              start = 0,
              finish = -.33f
            },

            new SmoothStepModifier()
            {
              Property = wedgeOpacityProperty,
              mode = Modifier.Mode.ADDITIVE,
              start = 0,
              finish = .65f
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

      /*  Define behavior reactions here.
       * ******************************************************************** */

      Reaction showReaction = new Reaction()
      {
        ImpulseType = ImpulseType.Show,

        Condition = delegate(ImpulseDetails details) {
          // Show and Hide impulses go out to all listeners, so each button acts only when the
          // details name it.
          return details.Visible == this;
        },

        Action = delegate(Impulse impulse, ImpulseDetails details) {
          visibleState.Become();
        }
      };


      Reaction hideReaction = new Reaction()
      {
        ImpulseType = ImpulseType.Hide,

        Condition = delegate(ImpulseDetails details) {
          return details.Visible == this;
        },

        Action = delegate(Impulse impulse, ImpulseDetails details) {
          // Focus is ceased along with visibility, so a hidden button does not keep its enlarged
          // focus pose.
          visibleState.Cease();
          focusState.Cease();
          if (label != null) new Impulse(ImpulseType.Hide).Issue(new ImpulseDetails() { Visible = label });
        }
      };

      Reaction focusOnReaction = new Reaction()
      {
        ImpulseType = ImpulseType.FocusOn,

        Condition = delegate(ImpulseDetails details) {
          return details.Focus == this;
        },

        Action = delegate(Impulse impulse, ImpulseDetails details) {
          focusState.Become();
          // Wedge starts at 5000 and face at 5001, so a focused button draws at 5002 and 5003,
          // after unfocused buttons' faces. The focus-off reaction takes the 2 back.
          FaceMaterial.renderQueue += 2;
          WedgeMaterial.renderQueue += 2;
          if (label != null) new Impulse(ImpulseType.Show).Issue(new ImpulseDetails() { Visible = label });
        }
      };

      Reaction focusOffReaction = new Reaction()
      {
        ImpulseType = ImpulseType.FocusOn,

        Condition = delegate(ImpulseDetails details) {
          // This listens to FocusOn, not a separate off impulse. When focus moves to any other
          // object, a button that still has focus hands it back.
          return details.Focus != this && focusState.IsOn();
        },

        Action = delegate(Impulse impulse, ImpulseDetails details) {
          focusState.Cease();
          FaceMaterial.renderQueue -= 2;
          WedgeMaterial.renderQueue -= 2;
          if (label != null) new Impulse(ImpulseType.Hide).Issue(new ImpulseDetails() { Visible = label });
        }
      };

      // Pressing moves the button 0.33 along +z over 0.2 s. Ceasing reverses the same transition.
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
              start = 0,
              finish = .33f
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

        Condition = delegate(ImpulseDetails details)
        {
          return details.Active == this;
        },

        Action = delegate(Impulse impulse, ImpulseDetails details)
        {
          activeState.Become();

          // Extra behavior depends on the GameObject's name. A button with any other name only
          // animates.
          if (gameObject.name == "WebButton")
          {
            showBrowserImpulse.Issue(new ImpulseDetails());
          }
          if (gameObject.name == "LibraryButton")
          {
            showLibraryImpulse.Issue(new ImpulseDetails());
            // Pressing the library button also marks the library object active, through the same
            // ActiveOn impulse type that buttons themselves react to.
            activeOnImpulse.Issue(new ImpulseDetails() { Active = _library });
          }
          if (gameObject.name == "AwayButton")
          {
            hideMainMenuImpulse.Issue(new ImpulseDetails());
          }
        }
      };

      Reaction activeOffReaction = new Reaction()
      {
        ImpulseType = ImpulseType.ActiveOff,

        Condition = delegate(ImpulseDetails details)
        {
          return details.Active == this;
        },

        Action = delegate(Impulse impulse, ImpulseDetails details)
        {
          activeState.Cease();

          if (gameObject.name == "WebButton")
          {
            hideBrowserImpulse.Issue(new ImpulseDetails());
          }

          if (gameObject.name == "LibraryButton")
          {
            hideLibraryImpulse.Issue(new ImpulseDetails());
          }
        }
      };

      // Renderers come on as soon as the fade-in starts, so the whole fade can be seen.
      Reaction ShowFace = new Reaction()
      {
        ImpulseType = ImpulseType.StateChange,

        Condition = delegate(ImpulseDetails details) {
          return (details.State == visibleState) && (details.ToState == State.StatusType.BECOMING);
        },

        Action = delegate(Impulse impulse, ImpulseDetails details)
        {
          foreach (var r in Renderers) r.enabled = true;
        }
      };

      // Renderers go off only once the fade-out has fully reached NONBEING, so nothing is drawn
      // while fully faded.
      Reaction HideFace = new Reaction()
      {
        ImpulseType = ImpulseType.StateChange,

        Condition = delegate(ImpulseDetails details) {
          return (details.State == visibleState) && (details.ToState == State.StatusType.NONBEING);
        },

        Action = delegate(Impulse impulse, ImpulseDetails details) {
          foreach (var r in Renderers) r.enabled = false;
        }
      };

      // For the AwayButton, the active state is set back to NONBEING as soon as it reaches BEING,
      // so the press acts once and the button does not stay down.
      Reaction CeaseActivation = new Reaction()
      {
        ImpulseType = ImpulseType.StateChange,

        Condition = delegate(ImpulseDetails details)
        {
          return
            details.State == activeState &&
            gameObject.name == "AwayButton" &&
            details.ToState == State.StatusType.BEING;
        },

        Action = delegate(Impulse impulse, ImpulseDetails details)
        {
          activeState.Status = State.StatusType.NONBEING;
        }
      };

      // Registers the states under their types so the base class can find them by StateType.
      AddState(StateType.VISIBLE, visibleState);
      AddState(StateType.ACTIVE, activeState);
      AddState(StateType.FOCUS, focusState);

      // Registers the four properties with the base class's Properties list.
      Properties.Add(wedgeOpacityProperty);
      Properties.Add(faceOpacityProperty);
      Properties.Add(scaleProperty);
      Properties.Add(zProperty);
    }

    protected override void Construct()
    {
      /*  Define button composition here.
        * */

      // Glow wedge
      MeshRenderer wedgeRenderer = this.FindChild("Wedge").GetComponentInChildren<MeshRenderer>();
      WedgeMaterial = wedgeRenderer.material;
      WedgeMaterial.color = new Color(0f, 0f, 0f, 0.8f);
      // The wedge gets the lower render queue of the pair, so the face (5001) draws after it.
      WedgeMaterial.renderQueue = 5000;

      // Face
      FaceMaterial = this.FindChild("Face").GetComponentInChildren<MeshRenderer>().material;
      FaceMaterial.color = new Color(1f, 1f, 1f, 1);
      FaceMaterial.renderQueue = 5001;

      // Renderers
      foreach (var r in GetComponentsInChildren<MeshRenderer>()) Renderers.Add(r);

      // The label is looked up among the parent's children, so it is a sibling of the button. When
      // none is found it stays null, and every label impulse is skipped.
      label = transform.parent.GetComponentInChildren<Label>();

      _library = FindObjectOfType<Library>();

      // Cosmetic face
      GameObject Default = this.FindChild("Default");
      Default.GetComponent<MeshRenderer>().mesh = Mesh.meshes["wedge"];
      Default.GetComponent<MeshRenderer>().material.color = new Color(0f, 0f, 0f, 0.6f);

      // Cosmetic glow
      GameObject WedgeGlow = this.FindChild("Wedge");
      WedgeGlow.transform.localRotation = Quaternion.identity;
      WedgeGlow.transform.localPosition = new Vector3(0.012f, 0.044f, 0f);

      // Cosmetic Icon
      GameObject Quad = FindChild("Quad");
      Quad.GetComponent<MeshRenderer>().mesh = Mesh.meshes["quad"];
      // iconName must already be set when Construct runs, since it picks the icon texture.
      Quad.GetComponent<MeshRenderer>().material.mainTexture = Texture2D.textures[iconName];
      Quad.GetComponent<MeshRenderer>().material.color = new Color(1f, 1f, 1f, 0.6f);
    }
  }
}
