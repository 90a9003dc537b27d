/*
 * Holds each frame's input state. KeyCode values double as indexes into VDraw.keys, and VDraw is
 * laid out sequentially so a host can marshal it. UpdateInput keeps the last two snapshots, so
 * GetKeyDown and GetKeyUp report the change between two consecutive updates. InitInput has to run
 * first, because every array starts null. ToNativeKey turns a KeyCode into a Windows virtual-key
 * code.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace V
{
  /// <summary>
  /// Each key's value is its DirectInput scan code, the index of its byte in VDraw.keys.
  /// </summary>
  public enum KeyCode
  {
    None = 0,
    Escape = 0x01,
    Alpha1 = 0x02, Alpha2 = 0x03, Alpha3 = 0x04, Alpha4 = 0x05, Alpha5 = 0x06,
    Alpha6 = 0x07, Alpha7 = 0x08, Alpha8 = 0x09, Alpha9 = 0x0A, Alpha0 = 0x0B,
    Minus = 0x0C, Equals = 0x0D, Backspace = 0x0E, Tab = 0x0F,
    Q = 0x10, W = 0x11, E = 0x12, R = 0x13, T = 0x14, Y = 0x15, U = 0x16, I = 0x17, O = 0x18, P = 0x19,
    LeftBracket = 0x1A, RightBracket = 0x1B, Return = 0x1C, LeftControl = 0x1D,
    A = 0x1E, S = 0x1F, D = 0x20, F = 0x21, G = 0x22, H = 0x23, J = 0x24, K = 0x25, L = 0x26,
    Semicolon = 0x27, Quote = 0x28, BackQuote = 0x29, LeftShift = 0x2A, Backslash = 0x2B,
    Z = 0x2C, X = 0x2D, C = 0x2E, V = 0x2F, B = 0x30, N = 0x31, M = 0x32,
    Comma = 0x33, Period = 0x34, Slash = 0x35, RightShift = 0x36, LeftAlt = 0x38, Space = 0x39,
    CapsLock = 0x3A, F1 = 0x3B, Underscore = 0x93, KeypadEnter = 0x9C, RightControl = 0x9D,
    RightAlt = 0xB8, Home = 0xC7, UpArrow = 0xC8, PageUp = 0xC9, LeftArrow = 0xCB, RightArrow = 0xCD,
    End = 0xCF, DownArrow = 0xD0, PageDown = 0xD1, Insert = 0xD2, Delete = 0xD3
  }

  /// <summary>
  /// What the host passes for each draw: which eye, whether tracking is fresh, and that frame's
  /// input. A key is down when the high bit of its byte is set.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct VDraw
  {
    /// <summary>
    /// U1 marshals each bool as a single byte, not the four-byte default.
    /// </summary>
    [MarshalAs(UnmanagedType.U1)] public bool eye;
    [MarshalAs(UnmanagedType.U1)] public bool freshTracking;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public byte[] keys;
    /// <summary>
    /// The size of 18 matches the count of Input.axisNames.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)] public float[] axes;
  }

  public static class Input
  {
    /// <summary>
    /// The position of each name here is the index of its value in VDraw.axes.
    /// </summary>
    public static readonly string[] axisNames =
    {
      "Horizontal", "Vertical", "AltHorizontal", "AltVertical", "DpadX", "DpadY", "Submit", "Cancel",
      "Alt1", "XButton", "LeftShoulder", "RightShoulder", "LeftTrigger", "RightTrigger",
      "LeftIndexTrigger", "RightIndexTrigger", "LeftGripTrigger", "RightGripTrigger"
    };

    /// <summary>
    /// Only keys whose names can't give their code are listed. Letters and digits are handled by
    /// name in ToNativeKey. Minus and Underscore share 0xBD, and Return and KeypadEnter share 0x0D.
    /// </summary>
    private static readonly Dictionary<KeyCode, int> nativeKeys = new Dictionary<KeyCode, int>
    {
      { KeyCode.Escape, 0x1B }, { KeyCode.Minus, 0xBD }, { KeyCode.Underscore, 0xBD }, { KeyCode.Equals, 0xBB },
      { KeyCode.Backspace, 0x08 }, { KeyCode.Tab, 0x09 }, { KeyCode.LeftBracket, 0xDB }, { KeyCode.RightBracket, 0xDD },
      { KeyCode.Return, 0x0D }, { KeyCode.KeypadEnter, 0x0D }, { KeyCode.LeftControl, 0xA2 }, { KeyCode.RightControl, 0xA3 },
      { KeyCode.Semicolon, 0xBA }, { KeyCode.Quote, 0xDE }, { KeyCode.BackQuote, 0xC0 }, { KeyCode.LeftShift, 0xA0 },
      { KeyCode.RightShift, 0xA1 }, { KeyCode.Backslash, 0xDC }, { KeyCode.Comma, 0xBC }, { KeyCode.Period, 0xBE },
      { KeyCode.Slash, 0xBF }, { KeyCode.LeftAlt, 0xA4 }, { KeyCode.RightAlt, 0xA5 }, { KeyCode.Space, 0x20 },
      { KeyCode.CapsLock, 0x14 }, { KeyCode.F1, 0x70 }, { KeyCode.Home, 0x24 }, { KeyCode.End, 0x23 },
      { KeyCode.PageUp, 0x21 }, { KeyCode.PageDown, 0x22 }, { KeyCode.LeftArrow, 0x25 }, { KeyCode.UpArrow, 0x26 },
      { KeyCode.RightArrow, 0x27 }, { KeyCode.DownArrow, 0x28 }, { KeyCode.Insert, 0x2D }, { KeyCode.Delete, 0x2E }
    };

    private static byte[] keys;
    private static byte[] previousKeys;
    private static float[] axes;

    public static void InitInput()
    {
      keys = new byte[256];
      previousKeys = new byte[256];
      axes = new float[axisNames.Length];
    }

    /// <summary>
    /// Takes a frame's input; GetKeyDown and GetKeyUp tell the edges since the last call.
    /// </summary>
    public static void UpdateInput(VDraw draw)
    {
      // The old array is kept by reference and is not copied, so it stays the frame before.
      previousKeys = keys;
      // Cloning keeps this snapshot separate from a draw.keys array the caller reuses. If keys is
      // null, every key counts as up.
      keys = draw.keys != null ? (byte[])draw.keys.Clone() : new byte[256];
      // If axes is null, the previous frame's axis values stay.
      if (draw.axes != null) axes = (float[])draw.axes.Clone();
    }

    public static bool GetKey(KeyCode key)
    {
      // Only the high bit counts. A byte of 0x80 is down, and 0x7F is up.
      return (keys[KeyCodeToD_Index(key)] & 0x80) != 0;
    }

    public static bool GetKeyDown(KeyCode key)
    {
      return GetKey(key) && (previousKeys[KeyCodeToD_Index(key)] & 0x80) == 0;
    }

    public static bool GetKeyUp(KeyCode key)
    {
      return !GetKey(key) && (previousKeys[KeyCodeToD_Index(key)] & 0x80) != 0;
    }

    public static float GetAxis(string name)
    {
      // An unknown name makes IndexOf return -1, and indexing with it throws.
      return axes[Array.IndexOf(axisNames, name)];
    }

    public static int KeyCodeToD_Index(KeyCode key)
    {
      // The enum value is already the scan code.
      return (int)key;
    }

    /// <summary>
    /// The Windows virtual-key code of a key.
    /// </summary>
    public static int ToNativeKey(KeyCode key)
    {
      string name = key.ToString();
      // A one-letter name is its own code. For example, Q gives 'Q', which is 81.
      if (name.Length == 1) return name[0];
      // Alpha7 gives name[5], which is '7', or 55.
      if (name.StartsWith("Alpha")) return name[5];
      // Keys not in the table, such as None, give 0.
      return nativeKeys.TryGetValue(key, out int code) ? code : 0;
    }
  }
}
