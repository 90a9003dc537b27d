/*
 * Measures the frame rate and shows it as three digit glyphs plus an "fps" icon, fading with a
 * visible state like the clock. Segment adds up per-frame rates and, every updateInterval seconds,
 * shows their mean and passes it to AssessFramerate. AssessFramerate keeps a rolling trail of six
 * readings and grades their average as NORMAL, WARNING or PROBLEM. It issues one of three static
 * impulse types only when the grade changes. Reactions to those impulses recolor every character
 * material, keeping its alpha, so recoloring and fading do not interfere. Construct must run
 * before Init, which sets the icon on a Char found in Construct.
 */
using System;
using System.Collections.Generic;

namespace V
{
  public class FPS : SceneObject
  {
    // Member Enums
    public enum Status
    {
      NORMAL = 0,
      WARNING,
      PROBLEM
    }

    // Protected Instance Members
    protected Char digit1;
    protected Char digit2;
    protected Char digit3;
    protected Char fps;

    // Private Instance Members
    private float accum;
    private int frames;
    private float timeleft;
    private float opacity;

    // Public Instance Members
    public Status Current;
    public float initialAccum;
    public float updateInterval = 0.5f;
    public float initialWait = 8.0f;

    private List<Material> CharacterMaterials = new List<Material>();
    private List<Renderer> Renderers = new List<Renderer>();

    private Color normalColor = Color.white;
    private Color warningColor = Color.yellow;
    private Color problemColor = Color.red;

    /// <summary>
    /// Six most recent readings, oldest first, seeded at 90 so the first averages start in the
    /// normal band.
    /// </summary>
    private float[] fpsTrail = new float[6] { 90f, 90f, 90f, 90f, 90f, 90f };

    /// <summary>
    /// Static, so every FPS instance issues and hears the same three impulse types.
    /// </summary>
    public static ImpulseType FramerateNormal = new ImpulseType();
    public static ImpulseType FramerateWarning = new ImpulseType();
    public static ImpulseType FramerateProblem = new ImpulseType();

    public FPS(GameObject g) : base(g) {}

    protected override void Init()
    {
      Property<float> visibleProperty = new FloatProperty()
      {
        GetBaseValue = delegate() { return opacity; },
        SetLiveValue = delegate(float value) { CharacterMaterials.ForEach(delegate(Material material) {
          material.color = new Color
          (
            material.color.r,
            material.color.g,
            material.color.b,
            value
          );
        }); }
      };

      AnimatedState visibleState = new AnimatedState()
      {
        Becoming = new TemporalTransition()
        {
          duration = 0.2f,
          Modifiers = new List<Modifier>()
          {
            new SmoothStepModifier()
            {
              Property = visibleProperty,
              mode = Modifier.Mode.ADDITIVE,
              start = 0,
              finish = 1
            }
          }
        }
      };
      visibleState.Being = new TransitionBoundryPhase()
      {
        Transition = visibleState.Becoming,
        Boundry = TransitionBoundryPhase.BoundryType.END
      };
      visibleState.Ceasing = new TemporalTransitionReversal()
      {
        Source = visibleState.Becoming
      };
      visibleState.NonBeing = new TransitionBoundryPhase()
      {
        Transition = visibleState.Becoming,
        Boundry = TransitionBoundryPhase.BoundryType.START
      };

      // The three framerate reactions have no Condition, so each runs on every impulse of its
      // type, whichever instance sent it.
      Reaction framerateNormalReaction = new Reaction()
      {
        ImpulseType = FPS.FramerateNormal,

        Action = delegate(Impulse impulse, ImpulseDetails details)
        {
          // Only RGB is replaced; alpha stays whatever the visible fade last set.
          CharacterMaterials.ForEach(delegate(Material material) { material.color = new Color(normalColor.r, normalColor.g, normalColor.b, material.color.a); } );
        }
      };

      Reaction framerateWarningReaction = new Reaction()
      {
        ImpulseType = FPS.FramerateWarning,

        Action = delegate(Impulse impulse, ImpulseDetails details)
        {
          CharacterMaterials.ForEach(delegate(Material material) { material.color = new Color(warningColor.r, warningColor.g, warningColor.b, material.color.a); } );
        }
      };

      Reaction framerateProblemReaction = new Reaction()
      {
        ImpulseType = FPS.FramerateProblem,

        Action = delegate(Impulse impulse, ImpulseDetails details)
        {
          CharacterMaterials.ForEach(delegate(Material material) { material.color = new Color(problemColor.r, problemColor.g, problemColor.b, material.color.a); } );
        }
      };

      Reaction ShowReaction = new Reaction()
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

      Reaction HideReaction = new Reaction()
      {
        ImpulseType = ImpulseType.StateChange,

        Condition = delegate(ImpulseDetails details) {
          return (details.State == visibleState) && (details.ToState == State.StatusType.NONBEING);
        },

        Action = delegate(Impulse impulse, ImpulseDetails details) {
          foreach (var r in Renderers) r.enabled = false;
        }
      };

      AddState(StateType.VISIBLE, visibleState);

      Properties.Add(visibleProperty);

      fps.Icon = "fps";
    }

    protected override void Construct()
    {
      timeleft = updateInterval;

      digit1 = FindChild("Digit1").GetComponentInChildren<Char>();
      digit2 = FindChild("Digit2").GetComponentInChildren<Char>();
      digit3 = FindChild("Digit3").GetComponentInChildren<Char>();
      fps = FindChild("FPS").GetComponentInChildren<Char>();

      // Character materials
      CharacterMaterials.Add(digit1.gameObject.GetComponentInChildren<MeshRenderer>().material);
      CharacterMaterials.Add(digit2.gameObject.GetComponentInChildren<MeshRenderer>().material);
      CharacterMaterials.Add(digit3.gameObject.GetComponentInChildren<MeshRenderer>().material);
      CharacterMaterials.Add(fps.gameObject.GetComponentInChildren<MeshRenderer>().material);

      // Overall Renderers
      foreach (var r in GetComponentsInChildren<MeshRenderer>()) Renderers.Add(r);
    }

    protected override void Segment()
    {
      base.Segment();

      timeleft -= Time.deltaTime;
      // Adds this frame's rate, not its duration; at 0.01 s per frame that adds 100.
      accum += 1.0f/Time.deltaTime;
      ++frames;

      if (timeleft <= 0.0)
      {
        // The mean of per-frame rates; 50 frames of 0.01 s each give accum 5000 and a reading of
        // 100.
        float fpsReading = accum/frames;
        // The reading is rounded to three digits, with a leading zero blanked, and capped at 999.
        // For example, 72.4 shows " 72".
        string theReadingStr = string.Format("{0:000}", Math.Min(fpsReading, 999f));

        digit1.Icon = theReadingStr.Substring(0, 1) == "0" ? "Space" : theReadingStr.Substring(0, 1);
        digit2.Icon = theReadingStr.Substring(1, 1);
        digit3.Icon = theReadingStr.Substring(2, 1);

        AssessFramerate(Time.time, fpsReading);
        timeleft = updateInterval;
        accum = 0.0f;
        frames = 0;
      }
    }

    protected void AssessFramerate(float time, float fps)
    {
      // Shifts the trail left by one, dropping the oldest reading, then puts the new one last.
      Array.Copy(fpsTrail, 1, fpsTrail, 0, fpsTrail.Length - 1);
      fpsTrail[fpsTrail.Length - 1] = fps;
      float average = Average(fpsTrail);

      // No status changes while initialAccum is below initialWait. initialAccum grows by the
      // interval length per assessment.
      if (initialAccum < initialWait)
      {
        // With the defaults 0.5 and 8, the first 16 assessments, about 8 seconds, only warm up.
        initialAccum += updateInterval;
      }
      else if (average > 88f)
      {
        // Current starts as NORMAL, so the first normal grade sends nothing. Later, an impulse is
        // sent only when the grade changes. For example, a trail of five 90s and one 60 averages
        // 85, which is WARNING.
        if (Current != Status.NORMAL) new Impulse(FPS.FramerateNormal).Issue(new ImpulseDetails());
        Current = Status.NORMAL;
      }
      else if (average > 75f)
      {
        if (Current != Status.WARNING) new Impulse(FPS.FramerateWarning).Issue(new ImpulseDetails());
        Current = Status.WARNING;
      }
      else
      {
        if (Current != Status.PROBLEM) new Impulse(FPS.FramerateProblem).Issue(new ImpulseDetails());
        Current = Status.PROBLEM;
      }
    }

    /// <summary>
    /// Sums in double and divides by the count; the fixed six-entry trail is never empty here.
    /// </summary>
    protected float Average(float[] values)
    {
      double accum = 0f;

      for (int i = 0; i < values.Length; i++)
      {
        accum += values[i];
      }

      return (float)(accum / values.Length);
    }
  }
}
