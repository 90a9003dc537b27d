/*
 * Checks the core scene types on their own, without running frames through the engine: transform
 * parent chains and reparenting, Euler angles and angles in degrees, the order of component
 * lookups, per-renderer material copies, coroutine steps per update, and key edges between input
 * updates. Test parallelization is turned off for the whole assembly, since every test class works
 * on the same static scene and input state. Marker serves both as a component to look up and as a
 * coroutine whose steps can be counted.
 */
using System.Collections;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace V.Tests
{
  public class Marker : MonoBehaviour
  {
    public int steps;

    public Marker(GameObject g) : base(g) { }

    /// <summary>
    /// Never finishes by itself; each resumption adds one to steps and yields null, so steps equals
    /// the number of times the coroutine has been advanced.
    /// </summary>
    public IEnumerator Count()
    {
      while (true)
      {
        steps++;
        yield return null;
      }
    }
  }

  public class EngineCoreTests
  {
    private static void Near(Vector3 expected, Vector3 actual)
    {
      // The 1e-4 tolerance absorbs float rounding from rotations such as 90 degrees, which do not
      // come out exact.
      Assert.True(Vector3.Distance(expected, actual) < 1e-4f, "expected " + expected + " but was " + actual);
    }

    private static GameObject Child(GameObject parent, string name)
    {
      var g = new GameObject { name = name };
      // Passing false keeps the local pose as given instead of keeping the world pose.
      g.transform.SetParent(parent.transform, false);
      return g;
    }

    [Fact]
    public void WorldPoseFollowsTheParentChain()
    {
      var root = new GameObject();
      root.transform.localPosition = new Vector3(1, 0, 0);
      root.transform.localRotation = Quaternion.AngleAxis(90, new Vector3(0, 1, 0));
      root.transform.localScale = new Vector3(2, 2, 2);
      var child = Child(root, "child");
      child.transform.localPosition = new Vector3(0, 0, 1);

      // Child local (0, 0, 1) is scaled by 2 to (0, 0, 2), turned 90 degrees about Y to (2, 0, 0),
      // then moved by the root's (1, 0, 0) to (3, 0, 0).
      Near(new Vector3(3, 0, 0), child.transform.position);
      Near(new Vector3(3, 0, 0), root.transform.TransformPoint(new Vector3(0, 0, 1)));
      Assert.True(child.transform.rotation == root.transform.rotation);

      // The reverse path: (1, 4, 0) minus (1, 0, 0) is (0, 4, 0), which the Y turn leaves alone,
      // divided by scale 2 gives local (0, 2, 0).
      child.transform.position = new Vector3(1, 4, 0);
      Near(new Vector3(0, 2, 0), child.transform.localPosition);
      child.transform.rotation = Quaternion.identity;
      Assert.True(root.transform.rotation * child.transform.localRotation == Quaternion.identity);
    }

    [Fact]
    public void ReparentingKeepsTheWorldPoseOnlyWhenAsked()
    {
      var parent = new GameObject();
      parent.transform.localPosition = new Vector3(0, 5, 0);
      parent.transform.localRotation = Quaternion.AngleAxis(90, new Vector3(0, 0, 1));
      var kept = new GameObject();
      kept.transform.localPosition = new Vector3(1, 1, 1);
      var moved = new GameObject();
      moved.transform.localPosition = new Vector3(1, 1, 1);

      // Assigning parent keeps the world pose, while SetParent with false keeps the local one.
      kept.transform.parent = parent.transform;
      moved.transform.SetParent(parent.transform, false);

      Near(new Vector3(1, 1, 1), kept.transform.position);
      Assert.True(kept.transform.rotation == Quaternion.identity);
      Near(new Vector3(1, 1, 1), moved.transform.localPosition);
      // Local (1, 1, 1) turned 90 degrees about Z becomes (-1, 1, 1), plus the parent's (0, 5, 0)
      // gives (-1, 6, 1).
      Near(new Vector3(-1, 6, 1), moved.transform.position);
      Assert.Equal(2, parent.transform.childCount);
    }

    [Fact]
    public void EulerAnglesGoToARotationAndBack()
    {
      var q = Quaternion.Euler(30, 60, 10);
      Near(new Vector3(30, 60, 10), q.eulerAngles);
      Near(new Vector3(0, 0, 1), Quaternion.Euler(0, 90, 0) * new Vector3(-1, 0, 0));
      Near(new Vector3(0, -1, 0), Quaternion.Euler(90, 0, 0) * new Vector3(0, 0, 1));
      // -10 degrees comes back as 350, since eulerAngles gives each angle in the 0 to 360 range.
      Near(new Vector3(350, 0, 0), Quaternion.Euler(-10, 0, 0).eulerAngles);

      var t = new GameObject().transform;
      t.localEulerAngles = new Vector3(0, 45, 0);
      Near(new Vector3(0, 45, 0), t.localEulerAngles);
    }

    [Fact]
    public void AnglesAreInDegrees()
    {
      Assert.Equal(90, Quaternion.Angle(Quaternion.identity, Quaternion.AngleAxis(90, new Vector3(1, 0, 0))), 3);
      // A quaternion with w = -1 is the same rotation as identity, so the angle between them is 0.
      Assert.Equal(0, Quaternion.Angle(Quaternion.identity, new Quaternion(0, 0, 0, -1)));
      Assert.Equal(90, Vector3.Angle(Vector3.forward, Vector3.right), 3);
      Assert.Equal(180, Vector3.Angle(Vector3.forward, -Vector3.forward), 3);
      // A zero vector gives an angle of 0 rather than failing.
      Assert.Equal(0, Vector3.Angle(Vector3.zero, Vector3.right));
    }

    [Fact]
    public void LookupsGoSelfFirstThenDepthFirstAndReachInactiveObjects()
    {
      var root = new GameObject { name = "lookup-root" };
      var first = Child(root, "first");
      var deep = Child(first, "deep");
      var second = Child(root, "second");
      var inSecond = second.AddComponent<Marker>();
      var inDeep = deep.AddComponent<Marker>();
      // Deactivating the root makes the whole tree inactive; the lookups below must still find
      // components in it.
      root.SetActive(false);

      // Depth-first: deep, under first, is found before the marker on second.
      Assert.Same(inDeep, root.GetComponentInChildren<Marker>());
      Assert.Equal(new[] { inDeep, inSecond }, root.GetComponentsInChildren<Marker>());
      var onRoot = root.AddComponent<Marker>();
      // A component on the object itself comes before any child's.
      Assert.Same(onRoot, root.GetComponentInChildren<Marker>());
      Assert.Same(root, GameObject.Find("lookup-root"));
      Assert.Contains(inDeep, Object.FindObjectsOfType<Marker>());
      Assert.False(deep.activeInHierarchy);
      root.SetActive(true);
      Assert.True(deep.activeInHierarchy);
    }

    [Fact]
    public void ReadingMaterialGivesEachRendererItsOwnCopy()
    {
      // renderQueue 3000 on the shared material shows whether copies carry it over.
      var shared = new Material((Shader)null) { renderQueue = 3000 };
      var a = new GameObject().AddComponent<MeshRenderer>();
      var b = new GameObject().AddComponent<MeshRenderer>();
      a.material = shared;
      b.material = shared;

      // Reading a.material clones shared for a alone; b's copy keeps full alpha and the queue.
      a.material.color = new Color(1, 0, 0, 0.5f);

      Assert.Same(a.material, a.material);
      Assert.NotSame(shared, a.material);
      Assert.Equal(1f, b.material.color.a);
      Assert.Equal(3000, b.material.renderQueue);
    }

    [Fact]
    public void ACoroutineAdvancesOneStepAFrame()
    {
      var marker = new GameObject().AddComponent<Marker>();
      // StartCoroutine runs the first step at once, so steps is 1; each VEngineCommon.Update then
      // advances one step, giving 1 + 2 = 3.
      marker.StartCoroutine(marker.Count());
      Assert.Equal(1, marker.steps);
      VEngineCommon.Update();
      VEngineCommon.Update();
      Assert.Equal(3, marker.steps);
    }

    [Fact]
    public void KeyEdgesLastBetweenTwoInputUpdates()
    {
      Input.InitInput();
      var keys = new byte[256];
      keys[Input.KeyCodeToD_Index(KeyCode.A)] = 0x80;
      // 0x80 marks a key as held in the byte array indexed by KeyCodeToD_Index, as Engine.Frame
      // fills it.
      Input.UpdateInput(new VDraw { keys = keys });
      Assert.True(Input.GetKeyDown(KeyCode.A) && Input.GetKey(KeyCode.A));
      // Same keys again: GetKeyDown holds only for the update in which the key went down.
      Input.UpdateInput(new VDraw { keys = keys });
      Assert.False(Input.GetKeyDown(KeyCode.A));
      Assert.True(Input.GetKey(KeyCode.A));
      // Released: GetKeyUp holds for this one update and GetKey no longer does.
      Input.UpdateInput(new VDraw { keys = new byte[256] });
      Assert.True(Input.GetKeyUp(KeyCode.A));
      Assert.False(Input.GetKey(KeyCode.A));
      Assert.Equal(0x41, Input.ToNativeKey(KeyCode.A));
      Assert.Equal(0x0D, Input.ToNativeKey(KeyCode.Return));
    }
  }
}
