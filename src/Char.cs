/*
 * Shows one glyph on a mesh by swapping its material's main texture. Textures come from a shared
 * table by name; unknown names fall back to the "Space" texture. Construct must take the material
 * before Init or either setter uses it.
 */
using System;
using System.Collections.Generic;
using V;

namespace V
{
  public class Char : SceneObject
  {
    // Character Key-like Static Members
    private static Dictionary<string, Texture2D> characterTextures = new Dictionary<string, Texture2D>();

    // Private Instance Members
    private string character;
    private Material material;

    // Public Instance Members
    public string initialCharacter;

    public string Character
    {
      set
      {
        // The texture changes only when Key.TextIcons maps the string; otherwise the old texture
        // stays but the new character is still stored.
        if (Key.TextIcons.ContainsKey(value)) material.mainTexture = GetTexture(Key.TextIcons[value]);
        this.character = value;
      }

      get
      {
        return character;
      }
    }

    public string Icon
    {
      set
      {
        material.mainTexture = GetTexture(value);
        // A direct icon replaces the stored character with "-".
        character = "-";
      }
    }

    public Char(GameObject g) : base(g) {}

    protected override void Construct()
    {
      material = GetComponent<MeshRenderer>().material;
    }

    protected override void Init()
    {
      // Init does not overwrite a character set before it ran; otherwise it uses initialCharacter,
      // or a space when that is null or empty.
      if (character == null)
      {
        if ((initialCharacter != null) && (initialCharacter.Length > 0))
        {
          Character = initialCharacter;
        }
        else
        {
          Character = " ";
        }
      }
    }

    public static Texture2D GetTexture(string name)
    {
      String theName = name;
      if (name == " ") theName = "Space";
      // This check uses the raw name, so " " and any name missing from the table both resolve to
      // "Space".
      if (!Texture2D.textures.ContainsKey(name)) theName = "Space";
      return Texture2D.textures[theName];
    }
  }
}
