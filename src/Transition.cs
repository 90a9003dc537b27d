/*
 * Transitions blend a state's modifiers over time. TemporalTransition applies its own modifiers at
 * fraction progress/duration. TemporalTransitionReversal applies a source transition's modifiers
 * at one minus that fraction, so a single modifier list serves both directions. Apply returns
 * overtime for the caller to pass on, and Pickup starts one transition where another was
 * interrupted.
 */
using System.Collections.Generic;

namespace V
{
  public abstract class Transition
  {
    #region Public Data

    public List<Modifier> Modifiers;

    #endregion

    public abstract float Apply(float time);
    public abstract void Begin();
    public abstract void End();
    public abstract void Pickup(Transition previous);
  }

  public class TemporalTransition : Transition
  {
    #region Public Data

    public float duration;
    public float progress;

    #endregion

    public override float Apply(float time)
    {
      progress += time;

      // On the frame that crosses the end, no modifiers are applied here, and the state's next
      // phase covers that frame instead.
      if (progress < duration)
        foreach (var modifier in Modifiers) 
          modifier.Apply(progress / duration);      

      return progress - duration; // overtime for this frame
    }

    public override void Begin()
    {
      progress = 0;
    }

    /// <summary>
    /// Both transitions must be TemporalTransitions, or the casts throw. For example, a previous
    /// progress of 0.05 out of 0.2 s is 25% done, so with duration 0.2 progress becomes (1 − 0.25)
    /// × 0.2 = 0.15.
    /// </summary>
    public override void Pickup(Transition previous)
    {
      // Carries the fraction done, so the blend goes back from where the previous one was.
      progress = (1.0f - ((TemporalTransition)previous).progress / ((TemporalTransition)previous).duration) * duration;
    }

    public override void End()
    {

    }
  }

  public class TemporalTransitionReversal : TemporalTransition
  {
    public Transition Source;

    public override float Apply(float time)
    {
      progress += time;

      if (progress < duration)
        foreach (var modifier in Source.Modifiers) 
          modifier.Apply(1.0f - (progress / duration));      

      return progress - duration; // overtime for this frame
    }

    public override void Begin()
    {
      // Copies the source's duration, so the reversal always lasts as long as the forward run.
      duration = ((TemporalTransition)Source).duration;
      progress = 0;
      base.Begin();
    }

    public override void Pickup(Transition previous)
    {
      // duration is copied first because the progress formula uses it. For example, with Becoming
      // 25% done, Ceasing starts at 0.15 of 0.2 and applies amount 1 − 0.75 = 0.25, the same pose.
      duration = ((TemporalTransition)Source).duration;
      progress = (1.0f - ((TemporalTransition)previous).progress / ((TemporalTransition)previous).duration) * duration;
      base.Pickup(previous);
    }

    public override void End()
    {
      base.End();
    }
  }
}
