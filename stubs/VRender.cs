// Stand-in for the native renderer and tracking device, which are not rebuilt here. It makes
// plain resource objects, takes the poses the host sets, and draws to the console: whenever the
// set of renderers it would draw changes, or the texture of a drawn one, it prints that change as
// one line. The web texture is named after the frame it holds: "web 1", "web 2", ...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace V
{
  public class VRender
  {
    public static VRender singleton;

    public bool visible = true;
    public Vector3 headPosition;
    public Quaternion headRotation = Quaternion.identity;
    public Vector3 leftHandPosition;
    public Quaternion leftHandRotation = Quaternion.identity;
    public Vector3 rightHandPosition;
    public Quaternion rightHandRotation = Quaternion.identity;
    public readonly Dictionary<Texture2D, byte[]> webPixels = new Dictionary<Texture2D, byte[]>();

    private Dictionary<Renderer, string> drawn = new Dictionary<Renderer, string>();
    private int webFrames;

    public VRender(IntPtr context, IntPtr session, string resourcePath)
    {
      singleton = this;
    }

    public void Setup() { }

    public Shader CreateShader(string file) { return new Shader(); }

    public Mesh CreatePrimitiveMesh(int kind) { return new Mesh(); }

    public Texture2D CreateTextureFromFile(string path)
    {
      return new Texture2D { name = Path.GetFileNameWithoutExtension(path.Replace('\\', '/')) };
    }

    public Texture2D CreateTextureDDS(string path) { return CreateTextureFromFile(path); }

    public Texture2D CreateWebTexture(int width, int height)
    {
      var texture = new Texture2D { name = "web" };
      webPixels[texture] = new byte[width * height * 4];
      return texture;
    }

    public void CopyWebTexture(Texture2D texture, IntPtr pixels, int width, int height, int stride)
    {
      var copy = new byte[stride * height];
      Marshal.Copy(pixels, copy, 0, copy.Length);
      webPixels[texture] = copy;
      texture.name = "web " + ++webFrames;
    }

    public void DrawEye(VDraw draw)
    {
      var now = Renderer.all.Where(r => visible && r.enabled && r.gameObject.activeInHierarchy
        && r.sharedMaterial != null && r.sharedMaterial.color.a > 0).ToDictionary(r => r, Describe);
      var changes = string.Concat(now.Where(d => !drawn.ContainsKey(d.Key)).Select(d => " +" + d.Value))
        + string.Concat(now.Where(d => drawn.ContainsKey(d.Key) && drawn[d.Key] != d.Value).Select(d => " ~" + d.Value))
        + string.Concat(drawn.Where(d => !now.ContainsKey(d.Key)).Select(d => " -" + d.Value));
      drawn = now;
      if (changes.Length > 0) Console.WriteLine("VRender:" + changes);
    }

    private static string Describe(Renderer renderer)
    {
      string path = renderer.name;
      for (var t = renderer.transform.parent; t != null; t = t.parent) path = t.name + "/" + path;
      var texture = renderer.sharedMaterial.mainTexture;
      return path + "[" + (texture == null ? "" : texture.name) + "]";
    }
  }
}
