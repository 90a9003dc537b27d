/*
 * A three-float vector with arithmetic, length, normalization, dot product, distance and angle. ==
 * counts vectors as equal when they are within 1e-5 of each other, while Equals and GetHashCode
 * compare exactly, so vectors that are == may not be Equals and may hash differently.
 */
using System;

namespace V
{
  public struct Vector3
  {
    public float x;
    public float y;
    public float z;

    public Vector3(float x, float y, float z)
    {
      this.x = x;
      this.y = y;
      this.z = z;
    }

    public static Vector3 zero    { get { return new Vector3(0, 0, 0); } }
    public static Vector3 forward { get { return new Vector3(0, 0, 1); } }
    public static Vector3 right   { get { return new Vector3(1, 0, 0); } }

    public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }

    public Vector3 normalized
    {
      get
      {
        float m = magnitude;
        // A length at or below 1e-5 gives zero instead of dividing by a tiny number, so
        // normalizing the zero vector gives zero.
        return m > 1e-5f ? this * (1 / m) : zero;
      }
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
    public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
    public static Vector3 operator *(float d, Vector3 a) { return a * d; }

    /// <summary>
    /// Equal when closer than 1e-5, so rounding noise does not count as a change.
    /// </summary>
    public static bool operator ==(Vector3 a, Vector3 b) { return (a - b).magnitude < 1e-5f; }
    public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }

    /// <summary>
    /// An exact per-component test, unlike the tolerant ==.
    /// </summary>
    public override bool Equals(object other) { return other is Vector3 v && x == v.x && y == v.y && z == v.z; }
    public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2); }

    /// <summary>
    /// A per-axis product, which Transform uses to combine scales.
    /// </summary>
    public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }

    public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }

    public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }

    /// <summary>
    /// The unsigned angle between two directions, in degrees.
    /// </summary>
    public static float Angle(Vector3 from, Vector3 to)
    {
      float denominator = from.magnitude * to.magnitude;
      // If either vector has near-zero length, the angle is 0 degrees instead of a division by
      // zero.
      if (denominator < 1e-15f) return 0;
      // The cosine is clamped to [-1, 1] because rounding can push it just outside, where Acos
      // gives NaN. For example, (1, 0, 0) and (0, 1, 0) give a dot of 0 and an angle of 90
      // degrees.
      return (float)(Math.Acos(Mathf.Clamp(Dot(from, to) / denominator, -1, 1)) * 180 / Math.PI);
    }

    public override string ToString() { return "(" + x + ", " + y + ", " + z + ")"; }
  }
}
