using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using SharedMemory;
using VShared;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace V.Tests
{
  /// <summary>
  /// Starts the one engine a process can have, from the shared scene, and plays the host and the
  /// browser around it: frames with their input, and the browser's ends of the buffers.
  /// </summary>
  public static class Engine
  {
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "vengine-tests-" + Process.GetCurrentProcess().Id);
    public static readonly VEngine Instance;
    public static readonly CircularBuffer FromEngine;
    public static readonly CircularBuffer ToEngine;
    public static readonly BufferReadWrite Image;

    private static VDraw draw = new VDraw { keys = new byte[256], axes = new float[Input.axisNames.Length] };
    private static readonly IntPtr info = Marshal.AllocHGlobal(Marshal.SizeOf<VDraw>());

    static Engine()
    {
      WebRequest.RegisterPrefix("https://app.diagnostics.example", new Posted());
      string repo = Path.GetDirectoryName(Path.GetDirectoryName(typeof(Engine).Assembly.Location));
      foreach (string file in Directory.GetFiles(Path.Combine(repo, "resources"), "*", SearchOption.AllDirectories))
      {
        string copy = Path.Combine(Root, "resources", file.Substring(repo.Length + "/resources/".Length));
        Directory.CreateDirectory(Path.GetDirectoryName(copy));
        File.Copy(file, copy, true);
      }
      File.Copy(Path.Combine(repo, "..", "shared", "scene", "v-system.json"), Path.Combine(Root, "resources", "v-system.json"), true);
      File.WriteAllText(Path.Combine(Root, "v-user-bookmarks.json"),
        "[{\"index\":1,\"url\":\"http://example.org\",\"icon\":\"arrow\",\"title\":\"Ignored\"},{\"index\":4,\"url\":\"http://user.example\",\"icon\":\"arrow\",\"title\":\"Mine\"}]");
      File.WriteAllText(Path.Combine(Root, "userInfo"), "customer-7");
      Directory.CreateDirectory(Path.Combine(Root, "bin"));
      string pid = Process.GetCurrentProcess().Id.ToString();
      FromEngine = new CircularBuffer(Constants.INJECTEE_BUFFER_PREFIX + pid, Constants.CIRCULAR_BUFFER_NODE_COUNT, Constants.CIRCULAR_BUFFER_NODE_SIZE);
      ToEngine = new CircularBuffer(Constants.INJECTOR_BUFFER_PREFIX + pid, Constants.CIRCULAR_BUFFER_NODE_COUNT, Constants.CIRCULAR_BUFFER_NODE_SIZE);
      Image = new BufferReadWrite(Constants.IMAGE_BUFFER_PREFIX + "0", 16 + 1200 * 1200 * 4);
      Instance = new VEngine(IntPtr.Zero, IntPtr.Zero, Path.Combine(Root, "bin"));
      LookAway();
    }

    /// <summary>
    /// Turns the head down and away from the icon, so gaze takes no part.
    /// </summary>
    public static void LookAway()
    {
      VRender.singleton.headRotation = new Quaternion(0.26f, 0, 0, 0.966f);
    }

    public static void Frame(params KeyCode[] keys)
    {
      draw.keys = new byte[256];
      foreach (var key in keys) draw.keys[Input.KeyCodeToD_Index(key)] = 0x80;
      foreach (bool eye in new[] { false, true })
      {
        draw.eye = eye;
        Marshal.StructureToPtr(draw, info, false);
        Instance.Draw(info);
      }
      Thread.Sleep(5);
    }

    /// <summary>
    /// Holds keys for one frame; what they do happens in the frame after.
    /// </summary>
    public static void Press(params KeyCode[] keys)
    {
      Frame(keys);
      Frame();
    }

    public static void Axis(string name, float value)
    {
      draw.axes[Array.IndexOf(Input.axisNames, name)] = value;
    }

    /// <summary>
    /// Pushes an axis fully for two frames and lets it go again.
    /// </summary>
    public static void Push(string name, float value = 1)
    {
      Axis(name, value);
      Frame();
      Frame();
      Axis(name, 0);
      Frame();
      Frame();
    }

    public static void Run(double seconds)
    {
      var watch = Stopwatch.StartNew();
      while (watch.Elapsed.TotalSeconds < seconds) Frame();
    }

    /// <summary>
    /// Runs frames until the condition holds, or fails after the time given.
    /// </summary>
    public static void RunUntil(Func<bool> condition, double seconds = 10)
    {
      var watch = Stopwatch.StartNew();
      while (!condition())
      {
        if (watch.Elapsed.TotalSeconds > seconds) throw new XunitException("condition not met in " + seconds + " s");
        Frame();
      }
    }

    /// <summary>
    /// Everything the engine has sent the browser since the last call.
    /// </summary>
    public static List<IPCMessage> Sent()
    {
      var sent = new List<IPCMessage>();
      IPCMessage message = null;
      while (FromEngine.Read(ptr => IPCMessage.FromIntPtr(ptr, ref message), 0) > 0) sent.Add(message);
      return sent;
    }

    public static List<string> SentStrings()
    {
      return Sent().OfType<IPCMessageString>().Select(m => m.message).ToList();
    }

    /// <summary>
    /// Answers as the browser and runs frames until the engine's reader has handed it on.
    /// </summary>
    public static void Answer(string text)
    {
      ToEngine.Write(new IPCMessageString(text).ToIntPtr, 0);
      Run(0.3);
    }

    public static T Find<T>(string name = null) where T : class
    {
      return name == null ? Object.FindObjectOfType<T>() : GameObject.Find(name).GetComponent<T>();
    }

    public static bool Visible(SceneObject sceneObject)
    {
      return sceneObject.GetState(SceneObject.StateType.VISIBLE).IsOn();
    }
  }

  /// <summary>
  /// Runs a class's tests in the order of their names, since they share one running engine.
  /// </summary>
  public class ByName : ITestCaseOrderer
  {
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
    {
      return testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
    }
  }
}
