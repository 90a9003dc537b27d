/*
 * Builds a parent–child hierarchy from local position, rotation and scale. World values are
 * recomputed on every read by walking up the parents, and the world setters convert values back
 * into the parent's space. Enumerating a transform yields its direct children from a snapshot.
 * Scale combines per axis without regard to rotation.
 */
using System.Collections;
using System.Collections.Generic;

namespace V
{
  public class Transform : Component, IEnumerable
  {
    private Transform m_parent;
    /// <summary>
    /// Only SetParent keeps this list in step with m_parent, and the parent setter goes through
    /// SetParent too.
    /// </summary>
    private readonly List<Transform> children = new List<Transform>();

    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = new Vector3(1, 1, 1);

    public Transform(GameObject g) : base(g) { }

    public Transform parent
    {
      get { return m_parent; }
      set { SetParent(value); }
    }

    public int childCount { get { return children.Count; } }

    public IEnumerator GetEnumerator()
    {
      // Returns a copy, so calling SetParent on a child during a foreach does not change the list
      // being enumerated.
      return children.ToArray().GetEnumerator();
    }

    public void SetParent(Transform newParent, bool worldPositionStays = true)
    {
      // World values must be read before unlinking, because afterwards position and rotation would
      // be computed against the new parent.
      Vector3 worldPosition = position;
      Quaternion worldRotation = rotation;
      Vector3 worldScale = lossyScale;
      if (m_parent != null) m_parent.children.Remove(this);
      m_parent = newParent;
      if (m_parent != null) m_parent.children.Add(this);
      // When worldPositionStays is false the local values stay as they are, so the object moves
      // with its new parent.
      if (!worldPositionStays) return;
      position = worldPosition;
      rotation = worldRotation;
      Vector3 parentScale = m_parent == null ? new Vector3(1, 1, 1) : m_parent.lossyScale;
      // Divides the old world scale by the new parent's scale; for example, world scale 2 under a
      // parent of scale 4 gives local scale 0.5. A zero parent axis gives infinity or NaN.
      localScale = new Vector3(worldScale.x / parentScale.x, worldScale.y / parentScale.y, worldScale.z / parentScale.z);
    }

    private Vector3 lossyScale
    {
      get { return m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale); }
    }

    public Vector3 position
    {
      get { return m_parent == null ? localPosition : m_parent.TransformPoint(localPosition); }
      set { localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
    }

    public Quaternion rotation
    {
      // World rotation is the parent's rotation times the local one, so the local turn applies
      // inside the parent's frame.
      get { return m_parent == null ? localRotation : m_parent.rotation * localRotation; }
      set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
    }

    public Vector3 localEulerAngles
    {
      get { return localRotation.eulerAngles; }
      set { localRotation = Quaternion.Euler(value.x, value.y, value.z); }
    }

    public Vector3 TransformPoint(Vector3 point)
    {
      // Scales, then rotates, then translates in this transform's frame, and passes the result up
      // to the parent. For example, with localPosition (1, 0, 0), scale 2 and no rotation, the
      // point (1, 0, 0) becomes (3, 0, 0).
      Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
      return m_parent == null ? local : m_parent.TransformPoint(local);
    }

    private Vector3 InverseTransformPoint(Vector3 point)
    {
      // Reverses TransformPoint: undoes the parents first, then removes translation, rotation and
      // scale in that order. A zero local scale axis divides by zero.
      if (m_parent != null) point = m_parent.InverseTransformPoint(point);
      Vector3 unrotated = Quaternion.Inverse(localRotation) * (point - localPosition);
      return new Vector3(unrotated.x / localScale.x, unrotated.y / localScale.y, unrotated.z / localScale.z);
    }
  }
}
