/*
 * Reaction and Impulse are the two ends of the event system. A Reaction subscribes itself to one
 * ImpulseType when that property is set. An Impulse raises its type, which synchronously calls
 * every subscribed Reaction's evaluate with the impulse and its details. Both sides can filter:
 * the Impulse's condition is checked before anything fires, and each Reaction's condition before
 * its action runs.
 */
namespace V
{
  public class Reaction
  {
    #region Public Data Types and Access Properties

    public delegate void action(Impulse source, ImpulseDetails details);
    public delegate bool condition(ImpulseDetails details);

    private ImpulseType m_impulse;
    private condition m_condition;
    private action m_action;

    public ImpulseType ImpulseType
    {
      get { return m_impulse; }
      set
      {
        // Setting the type again adds a second subscription without removing the earlier one.
        m_impulse = value;
        m_impulse.fire += new ImpulseType.invoke(evaluate);
      }
    }

    public condition Condition
    {
      get { return m_condition; }
      set { m_condition = value; }
    }

    public action Action
    {
      get { return m_action; }
      set { m_action = value; }
    }

    #endregion

    public Reaction() { }

    /// <summary>
    /// This constructor does not subscribe, so ImpulseType must still be set for the reaction ever
    /// to run.
    /// </summary>
    public Reaction(condition p_condition, action p_action)
    {
      m_condition = p_condition;
      m_action = p_action;
    }

    public void evaluate(Impulse source, ImpulseDetails details)
    {
      // A null condition lets every impulse through. Action is called without a null check, so it
      // must be set.
      if (m_condition == null || m_condition(details)) m_action(source, details);
    }
  }

  public class Impulse
  {
    #region Public Data Types

    public delegate bool condition(ImpulseDetails details);

    private condition m_condition;

    #endregion

    public ImpulseType m_type;

    public Impulse(ImpulseType type)
    {
      m_type = type;
    }

    public Impulse(ImpulseType type, condition condition)
    {
      m_type = type;
      m_condition = condition;
    }

    public void Issue()
    {
      Issue(new ImpulseDetails());
    }

    /// <summary>
    /// Every subscribed reaction runs before Issue returns.
    /// </summary>
    public void Issue(ImpulseDetails details)
    {
      if (m_condition == null || m_condition(details)) m_type.Invoke(this, details);
    }
  }
}
