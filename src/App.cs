/*
 * Drives one launcher tile in the scene. Init wires four float properties (scale, z and two
 * material opacities) into three animated states, and Reactions move those states in answer to
 * global impulses. The material setters and every label step depend on fields that only Construct
 * assigns, so Construct must have run for them to work. Showing fades the tile in. Focus enlarges
 * it, shifts its z by -0.33 and raises wedge opacity. Activation briefly shifts z by +0.33 while
 * issuing the impulses that show the browser and load the tile's url. All modifiers run in
 * additive mode, so several states stack on the same property.
 */
using System.Collections.Generic;

namespace V
{
  /// <summary>
  /// AppBehavior
  /// </summary>
  public class App : SceneObject
  {
    #region Private Data

    /// <summary>
    /// Every Reaction built in Init stays reachable through the static ImpulseType event it
    /// subscribes to, whether or not it is kept in a field.
    /// </summary>
    Reaction focusOnReaction;
    Reaction focusOffReaction;
    Reaction activeOnReaction;
    Reaction activeOffReaction;

    Impulse activeOnImpulse  = new Impulse(ImpulseType.ActiveOn);
    Impulse activeOffImpulse = new Impulse(ImpulseType.ActiveOff);

    Impulse loadAppImpulse = new Impulse(WebPane.LoadApp);
    Impulse showBrowserImpulse = new Impulse(WebPane.ShowBrowser);

    ScaleProperty  scaleProperty;
    FloatProperty zProperty;
    Property<float> faceOpacityProperty;
    Property<float> wedgeOpacityProperty;

    #endregion

    /// <summary>
    /// These are the resting values that each property's GetBaseValue returns. scale starts at 1
    /// because ScaleProperty accumulates by multiplying, while z and the opacities start at 0 and
    /// accumulate by adding.
    /// </summary>
    protected float scale = 1;
    protected float z;
    protected float wedgeOpacity;
    protected float faceOpacity;
    /// <summary>
    /// Only the wedge and face renderers are collected. The visible state's reactions toggle their
    /// enabled flag, so the quad is never switched off by them.
    /// </summary>
    private List<Renderer> Renderers = new List<Renderer>();


    public string url;
    public string title;
    public string iconName;

    private Material WedgeMaterial;
    private Material FaceMaterial;
    private Label label;

    /// <summary>
    /// SetIcon uses this texture key when iconName is null or not found in the texture table.
    /// </summary>
    private const string defaultIcon = "GenericWidget";

    public App(GameObject g) : base(g) { }

    protected override void Init() 
    {
      // Focus runs this property's modifier from 1 to 1.25, and AccumValue multiplies. At full
      // focus, Value is therefore the resting scale times 1.25, and the live setter writes that to
      // all three axes.
      scaleProperty = new ScaleProperty 
      {
        GetBaseValue = () => { return scale; },
        SetLiveValue = (value) => { transform.localScale = new Vector3(value, value, value); }
      };

      // Keeps local x and y and replaces only local z.
      zProperty = new FloatProperty 
      { 
        GetBaseValue = () => { return z; }, 
        SetLiveValue = (value) => { transform.localPosition = new Vector3(transform.localPosition.x, transform.localPosition.y, value); }
      };

      // Rewrites only the wedge material's alpha. WedgeMaterial is assigned in Construct, so
      // expressing this property needs Construct to have run.
      wedgeOpacityProperty = new FloatProperty 
      {
        GetBaseValue = () => { return wedgeOpacity; },
        SetLiveValue = (value) => { WedgeMaterial.color = new Color(WedgeMaterial.color.r, WedgeMaterial.color.g, WedgeMaterial.color.b, value); }
      };

      faceOpacityProperty = new FloatProperty
      {
        GetBaseValue = () => { return faceOpacity; },
        SetLiveValue = (value) => { FaceMaterial.color = new Color(FaceMaterial.color.r, FaceMaterial.color.g, FaceMaterial.color.b, value); }
      };

      // Visible State
      var visibleState = new AnimatedState
      {
        Becoming = new TemporalTransition
        {
          duration = 0.2f,
          Modifiers = new List<Modifier> 
          { 
            new SmoothStepModifier { Property = wedgeOpacityProperty, mode = Modifier.Mode.ADDITIVE, start = 0, finish = 0.35f },
            new SmoothStepModifier { Property = faceOpacityProperty, mode = Modifier.Mode.ADDITIVE, start = 0, finish = 1 }
          }
        }
      };
      // Being holds the end pose by reapplying the Becoming modifiers at amount 1 on every call. A
      // fully visible tile therefore adds the finish values to wedge and face opacity.
      visibleState.Being =  new TransitionBoundryPhase
      {
        Boundry = TransitionBoundryPhase.BoundryType.END,
        Transition = visibleState.Becoming,
      };
      // NonBeing applies the same modifiers at amount 0, so a hidden tile adds their start values,
      // 0, to both opacities.
      visibleState.NonBeing =  new TransitionBoundryPhase
      {
        Boundry = TransitionBoundryPhase.BoundryType.START,
        Transition = visibleState.Becoming,
      };
      // Ceasing plays the Becoming modifiers backwards over the same 0.2 s.
      visibleState.Ceasing = new TemporalTransitionReversal
      {
        Source = visibleState.Becoming
      };

      // Focus State
      var focusState = new AnimatedState
      {
        Becoming = new TemporalTransition
        {
          duration = 0.2f,
          Modifiers = new List<Modifier> 
          {
            new SmoothStepModifier { Property = scaleProperty,  mode = Modifier.Mode.ADDITIVE, start = 1, finish = 1.25f },
            new SmoothStepModifier { Property = zProperty,      mode = Modifier.Mode.ADDITIVE, start = 0, finish = -0.33f },
            new SmoothStepModifier { Property = wedgeOpacityProperty, mode = Modifier.Mode.ADDITIVE, start = 0, finish = 0.65f }
          }
        }
      };
      // Focus has no NonBeing phase, so an unfocused tile gets nothing from it. With visible held
      // at its end, wedge opacity gains 0.35 + 0.65 = 1 on top of its base.
      focusState.Being = new TransitionBoundryPhase
      {
        Transition = focusState.Becoming,
        Boundry = TransitionBoundryPhase.BoundryType.END
      };
      focusState.Ceasing = new TemporalTransitionReversal
      {
        Source = focusState.Becoming
      };

      // Active State
      var activeState = new AnimatedState
      {
        Becoming = new TemporalTransition
        {
          duration = 0.2f,
          Modifiers = new List<Modifier> 
          { 
            new SmoothStepModifier { Property = zProperty,      mode = Modifier.Mode.ADDITIVE, start = 0, finish = 0.33f },
          }
        }
      };
      // Active shifts z by +0.33, the opposite of focus's -0.33. When both states are at their
      // end, the two shifts sum to 0.
      activeState.Being = new TransitionBoundryPhase
      {
        Transition = activeState.Becoming,
        Boundry = TransitionBoundryPhase.BoundryType.END
      };
      activeState.Ceasing = new TemporalTransitionReversal
      {
        Source = activeState.Becoming
      };

      // Show and Hide carry their target in details.Visible. Every App hears each impulse, and the
      // Condition picks out this one.
      var showReaction = new Reaction
      {
        ImpulseType = ImpulseType.Show,
        Condition = (details) => details.Visible == this,
        Action = (impulse, details) => { visibleState.Become(); },
      };

      var hideReaction = new Reaction
      {
        ImpulseType = ImpulseType.Hide,
        Condition = (details) => details.Visible == this,
        Action = (impulse, details) => 
        { 
          // All three states are ceased, so a hidden tile keeps no focus or active offset. Cease
          // has no effect on a state already CEASING or NONBEING.
          activeState.Cease();
          focusState.Cease();
          visibleState.Cease();
          if (label != null) new Impulse(ImpulseType.Hide).Issue(new ImpulseDetails { Visible = label });
        },
      };

      focusOnReaction = new Reaction
      {
        ImpulseType = ImpulseType.FocusOn,
        Condition = (details) => details.Focus == this,
        Action = (impulse, details) => 
        { 
          // Adding 2 moves the wedge to 4002 and the face to 4003. That is above other tiles'
          // resting 4000 and 4001 but below the label's 4004. focusOffReaction takes the same 2
          // away.
          FaceMaterial.renderQueue += 2;
          WedgeMaterial.renderQueue += 2;
          focusState.Become();
          if (label != null) new Impulse(ImpulseType.Show).Issue(new ImpulseDetails { Visible = label });
        },
      };

      // This reaction listens to FocusOn rather than FocusOff, so focus landing on any other
      // target turns this tile's focus off. The IsOn check lets the -2 run only while focus is
      // BECOMING or BEING.
      focusOffReaction = new Reaction
      {
        ImpulseType = ImpulseType.FocusOn,
        Condition = (details) => details.Focus != this && focusState.IsOn(),
        Action = (impulse, details) => 
        { 
          focusState.Cease();
          FaceMaterial.renderQueue -= 2;
          WedgeMaterial.renderQueue -= 2;
          if (label != null) new Impulse(ImpulseType.Hide).Issue(new ImpulseDetails { Visible = label });
        },
      };

      activeOnReaction = new Reaction
      {
        ImpulseType = ImpulseType.ActiveOn,
        Condition = (details) => details.Active == this,
        Action = (impulse, details) => 
        { 
          activeState.Become();
          // ShowBrowser is issued before LoadApp. url is read at the moment this runs, so a later
          // SetURL takes effect on the next activation.
          showBrowserImpulse.Issue(new ImpulseDetails());
          loadAppImpulse.Issue(new ImpulseDetails { Input = url });
        },
      };

      // This makes active a one-shot pulse. As soon as the active transition reaches BEING, this
      // reaction ceases it, so the z shift plays out over 0.2 s and reverses over another 0.2 s.
      // It runs from inside AnimatedState.Assess, via the Status setter.
      var activeOnCompleteReaction = new Reaction
      {
        ImpulseType = ImpulseType.StateChange,
        Condition = (details) => details.State == activeState && details.ToState == State.StatusType.BEING,
        Action = (impulse, details) => { activeState.Cease(); },
      };

      // Activating another tile reverses this tile's pulse from whatever fraction it has reached.
      var activeOnCancelReaction = new Reaction
      {
        ImpulseType = ImpulseType.ActiveOn,
        Condition = (details) => details.Active != this,
        Action = (impulse, details) => { activeState.Cease(); },
      };

      activeOffReaction = new Reaction
      {
        ImpulseType = ImpulseType.ActiveOff,
        Condition = (details) => details.Active == this,
        Action = (impulse, details) => { activeState.Cease(); },
      };

      // Renderers are enabled as soon as the fade-in starts and disabled only on reaching
      // NONBEING, after the fade-out ends. Every state shares the StateChange channel, which is
      // why the condition checks details.State.
      var visibleOnReaction = new Reaction
      {
        ImpulseType = ImpulseType.StateChange,
        Condition = (details) => details.State == visibleState && details.ToState == State.StatusType.BECOMING,
        Action = (impulse, details) => { foreach (var i in Renderers ) i.enabled = true; },
      };

      var visibleOffReaction = new Reaction
      {
        ImpulseType = ImpulseType.StateChange,
        Condition = (details) => details.State == visibleState && details.ToState == State.StatusType.NONBEING,
        Action = (impulse, details) => { foreach (var i in Renderers ) i.enabled = false; },
      };

      AddState(SceneObject.StateType.VISIBLE, visibleState);
      AddState(SceneObject.StateType.ACTIVE, activeState);
      AddState(SceneObject.StateType.FOCUS, focusState);
      
      Properties.Add(wedgeOpacityProperty);
      Properties.Add(faceOpacityProperty);
      Properties.Add(scaleProperty);
      Properties.Add(zProperty);

      // label is assigned only in Construct, so the title and label queue are set here only if
      // Construct already found one. The value 4004 stays above the tile's queues of 4000 to 4003.
      if (label != null) 
      {
        SetTitle(title);
        label.TextMaterials.ForEach(material => material.renderQueue = 4004);
      }
    }

    protected override void Construct() 
    { 
      // Each material is read once and cached, and Init's opacity setters write to these cached
      // materials.
      var wedgeRenderer = FindChild("Wedge").GetComponentInChildren<MeshRenderer>();
      WedgeMaterial = wedgeRenderer.material;
      WedgeMaterial.color = new Color(0, 0, 0, 0.8f);
      // Resting queues are 4000 for the wedge and 4001 for the face, and focus adds 2 to each.
      WedgeMaterial.renderQueue = 4000;
      Renderers.Add(wedgeRenderer);


      var faceRenderer = FindChild("Face").GetComponentInChildren<MeshRenderer>();
      FaceMaterial = faceRenderer.material;
      FaceMaterial.color = new Color(1, 1, 1, 1);
      FaceMaterial.renderQueue = 4001;
      Renderers.Add(faceRenderer);

      // The label is searched for under the parent, so it can sit beside this tile. It may be
      // null: every label step in Init and the reactions checks for that, but SetTitle does not.
      label = transform.parent.GetComponentInChildren<Label>();


      // Each App adds itself to the static list here.
      AllApps.Add(this);

      wedgeRenderer.mesh = Mesh.meshes["wedge"];

      wedgeRenderer.material.color = new Color(0, 0, 0, 0.6f);
      GameObject wedge = FindChild("Wedge");
      wedge.transform.localRotation = Quaternion.identity;
      wedge.transform.localPosition = new Vector3(0f, 0.042f, 0f);


      // Quad

      GameObject quad = FindChild("Quad");
      quad.GetComponent<MeshRenderer>().mesh = Mesh.meshes["quad"];
      quad.GetComponent<MeshRenderer>().material.color = new Color(1, 1, 1, 0.6f);


      // Runs after FaceMaterial is assigned, because SetIcon writes that material's texture.
      SetIcon(iconName);
    }    
    
    /// <summary>
    /// Falls back to the defaultIcon texture when iconName is null or has no entry in
    /// V.Texture2D.textures.
    /// </summary>
    public void SetIcon(string iconName) 
    { 
      if (iconName != null && V.Texture2D.textures.ContainsKey(iconName))
        FaceMaterial.mainTexture = V.Texture2D.textures[iconName];
      else FaceMaterial.mainTexture = V.Texture2D.textures[defaultIcon];
    }   
    
    /// <summary>
    /// Both label and title are dereferenced, so both must be non-null. The text is stored in upper
    /// case.
    /// </summary>
    public void SetTitle(string title) 
    { 
      label.Text = title.ToUpper(); 
    }

    public void SetURL(string url)
    {
      this.url = url;
    }

    /// <summary>
    /// Shared by every App; entries are added in Construct.
    /// </summary>
    private static List<App> AllApps = new List<App>();
  }  
}
