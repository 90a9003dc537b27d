namespace V
{
  /// <summary>
  /// Property Class
  /// A property represent a value that is interpolated by some modifiers.  Given a start end and some number of
  /// modifiers, we can apply different interpolation opperations to the start and end of a transition. The 
  /// interpolation can take any number of forms.
  /// </summary>
  public class Property
  {
    public virtual void Initialize()
    { }

    public virtual void Express()
    { }
  }

  /// <summary>
  /// Property Class
  /// A property represent a value that is interpolated by some modifiers.  Given a start end and some number of
  /// modifiers, we can apply different interpolation opperations to the start and end of a transition. The 
  /// interpolation can take any number of forms.
  /// </summary>
  /// <typeparam name="T"></typeparam>
  public abstract class Property<T> : Property
  {
    #region Public Data Types

    /// <summary>
    /// Reads the value the property starts from before any modifiers run.
    /// </summary>
    public delegate T baseValue();
    /// <summary>
    /// Pushes the blended value onto the live object.
    /// </summary>
    public delegate void liveValue(T value);

    #endregion

    public T                Value;

    public baseValue        GetBaseValue;
    public liveValue        SetLiveValue;

    /// <summary>
    /// Folds a modifier's output into Value; each subclass decides whether this adds or multiplies.
    /// </summary>
    public abstract void AccumValue(T value);
    public abstract void ReduceValue(T value);

    public virtual T GetValue()
    {
      return Value;
    }

    public virtual void SetValue(T value)
    {
      Value = value;
    }

    /// <summary>
    /// Resets Value to its base every pass, so modifiers of one pass never pile on top of those of
    /// the last one.
    /// </summary>
    public override void Initialize()
    {
      Value = GetBaseValue();
    }

    public override void Express()
    {
      // Both delegates must be set before Initialize and Express are called, or these calls throw.
      SetLiveValue(Value);
    }
  }

  /// <summary>
  /// Scale class
  /// </summary>
  public class ScaleProperty : Property<float>
  {
    /// <summary>
    /// Scaling stacks by multiplying, so an additive modifier from 1 to 1.25 turns a base of 2 into
    /// 2.5.
    /// </summary>
    public override void AccumValue(float value)
    {
      Value *= value;
    }

    public override void ReduceValue(float value)
    {
      // A reduce value of zero gives infinity or NaN here.
      Value /= value;
    }
  }


  /// <summary>
  /// Float class
  /// </summary>
  public class FloatProperty : Property<float>
  {
    public override void AccumValue(float value)
    {
      // Offsets stack by adding, so two modifiers adding 0.35 and 0.65 to a base of 0 give 1.
      Value += value;
    }

    public override void ReduceValue(float value)
    {
      Value -= value;
    }
  }
}
