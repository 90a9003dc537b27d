/*
 * Each ImpulseType instance is one event channel: Reactions attach to its fire event, and Impulses
 * raise it through Invoke. The class holds no data, so channels are told apart only by object
 * identity. Any code holding the same instance talks on the same channel. Conditions such as App's
 * depend on reaching the same static field. These fields are not readonly, and reassigning one
 * would leave existing subscribers on the old instance.
 */
namespace V
{
  public class ImpulseType
  {
    #region Public Data Types

    public delegate void invoke(Impulse impulse, ImpulseDetails details);

    #endregion

    #region Public Constant Static Impulse Types

    public static ImpulseType LeftTriggerDown   = new ImpulseType();
    public static ImpulseType LeftTrigger       = new ImpulseType();
    public static ImpulseType LeftTriggerUp     = new ImpulseType();
    public static ImpulseType LeftMove          = new ImpulseType();
    public static ImpulseType LeftProximity     = new ImpulseType();

    public static ImpulseType RightTriggerDown  = new ImpulseType();
    public static ImpulseType RightTrigger      = new ImpulseType();
    public static ImpulseType RightTriggerUp    = new ImpulseType();
    public static ImpulseType RightMove         = new ImpulseType();

    public static ImpulseType FocusOn           = new ImpulseType();
    public static ImpulseType FocusOff          = new ImpulseType();
    public static ImpulseType ActiveOn          = new ImpulseType();
    public static ImpulseType ActiveOff         = new ImpulseType();
    public static ImpulseType EnableOn          = new ImpulseType();
    public static ImpulseType EnableOff         = new ImpulseType();
    public static ImpulseType Select            = new ImpulseType();
    public static ImpulseType DeSelect          = new ImpulseType();
    public static ImpulseType GazeOn            = new ImpulseType();
    public static ImpulseType GazeOff           = new ImpulseType();
    public static ImpulseType Show              = new ImpulseType();
    public static ImpulseType Hide              = new ImpulseType();
    /// <summary>
    /// Every State raises this channel when its Status actually changes, so reactions on it must
    /// filter by details.State.
    /// </summary>
    public static ImpulseType StateChange       = new ImpulseType();

    public static ImpulseType DirectionalLeft   = new ImpulseType();
    public static ImpulseType DirectionalRight  = new ImpulseType();
    public static ImpulseType DirectionalUp     = new ImpulseType();
    public static ImpulseType DirectionalDown   = new ImpulseType();

    public static ImpulseType MoveHorizontal    = new ImpulseType();
    public static ImpulseType MoveVertical      = new ImpulseType();

    public static ImpulseType Enter             = new ImpulseType();
    public static ImpulseType Cancel            = new ImpulseType();

    public static ImpulseType PrimaryStick      = new ImpulseType();
    public static ImpulseType SecondaryStick    = new ImpulseType();

    public static ImpulseType Submit            = new ImpulseType();

    public static ImpulseType DragStart         = new ImpulseType();
    public static ImpulseType DragStop          = new ImpulseType();

    public static ImpulseType Freeze            = new ImpulseType();

    public static ImpulseType Initialize        = new ImpulseType();

    #endregion

    /// <summary>
    /// Handlers run in the order they were subscribed.
    /// </summary>
    public event invoke fire;

    public void Invoke(Impulse impulse, ImpulseDetails details)
    {
      // With no subscribers, Invoke does nothing.
      if (fire != null) fire(impulse, details);
    }
  }
}
