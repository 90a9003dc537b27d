/*
 * Phases apply modifiers while a State rests in BEING or NONBEING. They receive each frame's time
 * through Apply, and an AnimatedState calls Enter once a transition hands over to them.
 */
using System.Collections.Generic;

namespace V
{
  public abstract class Phase
  {
    #region Public Data

    public List<Modifier> Modifiers;

    #endregion

    public abstract void Apply(float time);
    public virtual void Enter() { }
    public virtual void Leave() { }
  }

  public class WavePhase : Phase
  {
    #region Private Data

    private float progress;

    #endregion

    #region Public Data

    public float Speed = 1;

    #endregion

    public override void Apply(float time)
    {
      // progress keeps growing until Enter resets it to 0.
      progress += time;
      foreach (var modifier in Modifiers) modifier.Apply(progress * Speed);
    }

    public override void Enter()
    {
      progress = 0;
    }
  }

  public class TransitionBoundryPhase : Phase
  {
    public enum BoundryType
    {
      START = 0,
      END   = 1
    }

    public BoundryType Boundry;
    public Transition Transition;

    /// <summary>
    /// Ignores time and reapplies the linked transition's modifiers at amount 0 or 1 on each call,
    /// holding that transition's start or end pose.
    /// </summary>
    public override void Apply(float time)
    {
      foreach (var modifier in Transition.Modifiers) 
        modifier.Apply(Boundry == BoundryType.START ? 0 : 1);
    }
  }
}
