/*
 * Modifiers turn a progress amount into a value and push it into a Property. Mode chooses whether
 * that value replaces Value, is accumulated into it or is reduced from it. The property type
 * decides what accumulating means: FloatProperty adds and ScaleProperty multiplies. Transitions
 * pass amounts from 0 to 1, while WavePhase passes elapsed time multiplied by Speed.
 */
namespace V
{
  public abstract class Modifier
  {
    #region Public Data Types

    public enum Mode
    {
      ABSOLUTE    = 0,
      ADDITIVE    = 1,
      SUBTRACTIVE = 2
    }

    #endregion

    #region Public Data

    public Mode mode;

    #endregion

    public abstract void Apply(float amount);
  }

  public abstract class Modifier<T> : Modifier
  {
    #region Public Data

    public Property<T> Property;

    public float start;
    public float finish;

    #endregion
  }

  public class LinearModifier : Modifier<float>
  {
    public override void Apply(float amount)
    {
      if (mode == Mode.ABSOLUTE)
        Property.SetValue(Mathf.Lerp(start, finish, amount));
      else if (mode == Mode.ADDITIVE)
        Property.AccumValue(Mathf.Lerp(start, finish, amount));
      else if (mode == Mode.SUBTRACTIVE)
        Property.ReduceValue(Mathf.Lerp(start, finish, amount));
    }
  }

  public class SmoothStepModifier : Modifier<float>
  {
    public override void Apply(float amount)
    {
      if (mode == Mode.ABSOLUTE)
        Property.SetValue(Mathf.SmoothStep(start, finish, amount));
      else if (mode == Mode.ADDITIVE)
        Property.AccumValue(Mathf.SmoothStep(start, finish, amount));
      else if (mode == Mode.SUBTRACTIVE)
        Property.ReduceValue(Mathf.SmoothStep(start, finish, amount));
    }
  }

  public class SineModifier : Modifier<float>
  {
    public override void Apply(float amount)
    {
      // Ignores start and finish and uses |sin(amount)|, which stays between 0 and 1 and repeats
      // every π. For example, amount π/2 gives 1.
      if (mode == Mode.ABSOLUTE)
        Property.SetValue(Mathf.Abs(Mathf.Sin(amount)));
      else if (mode == Mode.ADDITIVE)
        Property.AccumValue(Mathf.Abs(Mathf.Sin(amount)));
      else if (mode == Mode.SUBTRACTIVE)
        Property.ReduceValue(Mathf.Abs(Mathf.Sin(amount)));
    }
  }
}
