/*
 * Saves a GameObject hierarchy to JSON and rebuilds one from it, using Newtonsoft's streaming
 * reader and writer. WriteTo writes each object's name, then one JSON object per component holding
 * its full type name and either transform fields or a SceneObject's own data, then its children,
 * recursively. ReadFrom reverses this: ReadGameObject walks the tokens, sets the name, rebuilds
 * the transform, adds a renderer or reflected components, and creates and parents children before
 * recursing into them. One reader is shared by every nested call, so each method must stop exactly
 * at the end of what it consumed.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace V {
  public class SystemController : MonoBehaviour {
    public SystemController(GameObject g) : base(g) { }

    /// <summary>
    /// Throws if the file is missing before opening it; the first Read consumes the root
    /// StartObject, so ReadGameObject starts inside the root object.
    /// </summary>
    public void ReadFrom(string filename)
    {
      Debug.Log("readfrom");
      if (!File.Exists(filename)) {
        throw new FileNotFoundException();
      }
      using (StreamReader file = new StreamReader(filename))
      {
        JsonReader reader = new JsonTextReader(file);
        reader.Read();

        ReadGameObject(reader, gameObject);
      }
    }

    /// <summary>
    /// Expects the reader just past this object's StartObject and reads until its EndObject; the
    /// inner loops consume nested arrays and objects, so the EndObject seen at the bottom belongs
    /// to this object.
    /// </summary>
    public void ReadGameObject(JsonReader reader, GameObject gameObject) {
      while (reader.Read()) {
        if (reader.TokenType == JsonToken.PropertyName) {
          if (reader.Value.Equals("name")) {
            reader.Read();
            gameObject.name = (string)reader.Value;
          }
          else if (reader.Value.Equals("components")) {

            // Skips the array start and the first component's StartObject so the loop below begins
            // on that component's properties.
            reader.Read(); // [
            reader.Read(); // {
            while (reader.Read())
            {
              // Each "type" property starts one component; other tokens, including each
              // component's EndObject, are passed over until the array ends.
              if (reader.TokenType == JsonToken.PropertyName && reader.Value.Equals("type")) {
                reader.Read();

                // Engine type names are mapped into the V namespace, so "UnityEngine.Transform"
                // becomes "V.Transform"; a name such as "UnityEngine.BoxCollider" becomes
                // "V.BoxCollider", matches neither branch, and adds nothing.
                if (((string)reader.Value).StartsWith("UnityEngine") || reader.Value.Equals("V.Transform") || reader.Value.Equals("V.MeshRenderer"))
                {
                  string typeName = ((string)reader.Value).Replace("UnityEngine", "V");
                  if (typeName == "V.Transform")
                  {
                    // The existing transform is filled in, not a new component; ReadTransform
                    // returns on the component's EndObject.
                    ReadTransform(reader, gameObject.transform);
                  }

                  else if(typeName == "V.MeshRenderer")
                  {
                    // The renderer is set up from fixed values only: white with alpha 0, the
                    // "whiteSquare" texture and the "quad" mesh; nothing else is read from the
                    // file for it.
                    MeshRenderer meshRenderer = gameObject.AddComponent<MeshRenderer>();

                    // HACK
                    meshRenderer.material = new Material(Shader.Find("Default"));
                    meshRenderer.material.color = new Color(1, 1, 1, 0.0f);
                    meshRenderer.material.mainTexture = Texture2D.textures["whiteSquare"];
                    meshRenderer.mesh = Mesh.meshes["quad"];
                  }
                }
                else
                {
                  // A SaveController entry is skipped, so a loaded hierarchy never gets one.
                  if (!reader.Value.Equals("V.SaveController"))
                  {
                    // Type.GetType needs a name resolvable from this assembly; a component of
                    // an unknown type is skipped.
                    Type type = Type.GetType((string)reader.Value);
                    Component component = type == null ? null : gameObject.AddComponent(type);
                    // IsSubclassOf is false for SceneObject itself, so only derived types get
                    // FromJson; FromJson reads from the current position, and it must leave the
                    // reader in step with this loop.
                    if (component != null && component.GetType().IsSubclassOf(typeof(SceneObject))) {
                      ((SceneObject)component).FromJson(reader);
                    }
                  }
                }
              }
              // End of the components array; control returns to the property loop of this object.
              if (reader.TokenType == JsonToken.EndArray)
              {
                break;
              }
            }
          }
          else if (reader.Value.Equals("children"))
          {
            // Skips the StartArray; after each Read below the reader sits on a child's
            // StartObject, which is what ReadGameObject expects.
            reader.Read(); // [
            
            while (reader.Read())
            {
              if (reader.TokenType == JsonToken.EndArray) { break; }

              GameObject child = new GameObject();
              // Parenting before reading keeps the local transform values from the file relative
              // to this parent, since worldPositionStays is false.
              child.transform.SetParent(gameObject.transform, false);
              ReadGameObject(reader, child);
            }  
          }
        }
        if (reader.TokenType == JsonToken.EndObject) {
          return;
        }
      }
    }

    /// <summary>
    /// Reads position, rotation and scale into zeroed values, so a missing key stays 0: a scale
    /// holding only "x": 2 yields (2, 0, 0). Convert.ToSingle is used because the reader yields
    /// Double or Int64 for JSON numbers.
    /// </summary>
    public void ReadTransform(JsonReader reader, Transform transform)
    {
      while (reader.Read())
      {
        // This EndObject closes the transform component, since each sub-object's own EndObject is
        // consumed by its inner loop.
        if (reader.TokenType == JsonToken.EndObject)
        {
          break;
        }
        if (reader.TokenType == JsonToken.PropertyName)
        {
          if (reader.Value.Equals("position"))
          {
            Vector3 position = new Vector3();
            while (reader.Read())
            {
              if (reader.TokenType == JsonToken.EndObject)
              {
                break;
              }
              if (reader.TokenType == JsonToken.PropertyName)
              {
                if (reader.Value.Equals("x"))
                {
                  reader.Read();
                  position.x = Convert.ToSingle(reader.Value);
                }
                else if (reader.Value.Equals("y"))
                {
                  reader.Read();
                  position.y = Convert.ToSingle(reader.Value);
                }
                else if (reader.Value.Equals("z"))
                {
                  reader.Read();
                  position.z = Convert.ToSingle(reader.Value);
                }
              }
            }
            transform.localPosition = position;
          }
          else if (reader.Value.Equals("rotation"))
          {
            // Starts from all zeros, not identity, so a rotation without a "w" key keeps w at 0.
            Quaternion rotation = new Quaternion();
            while (reader.Read())
            {
              if (reader.TokenType == JsonToken.EndObject)
              {
                break;
              }
              if (reader.TokenType == JsonToken.PropertyName)
              {
                if (reader.Value.Equals("w"))
                {
                  reader.Read();
                  rotation.w = Convert.ToSingle(reader.Value);
                }
                else if (reader.Value.Equals("x"))
                {
                  reader.Read();
                  rotation.x = Convert.ToSingle(reader.Value);
                }
                else if (reader.Value.Equals("y"))
                {
                  reader.Read();
                  rotation.y = Convert.ToSingle(reader.Value);
                }
                else if (reader.Value.Equals("z"))
                {
                  reader.Read();
                  rotation.z = Convert.ToSingle(reader.Value);
                }
              }
            }
            transform.localRotation = rotation;
          }
          else if (reader.Value.Equals("scale"))
          {
            Vector3 scale = new Vector3();
            while (reader.Read())
            {
              if (reader.TokenType == JsonToken.EndObject)
              {
                break;
              }
              if (reader.TokenType == JsonToken.PropertyName)
              {
                if (reader.Value.Equals("x"))
                {
                  reader.Read();
                  scale.x = Convert.ToSingle(reader.Value);
                }
                else if (reader.Value.Equals("y"))
                {
                  reader.Read();
                  scale.y = Convert.ToSingle(reader.Value);
                }
                else if (reader.Value.Equals("z"))
                {
                  reader.Read();
                  scale.z = Convert.ToSingle(reader.Value);
                }
              }
            }
            transform.localScale = scale;
          }
        }
      }
    }

    /// <summary>
    /// The StreamWriter creates or overwrites the file; disposing both writers at the end of the
    /// using block flushes the output.
    /// </summary>
    public void WriteTo(string filename) {
      using (StreamWriter file = new StreamWriter(filename))
      using (JsonWriter writer = new JsonTextWriter(file))
      {
        writer.Formatting = Formatting.Indented;
        WriteGameObject(writer, gameObject);
      }
    }

    /// <summary>
    /// Writes one object per GameObject; "components" and "children" are left out when empty, which
    /// the reader accepts because it dispatches by property name.
    /// </summary>
    public void WriteGameObject(JsonWriter writer, GameObject gameObject) {
      writer.WriteStartObject();
      
      // NAME
      writer.WritePropertyName("name");
      writer.WriteValue(gameObject.name);

      Component[] components = gameObject.GetComponents<Component>();

      // COMPONENTS
      if (components.Length > 0) {
        writer.WritePropertyName("components");
        writer.WriteStartArray();

        // {} PER COMPONENT
        foreach (Component c in components) {
          writer.WriteStartObject();
          writer.WritePropertyName("type");
          // The full type name is what the reader matches on, for example "V.Transform", or a name
          // later passed to Type.GetType.
          writer.WriteValue(c.GetType().FullName);

          // HACK FOR TRANSFORM
          if (c.GetType() == typeof(Transform)) {
            // Only an exact Transform gets its fields written; any other component that is not a
            // SceneObject gets only its "type".
            WriteTransform(writer, c as Transform);
          }

          // BASECOMPONENT
          if (typeof(SceneObject).IsAssignableFrom(c.GetType())) {
            ((SceneObject)c).toJson(writer);
          }
          writer.WriteEndObject();
        }
        writer.WriteEndArray();
      }

      // CHILDREN
      if (gameObject.transform.childCount > 0) {
        writer.WritePropertyName("children");
        writer.WriteStartArray();
        // Children are written depth-first in the order the transform enumerates them, and are
        // read back and parented in that same order.
        foreach(Transform child in gameObject.transform) {
          WriteGameObject(writer, child.gameObject);
        }
        writer.WriteEndArray();
      }

      writer.WriteEndObject();
    }
    
    /// <summary>
    /// Writes local values, matching the local setters used in ReadTransform; the reader matches
    /// keys by name, so key order within each sub-object does not matter.
    /// </summary>
    public void WriteTransform(JsonWriter writer, Transform transform) {
      writer.WritePropertyName("position");
      writer.WriteStartObject();
      writer.WritePropertyName("x");
      writer.WriteValue(transform.localPosition.x);
      writer.WritePropertyName("y");
      writer.WriteValue(transform.localPosition.y);
      writer.WritePropertyName("z");
      writer.WriteValue(transform.localPosition.z);
      writer.WriteEndObject();

      writer.WritePropertyName("rotation");
      writer.WriteStartObject();
      writer.WritePropertyName("w");
      writer.WriteValue(transform.localRotation.w);
      writer.WritePropertyName("x");
      writer.WriteValue(transform.localRotation.x);
      writer.WritePropertyName("y");
      writer.WriteValue(transform.localRotation.y);
      writer.WritePropertyName("z");
      writer.WriteValue(transform.localRotation.z);
      writer.WriteEndObject();

      writer.WritePropertyName("scale");
      writer.WriteStartObject();
      writer.WritePropertyName("x");
      writer.WriteValue(transform.localScale.x);
      writer.WritePropertyName("y");
      writer.WriteValue(transform.localScale.y);
      writer.WritePropertyName("z");
      writer.WriteValue(transform.localScale.z);
      writer.WriteEndObject();
    }
  }
}
