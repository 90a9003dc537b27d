/*
 * A rotation quaternion with the Hamilton product, vector rotation, angle-axis and Euler
 * construction, and conversion back to Euler angles. Inverse returns the conjugate, and vector
 * rotation uses it, so these methods assume unit length; a non-unit quaternion also scales the
 * vectors it rotates. == compares rotations with a dot-product tolerance, while Equals and
 * GetHashCode compare the components exactly, so two values can be == yet not Equals.
 */
using System;

namespace V
{
  /// <summary>
  /// Euler angles are in degrees and applied in the order z, then x, then y.
  /// </summary>
  public struct Quaternion
  {
    public float x;
    public float y;
    public float z;
    public float w;

    public Quaternion(float x, float y, float z, float w)
    {
      this.x = x;
      this.y = y;
      this.z = z;
      this.w = w;
    }

    public static Quaternion identity { get { return new Quaternion(0, 0, 0, 1); } }

    /// <summary>
    /// In the Hamilton product, a * b applied to a vector turns it by b first and then by a.
    /// </summary>
    public static Quaternion operator *(Quaternion a, Quaternion b)
    {
      return new Quaternion(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    }

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
      // Rotates with the sandwich q v q⁻¹, where v is a pure quaternion with w zero. For example,
      // AngleAxis(90, (0, 1, 0)) maps (1, 0, 0) to (0, 0, -1).
      var r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
      return new Vector3(r.x, r.y, r.z);
    }

    /// <summary>
    /// Equal when they turn the same way, within rounding, whatever their sign.
    /// </summary>
    public static bool operator ==(Quaternion a, Quaternion b) { return Math.Abs(Dot(a, b)) > 0.999999f; }
    public static bool operator !=(Quaternion a, Quaternion b) { return !(a == b); }

    /// <summary>
    /// Compares the components exactly, so q and -q, which == treats as equal, differ here.
    /// </summary>
    public override bool Equals(object other) { return other is Quaternion q && x == q.x && y == q.y && z == q.z && w == q.w; }
    public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1); }

    public static float Dot(Quaternion a, Quaternion b) { return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w; }

    /// <summary>
    /// Returns the conjugate, which equals the inverse only for unit quaternions.
    /// </summary>
    public static Quaternion Inverse(Quaternion q) { return new Quaternion(-q.x, -q.y, -q.z, q.w); }

    /// <summary>
    /// The angle in degrees needed to turn one rotation into the other.
    /// </summary>
    public static float Angle(Quaternion a, Quaternion b)
    {
      // The absolute dot product is the cosine of half the turn, so q and -q give the same angle,
      // and the cap at 1 keeps Acos defined after rounding. For example, identity against
      // AngleAxis(90, axis) gives a dot of cos 45°, which is 90 degrees.
      float dot = Math.Min(Math.Abs(Dot(a, b)), 1);
      return dot > 0.999999f ? 0 : (float)(Math.Acos(dot) * 2 * 180 / Math.PI);
    }

    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
      // Converts to half the angle in radians (degrees × π / 360), because a quaternion stores the
      // sine and cosine of half the turn. A zero-length axis normalizes to zero, leaving only the
      // cosine in w.
      double half = angle * Math.PI / 360;
      Vector3 n = axis.normalized * (float)Math.Sin(half);
      return new Quaternion(n.x, n.y, n.z, (float)Math.Cos(half));
    }

    public static Quaternion Euler(float x, float y, float z)
    {
      // The right-hand factor applies first, so z turns first, then x, then y.
      return AngleAxis(y, new Vector3(0, 1, 0)) * AngleAxis(x, new Vector3(1, 0, 0)) * AngleAxis(z, new Vector3(0, 0, 1));
    }

    /// <summary>
    /// Each angle is given from 0 up to 360.
    /// </summary>
    public Vector3 eulerAngles
    {
      get
      {
        // m12 equals minus the sine of the x angle. When its magnitude reaches 1, x is ±90 degrees
        // and y and z turn about the same axis, so the else branch puts the whole turn into y and
        // sets z to 0.
        double m12 = 2 * (y * z - w * x);
        double ex, ey, ez;
        if (Math.Abs(m12) < 0.999999)
        {
          ex = Math.Asin(-m12);
          ey = Math.Atan2(2 * (x * z + w * y), 1 - 2 * (x * x + y * y));
          ez = Math.Atan2(2 * (x * y + w * z), 1 - 2 * (x * x + z * z));
        }
        else
        {
          ex = m12 < 0 ? Math.PI / 2 : -Math.PI / 2;
          ey = Math.Atan2(-2 * (x * z - w * y), 1 - 2 * (y * y + z * z));
          ez = 0;
        }
        return new Vector3(Degrees(ex), Degrees(ey), Degrees(ez));
      }
    }

    private static float Degrees(double radians)
    {
      // % keeps the sign of its left operand, so a negative result is lifted by 360; for example,
      // -90 becomes 270.
      double degrees = radians * 180 / Math.PI % 360;
      return (float)(degrees < 0 ? degrees + 360 : degrees);
    }

    public override string ToString() { return "(" + x + ", " + y + ", " + z + ", " + w + ")"; }
  }
}
