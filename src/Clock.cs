/*
 * Shows the local time as h:mm in 12-hour form, using five Char glyphs: two for the hour, a colon
 * and two for the minutes. Segment counts down updateInterval seconds, then rewrites the digit
 * icons from DateTime.Now. A single visible state fades the alpha of all five character materials
 * over 0.2 s. It also turns the child renderers on when the fade-in starts and off once the
 * fade-out ends. Construct must run before Init, since Init sets the colon icon on a Char found in
 * Construct.
 */
using System;
using System.Collections.Generic;

namespace V
{
  public class Clock : SceneObject
  {
    // Protected Instance Members
    protected Char hour1;
    protected Char hour2;
    protected Char colon;
    protected Char minute1;
    protected Char minute2;

    // Private Instance Members
    private float timeleft;
    private float opacity;

    // Public Instance Members
    public float updateInterval = 5.0f;

    private List<Material> CharacterMaterials = new List<Material>();
    private List<Renderer> Renderers = new List<Renderer>();

    public Clock(GameObject g) : base(g) {}

    protected override void Init()
    {
      // Writes the same alpha to every character material and keeps each one's RGB.
      Property<float> visibleProperty = new FloatProperty()
      {
        GetBaseValue = delegate() { return opacity; },
        SetLiveValue = delegate(float value)
        { CharacterMaterials.ForEach(delegate(Material material) {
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
      // Settled states hold the ends of the 0.2 s fade, and fading out replays it in reverse.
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

      AddState(StateType.VISIBLE, visibleState);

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

      Properties.Add(visibleProperty);

      // Set once here, since Segment only rewrites the four digits.
      colon.Icon = "Symbol_colon-cutout";
    }

    protected override void Construct()
    {
      // Starting at zero makes the first Segment show the time at once, rather than after a full
      // interval.
      timeleft = 0.0f;

      hour1 = FindChild("Hour1").GetComponentInChildren<Char>();
      hour2 = FindChild("Hour2").GetComponentInChildren<Char>();
      colon = FindChild("Colon").GetComponentInChildren<Char>();
      minute1 = FindChild("Minute1").GetComponentInChildren<Char>();
      minute2 = FindChild("Minute2").GetComponentInChildren<Char>();

      // Character materials
      CharacterMaterials.Add(hour1.gameObject.GetComponentInChildren<MeshRenderer>().material);
      CharacterMaterials.Add(hour2.gameObject.GetComponentInChildren<MeshRenderer>().material);
      CharacterMaterials.Add(colon.gameObject.GetComponentInChildren<MeshRenderer>().material);
      CharacterMaterials.Add(minute1.gameObject.GetComponentInChildren<MeshRenderer>().material);
      CharacterMaterials.Add(minute2.gameObject.GetComponentInChildren<MeshRenderer>().material);

      // Overall Renderers
      foreach (var r in GetComponentsInChildren<MeshRenderer>()) Renderers.Add(r);
    }

    protected override void Segment()
    {
      base.Segment();

      // Frame time is subtracted on each Segment, and the clock refreshes when it reaches zero or
      // below.
      timeleft -= Time.deltaTime;

      if (timeleft <= 0.0)
      {
        System.DateTime theTime = System.DateTime.Now;
        int theHour = theTime.Hour;

        // Hours 12 to 23 drop by 12, and then 0 becomes 12; for example 0 becomes 12, 12 stays 12
        // and 15 becomes 3.
        if (theHour > 11)
        {
          theHour -= 12;
        }

        if (theHour == 0)
        {
          theHour = 12;
        }

        string theHourStr = string.Format("{0:D2}", theHour);
        string theMinStr = string.Format("{0:D2}", theTime.Minute);

        // A leading zero is blanked; 3:07 gives "03" and "07", shown as space, "3", "0", "7".
        hour1.Icon = theHourStr.Substring(0, 1) == "0" ? "Space" : theHourStr.Substring(0, 1);
        hour2.Icon = theHourStr.Substring(1, 1);
        minute1.Icon = theMinStr.Substring(0, 1);
        minute2.Icon = theMinStr.Substring(1, 1);

        // Resets to the full interval rather than adding to the leftover, so small frame-time
        // overshoots are dropped.
        timeleft = updateInterval;
      }
    }
  }
}
