// The native host's part, in short: builds the engine, starts the browser stand-in, and draws
// frames at about 90 a second, each one draw with eye false and one with eye true. Input comes as
// typed lines, each applied to the next frame: key NAME..., axis NAME VALUE, head X Y Z W,
// headpos X Y Z, hand left|right X Y Z, wait N, quit. End of input also quits.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace V
{
  public static class Host
  {
    [DllImport("VHook.dll")]
    private static extern void SetTrackingState(float x, float y, float z, float w);

    public static void Main()
    {
      string modulePath = Path.GetDirectoryName(typeof(VEngine).Assembly.Location);
      var engine = new VEngine(IntPtr.Zero, IntPtr.Zero, modulePath);
      string browser = Path.Combine(modulePath, "Browser.exe");
      string pid = Process.GetCurrentProcess().Id.ToString();
      if (Type.GetType("Mono.Runtime") != null) Process.Start("mono", "\"" + browser + "\" " + pid);
      else Process.Start(browser, pid);

      var lines = new BlockingCollection<string>();
      new Thread(() =>
      {
        string line;
        while ((line = Console.ReadLine()) != null) lines.Add(line);
        lines.CompleteAdding();
      }) { IsBackground = true }.Start();

      var draw = new VDraw { keys = new byte[256], axes = new float[Input.axisNames.Length] };
      IntPtr info = Marshal.AllocHGlobal(Marshal.SizeOf<VDraw>());
      var clock = Stopwatch.StartNew();
      int wait = 0;
      for (long frame = 0; ; frame++)
      {
        draw.keys = new byte[256];
        if (wait > 0) wait--;
        else if (lines.TryTake(out string line)) wait = Apply(line, ref draw);
        else if (lines.IsCompleted) break;

        draw.eye = false;
        Marshal.StructureToPtr(draw, info, false);
        engine.Draw(info);
        draw.eye = true;
        Marshal.StructureToPtr(draw, info, false);
        engine.Draw(info);

        int sleep = (int)(frame * 1000 / 90 - clock.ElapsedMilliseconds);
        if (sleep > 0) Thread.Sleep(sleep);
      }
      Environment.Exit(0);
    }

    /// <summary>
    /// Applies one line to the coming frame and gives the frames to wait after it.
    /// </summary>
    private static int Apply(string line, ref VDraw draw)
    {
      string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      if (words.Length == 0) return 0;
      float[] values = words.Skip(1).Select(w => float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0).ToArray();
      VRender render = VRender.singleton;
      switch (words[0])
      {
        case "key":
          foreach (string name in words.Skip(1)) draw.keys[Input.KeyCodeToD_Index((KeyCode)Enum.Parse(typeof(KeyCode), name))] = 0x80;
          break;
        case "axis":
          draw.axes[Array.IndexOf(Input.axisNames, words[1])] = values[1];
          break;
        case "head":
          render.headRotation = new Quaternion(values[0], values[1], values[2], values[3]);
          SetTrackingState(values[0], values[1], values[2], values[3]);
          break;
        case "headpos":
          render.headPosition = new Vector3(values[0], values[1], values[2]);
          break;
        case "hand":
          if (words[1] == "left") render.leftHandPosition = new Vector3(values[1], values[2], values[3]);
          else render.rightHandPosition = new Vector3(values[1], values[2], values[3]);
          break;
        case "wait":
          return (int)values[0];
        case "quit":
          Environment.Exit(0);
          break;
      }
      return 0;
    }
  }
}
