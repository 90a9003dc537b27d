/*
 * Float helpers for clamping and easing, an RGBA colour with a few named values, a stopwatch frame
 * clock and a console log. The clock needs Start before its first Update, because Update measures
 * from a stopwatch that only Start runs.
 */
using System;

namespace V
{
  public static class Mathf
  {
    public static float Clamp(float value, float min, float max)
    {
      // When min is above max, a value below min gives min and any other value gives max.
      return value < min ? min : value > max ? max : value;
    }

    /// <summary>
    /// t is held between 0 and 1.
    /// </summary>
    public static float Lerp(float a, float b, float t)
    {
      return a + (b - a) * Clamp(t, 0, 1);
    }

    public static float SmoothStep(float from, float to, float t)
    {
      t = Clamp(t, 0, 1);
      // This is the cubic ease 3t² − 2t³, which keeps 0 and 1 fixed with zero slope at both ends.
      // For example, from 10 to 20 at t 0.25 the weight is 0.15625 and the result is 11.5625.
      t = -2 * t * t * t + 3 * t * t;
      return to * t + from * (1 - t);
    }

    public static float Abs(float f) { return Math.Abs(f); }

    public static float Sin(float f) { return (float)Math.Sin(f); }
  }

  public struct Color
  {
    public float r;
    public float g;
    public float b;
    public float a;

    public Color(float r, float g, float b, float a)
    {
      this.r = r;
      this.g = g;
      this.b = b;
      this.a = a;
    }

    /// <summary>
    /// With three arguments the colour is fully opaque, alpha 1.
    /// </summary>
    public Color(float r, float g, float b) : this(r, g, b, 1) { }

    public static Color white  { get { return new Color(1, 1, 1); } }
    public static Color red    { get { return new Color(1, 0, 0); } }
    public static Color yellow { get { return new Color(1, 0.92f, 0.016f); } }
  }

  public static class Time
  {
    private static System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();

    public static float time;
    public static float deltaTime;

    public static void Start()
    {
      watch.Restart();
      time = 0;
      deltaTime = 0;
    }

    /// <summary>
    /// Called once a frame: deltaTime is the time since the last frame.
    /// </summary>
    public static void Update()
    {
      // The time is the stopwatch's seconds since Start, and deltaTime is the change since the
      // previous Update or Start, so two Updates 0.011 s apart give 0.011.
      float now = (float)watch.Elapsed.TotalSeconds;
      deltaTime = now - time;
      time = now;
    }
  }

  public static class Debug
  {
    public static void Log(object message)
    {
      Console.WriteLine(message);
    }
  }
}
