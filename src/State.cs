/*
 * A State tracks one on/off condition through four statuses. Whenever Status actually changes, it
 * issues a StateChange impulse carrying the state and both statuses. StaticState switches
 * instantly between NONBEING and BEING. AnimatedState passes through BECOMING and CEASING. Its
 * Assess, given elapsed time, advances the running transition and hands the leftover time to the
 * resting phase. The impulse runs its reactions synchronously inside the Status setter, so a
 * reaction can move the same state again before the setter's caller continues.
 */
namespace V
{
  public abstract class State
  {
    #region Private Data

    private Impulse stateChangeImpulse = new Impulse(ImpulseType.StateChange);

    #endregion

    #region Public Data Types

    public enum StatusType
    {
      NONBEING = 0,
      BECOMING = 1,
      BEING    = 2,
      CEASING  = 3
    }

    #endregion

    public string name;

    public Phase NonBeing;
    public Phase Being;

    private StatusType status;
    public StatusType Status
    {
      get { return status; }
      set
      {
        var previous = status;
        status = value;
        // Setting the current status again issues nothing.
        if (status != previous) stateChangeImpulse.Issue(new ImpulseDetails { State = this, FromState = previous, ToState = status });
      }
    }

    public bool IsOn()
    {
      return status == StatusType.BECOMING || status == StatusType.BEING;
    }

    public bool IsOff()
    {
      return status == StatusType.CEASING || status == StatusType.NONBEING;
    }

    public override string ToString()
    {
      return name;
    }

    public abstract void Become();
    public abstract void Cease();
    public abstract void Reset();

    public abstract void Assess(float time);
  }

  public class StaticState : State
  {
    public override void Become()
    {
      Status = StatusType.BEING;
    }

    public override void Cease()
    {
      Status = StatusType.NONBEING;
    }

    public override void Reset()
    {
      Status = StatusType.NONBEING;
    }

    public override void Assess(float time)
    {
      switch (Status)
      {
        case StatusType.NONBEING: 
          if (NonBeing != null) NonBeing.Apply(time); 
        break;
        case StatusType.BEING:    
          if (Being    != null) Being.Apply(time);    
        break;
      }
    }
  }

  public class AnimatedState : State
  {
    #region Public Data

    public Transition Becoming;
    public Transition Ceasing;

    #endregion

    /// <summary>
    /// Become has no effect while BECOMING or BEING. From CEASING, Pickup starts the becoming
    /// transition at the matching point, so the pose does not jump.
    /// </summary>
    public override void Become()
    {
      if (Status == StatusType.NONBEING)
      {
        if (Becoming != null)
        {
          // The transition is reset before Status changes, so it is already reset when any
          // StateChange reaction runs.
          Becoming.Begin();
          Status = StatusType.BECOMING;
        }
        else Status = StatusType.BEING;
      }
      else if (Status == StatusType.CEASING)
      {
        if (Becoming != null)
        {
          Becoming.Pickup(Ceasing);
          Status = StatusType.BECOMING;
        }
        else Status = StatusType.BEING;
      }
    }

    /// <summary>
    /// Mirror of Become: it has no effect when already CEASING or NONBEING.
    /// </summary>
    public override void Cease()
    {
      if (Status == StatusType.BEING)
      {
        if (Ceasing != null)
        {
          Ceasing.Begin();
          Status = StatusType.CEASING;
        }
        else Status = StatusType.NONBEING;
      }
      else if (Status == StatusType.BECOMING)
      {
        if (Ceasing != null)
        {
          Ceasing.Pickup(Becoming);
          Status = StatusType.CEASING;
        }
        else Status = StatusType.NONBEING;
      }
    }

    public override void Reset()
    {
      Status = StatusType.NONBEING;
    }

    public override void Assess(float time)
    {
      switch (Status)
      {
        case StatusType.NONBEING: 
          if (NonBeing != null) NonBeing.Apply(time); 
        break;

        case StatusType.BECOMING: 
          if (Becoming != null)
          {
            // Apply returns progress minus duration, which is negative while running. For example,
            // duration 0.2, progress 0.15 and a 0.08 frame give 0.03. The state becomes BEING and
            // Being receives the 0.03 left over.
            float overtime = Becoming.Apply(time);
            if (overtime >= 0) // become is overtime
            {
              // Setting BEING issues StateChange first. App's active reaction ceases the state at
              // this point, yet Being.Enter and Being.Apply below still run for this frame.
              Status = StatusType.BEING;
              if (Being != null)
              {
                Being.Enter();
                Being.Apply(overtime);
              }
            }
          } 
        break;
        
        case StatusType.BEING:    
          if (Being    != null) Being.Apply(time); 
        break;
        
        case StatusType.CEASING:  
          if (Ceasing  != null) 
          {
            float overtime = Ceasing.Apply(time);
            if (overtime >= 0) // cease is overtime
            {
              // Same hand-over as BECOMING: reaching NONBEING issues StateChange before NonBeing
              // is entered and given the leftover time.
              Status = StatusType.NONBEING;
              if (NonBeing != null) 
              {
                NonBeing.Enter();
                NonBeing.Apply(overtime);
              }
            }
          } 
        break;
      }
    }
  }
}
