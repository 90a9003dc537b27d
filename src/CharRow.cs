/*
 * Shows up to 40 characters on a row of preset Char slots named "Pos (0)" to "Pos (39)", with a
 * cursor placed after the last one. Setting Text truncates it and calls Refresh, which turns on
 * and fills one slot per character, turns off the rest and moves the cursor.
 */
using System;
using V;

namespace V
{
  public class CharRow : SceneObject
  {
    // Static Constants
    private static int NUM_CHARS = 40;

    // Protected Instance Members
    protected Char[] chars;
    protected GameObject Cursor;

    // Private instance members
    private string text = "";

    // Property Accessors
    public string Text
    {
      get
      {
        return text;
      }

      set
      {
        if (value == null)
        {
          text = "";
        }
        else if (value.Length <= NUM_CHARS)
        {
          text = value;
        }
        else if (value.Length > NUM_CHARS)
        {
          // For example, a 45-character value keeps only its first 40 characters.
          text = value.Substring(0, NUM_CHARS);
        }

        Refresh();
      }
    }

    // Constructors
    public CharRow(GameObject g) : base(g) {}

    // Commands
    public void Clear()
    {
      for (int i = 0; i < text.Length; i++)
      {
        chars[i].Character = " ";
      }

      // Clear blanks the used slots and resets the cursor without calling Refresh, so the slots
      // stay active showing spaces.
      Cursor.transform.localPosition = new Vector3(-0.5f, 0f, 0f);
      text = "";
    }

    public void Backspace()
    {
      if (Text.Length > 0)
      {
        Text = Text.Substring(0, (text.Length - 1));
        // After the setter's Refresh, text.Length is the index of the removed character, so that
        // slot is also blanked.
        chars[text.Length].Character = " ";
      }
    }

    public void Refresh()
    {
      int i;

      for (i = 0; i < text.Length; i++)
      {
        chars[i].gameObject.SetActive(true);
        chars[i].Character = text.Substring(i, 1);
      }

      for (; i < NUM_CHARS; i++)
      {
        chars[i].gameObject.SetActive(false);
      }

      // The cursor sits one unit per character past -0.5; with "abc" it lands at x = 2.5.
      Cursor.transform.localPosition = new Vector3(-0.5f + text.Length, 0f, 0f);
    }

    protected override void Construct()
    {
      chars = new Char[NUM_CHARS];

      for (int i = 0; i < NUM_CHARS; i++)
      {
        GameObject ChildGO = FindChild(gameObject, "Pos (" + i + ")");
        chars[i] = ChildGO.GetComponentInChildren<Char>();
      }

      // Found by name across the whole scene, not among this row's children.
      Cursor = GameObject.Find("Cursor");
    }
  }
}
