/*
 * Game objects hold lists of components. Each GameObject registers in a static list when it is
 * constructed and builds its own Transform, and each Component adds itself to its object's list
 * from its constructor. Components must therefore be made through AddComponent or a constructor
 * that takes the owning object. Every lookup is a linear scan of these lists in insertion order.
 * MonoBehaviours also join VEngineCommon.behaviors, which VEngineCommon.Update walks each frame,
 * and they share one static coroutine list that StepCoroutines advances.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace V
{
  public class Object
  {
    public virtual string name { get; set; }

    /// <summary>
    /// If nothing matches, the null from the Type overload passes through both casts and is
    /// returned.
    /// </summary>
    public static T FindObjectOfType<T>() where T : class
    {
      return (T)(object)FindObjectOfType(typeof(T));
    }

    /// <summary>
    /// Searches every component of every live GameObject, active or not, in creation order.
    /// </summary>
    public static T[] FindObjectsOfType<T>() where T : class
    {
      var found = new List<T>();
      foreach (var g in GameObject.all)
        foreach (var c in g.components)
          if (c is T t) found.Add(t);
      return found.ToArray();
    }

    public static Object FindObjectOfType(Type type)
    {
      foreach (var g in GameObject.all)
        foreach (var c in g.components)
          if (type.IsInstanceOfType(c)) return c;
      return null;
    }
  }

  public class GameObject : Object
  {
    /// <summary>
    /// Holds every GameObject ever constructed, in construction order, and the Find methods scan
    /// it.
    /// </summary>
    internal static readonly List<GameObject> all = new List<GameObject>();
    /// <summary>
    /// The Component constructor fills this list, so the Transform made in the GameObject
    /// constructor is first.
    /// </summary>
    internal readonly List<Component> components = new List<Component>();

    private bool activeSelf = true;

    public Transform transform { get; }

    public GameObject()
    {
      name = "GameObject";
      all.Add(this);
      transform = new Transform(this);
    }

    public bool activeInHierarchy
    {
      // Walks up the parents: an object is active only if its own flag and each ancestor's flag
      // are set. Deactivating a parent therefore hides its children without changing their flags.
      get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
    }

    public void SetActive(bool value)
    {
      // Only this object's own flag changes; no callback runs and the children keep their flags.
      activeSelf = value;
    }

    public static GameObject Find(string name)
    {
      // Returns the first object in creation order with exactly that name, active or not, or null.
      return all.Find(g => g.name == name);
    }

    public T AddComponent<T>() where T : Component
    {
      return (T)AddComponent(typeof(T));
    }

    public Component AddComponent(Type type)
    {
      // Calls the type's constructor that takes the owning GameObject, and that constructor
      // attaches the component. A type without such a constructor makes Activator throw
      // MissingMethodException.
      return (Component)Activator.CreateInstance(type, this);
    }

    public T GetComponent<T>() where T : class
    {
      foreach (var c in components)
        if (c is T t) return t;
      return null;
    }

    public T[] GetComponents<T>() where T : class
    {
      var found = new List<T>();
      foreach (var c in components)
        if (c is T t) found.Add(t);
      return found.ToArray();
    }

    /// <summary>
    /// Self first, then the children depth-first in sibling order, whether active or not.
    /// </summary>
    public T GetComponentInChildren<T>() where T : class
    {
      var found = GetComponent<T>();
      if (found != null) return found;
      foreach (Transform child in transform)
      {
        found = child.gameObject.GetComponentInChildren<T>();
        if (found != null) return found;
      }
      return null;
    }

    public T[] GetComponentsInChildren<T>() where T : class
    {
      // Own components come first, then each child's subtree in sibling order, giving a
      // depth-first pre-order over the hierarchy.
      var found = new List<T>(GetComponents<T>());
      foreach (Transform child in transform) found.AddRange(child.gameObject.GetComponentsInChildren<T>());
      return found.ToArray();
    }
  }

  public class Component : Object
  {
    public GameObject gameObject { get; }

    public Component(GameObject g)
    {
      // Because registration runs in the base constructor, the component is in the list before any
      // derived constructor body runs.
      gameObject = g;
      g.components.Add(this);
    }

    public Transform transform { get { return gameObject.transform; } }

    public override string name
    {
      // A component's name is its object's name, so renaming any component renames the object and
      // every component on it.
      get { return gameObject.name; }
      set { gameObject.name = value; }
    }

    public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
    public T[] GetComponents<T>() where T : class { return gameObject.GetComponents<T>(); }
    public T GetComponentInChildren<T>() where T : class { return gameObject.GetComponentInChildren<T>(); }
    public T[] GetComponentsInChildren<T>() where T : class { return gameObject.GetComponentsInChildren<T>(); }
  }

  public class Behaviour : Component
  {
    /// <summary>
    /// VEngineCommon.Update skips the Update of a disabled behaviour, but coroutines it started
    /// keep stepping.
    /// </summary>
    public bool enabled = true;

    public Behaviour(GameObject g) : base(g) { }
  }

  public class MonoBehaviour : Behaviour
  {
    /// <summary>
    /// This list is shared by all behaviours, so a coroutine is not tied to the behaviour that
    /// started it and does not stop when that behaviour is disabled.
    /// </summary>
    private static readonly List<IEnumerator> coroutines = new List<IEnumerator>();

    public MonoBehaviour(GameObject g) : base(g)
    {
      // Construction alone puts the behaviour on the per-frame update list.
      VEngineCommon.behaviors.Add(this);
    }

    public virtual void Awake() { }
    public virtual void Start() { }
    public virtual void Update() { }

    /// <summary>
    /// Runs the routine up to its first yield now, then one step a frame.
    /// </summary>
    public void StartCoroutine(IEnumerator routine)
    {
      // A routine that finishes before its first yield is never stored. The yielded value is never
      // read, so every yield waits exactly one step.
      if (routine.MoveNext()) coroutines.Add(routine);
    }

    internal static void StepCoroutines()
    {
      // Iterating a copy lets finished routines be removed during the loop. A coroutine started
      // during this pass has already run its first step and next advances on the following call.
      foreach (var routine in coroutines.ToArray())
        if (!routine.MoveNext()) coroutines.Remove(routine);
    }
  }
}
