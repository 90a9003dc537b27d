/*
 * Holds the data for one input impulse: state objects, the input name, magnitude, timing, axis
 * values, a position and rotation, and a state with its from and to status.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Media.TextFormatting;
using VShared;

namespace V
{
  public struct ImpulseDetails
  {
    public object Visible;
    public object Focus;
    public object Active;
    public object Enable;
    public object Drag;
    public object Gaze;
    public string Input;
    public float Magnitude;
    public float DeltaTime;
    public float Horizontal;
    public float Vertical;
    public Vector3 Position;
    public Quaternion Rotation;
    public V.State State;
    public V.State.StatusType FromState;
    public V.State.StatusType ToState;
  }
}
