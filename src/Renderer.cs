/*
 * Holds renderers, materials, the name-keyed asset tables and the per-frame driver. Each Renderer
 * adds itself to a static list when constructed. A material is shared by reference until a
 * renderer's material getter gives that renderer a private copy. Shader.Find looks names up in its
 * table and gives null for an unknown name.
 */
using System.Collections.Generic;

namespace V
{
  public class Renderer : Component
  {
    internal static readonly List<Renderer> all = new List<Renderer>();

    /// <summary>
    /// Holds either a shared material or this renderer's own copy, and ownsMaterial tells which.
    /// </summary>
    internal Material sharedMaterial;
    private bool ownsMaterial;

    /// <summary>
    /// This flag is separate from Behaviour.enabled, because Renderer is not a Behaviour.
    /// </summary>
    public bool enabled = true;

    public Renderer(GameObject g) : base(g)
    {
      all.Add(this);
    }

    /// <summary>
    /// Reading gives this renderer its own copy, once, so changes touch only this renderer.
    /// </summary>
    public Material material
    {
      get
      {
        // A null material stays null and no copy is made, and after the first copy later reads
        // return that same copy. For example, if two renderers share one material, changing the
        // colour through one renderer's material leaves the other's colour unchanged.
        if (!ownsMaterial && sharedMaterial != null)
        {
          sharedMaterial = new Material(sharedMaterial);
          ownsMaterial = true;
        }
        return sharedMaterial;
      }
      set
      {
        // Setting the material makes it shared again, so the next read copies it once more.
        sharedMaterial = value;
        ownsMaterial = false;
      }
    }
  }

  public class MeshRenderer : Renderer
  {
    public Mesh mesh;

    public MeshRenderer(GameObject g) : base(g) { }
  }

  public class Material
  {
    public Shader shader;
    public Color color = Color.white;
    public Texture mainTexture;
    public int renderQueue = 2000;

    public Material(Shader shader)
    {
      this.shader = shader;
    }

    /// <summary>
    /// Copies the fields one by one; the shader and texture stay shared by reference.
    /// </summary>
    public Material(Material source)
    {
      shader = source.shader;
      color = source.color;
      mainTexture = source.mainTexture;
      renderQueue = source.renderQueue;
    }
  }

  public class Shader
  {
    public static Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

    public static Shader Find(string name)
    {
      return shaders.TryGetValue(name, out Shader shader) ? shader : null;
    }
  }

  public class Mesh
  {
    public static Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
  }

  public class Texture
  {
    public string name;
  }

  public class Texture2D : Texture
  {
    public static Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
  }

  public class AppSettings
  {
  }

  public static class VEngineCommon
  {
    public static List<MonoBehaviour> behaviors = new List<MonoBehaviour>();
    public static List<int> renderQueues = new List<int>();
    public static AppSettings currentApp;

    /// <summary>
    /// One frame: every enabled behaviour whose object is active in the hierarchy, then the
    /// coroutines.
    /// </summary>
    public static void Update()
    {
      // Iterating a copy lets an Update construct new MonoBehaviours without breaking the loop,
      // and those first update on the next frame. Coroutines step only after all updates.
      foreach (var behavior in behaviors.ToArray())
        if (behavior.enabled && behavior.gameObject.activeInHierarchy) behavior.Update();
      MonoBehaviour.StepCoroutines();
    }
  }
}
