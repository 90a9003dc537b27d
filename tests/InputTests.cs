/*
 * Drives the browser pane's text input through whole engine frames: editing the address bar,
 * moving focus and switching modes on the on-screen keyboard, and turning page input into browser
 * mouse, key and string messages. Each test opens a page with OpenPage, often gives the address
 * bar focus with FocusBar, and ends with Home so the shared engine is back at its resting state.
 * Engine.Answer plays the browser's replies, and Engine.Sent drains what the engine sent, so
 * assertions see only the messages since the last drain.
 */
using System.Linq;
using VShared;
using Xunit;

namespace V.Tests
{
  public partial class Jobs
  {
    /// <summary>
    /// Opens the main menu by gaze, presses its first tile as a hand does and answers as the
    /// browser, so the page is shown and active.
    /// </summary>
    private static void OpenPage()
    {
      // The ShowMainMenu impulse opens the menu directly; 0.3 s of frames lets it appear before a
      // tile is pressed.
      new Impulse(MainMenu.ShowMainMenu).Issue();
      Engine.Run(0.3);
      var tile = Engine.Find<MainMenu>().GetComponentsInChildren<App>()[0];
      // An ActiveOn impulse naming the first tile is what a hand's trigger sends for it.
      new Impulse(ImpulseType.ActiveOn).Issue(new ImpulseDetails { Active = tile });
      // The pageLoaded answer makes the page active; Sent then drains what was sent so far, so
      // later checks see only new messages.
      Engine.Answer("pageLoaded");
      Engine.Sent();
    }

    /// <summary>
    /// From the active page, Cancel gives the pane focus and Down hands it to the address bar.
    /// </summary>
    private static void FocusBar()
    {
      // Press holds a key for one frame and lets it act in the next; each 0.3 s run lets the focus
      // change settle.
      Engine.Press(KeyCode.Escape);
      Engine.Run(0.3);
      Engine.Press(KeyCode.DownArrow);
      Engine.Run(0.3);
    }

    private static Key RowKey(int row, int column)
    {
      // Indices follow GetComponentsInChildren's depth-first order, so row and column count
      // KeyboardRow and Key objects in scene order.
      return Engine.Find<Keyboard>().GetComponentsInChildren<KeyboardRow>()[row].GetComponentsInChildren<Key>()[column];
    }

    private static Key SpecialKey(string container)
    {
      return GameObject.Find(container).GetComponentInChildren<Key>();
    }

    [Fact]
    public void Job10_AddressBarEditsAndSendsTheUrl()
    {
      var row = Engine.Find<InputBar>().GetComponentInChildren<CharRow>();
      OpenPage();
      FocusBar();
      // Submit on the focused bar starts editing the address.
      Engine.Push("Submit");
      while (row.Text != "") Engine.Press(KeyCode.Backspace);
      Engine.Press(KeyCode.Escape);
      // Cancelling with an empty address leaves the row showing the placeholder.
      Assert.Equal(InputBar.Placeholder, row.Text);
      Engine.Run(0.3);

      Engine.Push("Submit");
      Assert.Equal("HTTP://", row.Text);
      Engine.Press(KeyCode.A);
      Assert.Equal("HTTP://A", row.Text);
      Engine.Run(0.3);
      // Submit presses the on-screen key that has focus; here it takes the A back off.
      Engine.Push("Submit");
      Assert.Equal("HTTP://", row.Text);
      Engine.Press(KeyCode.LeftArrow);
      Engine.Run(0.3);
      // Left moves keyboard focus one key; the Submit then adds the character the row shows as P.
      Engine.Push("Submit");
      Engine.Sent();
      Engine.Press(KeyCode.Return);

      // Return sends the address; the sent text holds a lower-case p while the row shows P.
      Assert.Contains(Engine.SentStrings(), s => s.Contains("\"HTTP://p\""));
      Assert.Equal("HTTP://P", row.Text);
      Engine.Answer("pageLoaded");
      Home();
    }

    [Fact]
    public void Job10_LosingFocusFadesTheBarFromFullOpacity()
    {
      var ground = Engine.Find<InputBar>().GetComponentsInChildren<MeshRenderer>().First(r => r.name == "Ground");
      OpenPage();
      FocusBar();
      // The bar with focus is fully opaque.
      Assert.Equal(1, ground.material.color.a, 2);

      Engine.Press(KeyCode.UpArrow);

      // One frame after focus leaves, alpha is still above 0.8: the fade starts from full opacity
      // instead of jumping.
      Engine.Frame();

      Assert.True(ground.material.color.a > 0.8f);
      Home();
    }

    [Fact]
    public void Job11_OnScreenKeyboardNavigatesSwitchesModesAndSends()
    {
      var keyboard = Engine.Find<Keyboard>();
      var row = Engine.Find<InputBar>().GetComponentInChildren<CharRow>();
      OpenPage();
      FocusBar();
      Engine.Push("Submit");
      // Starting to edit puts the on-screen keyboard's focus on its default key.
      Assert.Same(keyboard.DefaultKey, keyboard.CurrentFocus);

      Engine.Press(KeyCode.DownArrow);
      Engine.Press(KeyCode.LeftArrow);
      // Down and Left from the default key reach the mode key, and Submit on it switches to
      // ALTERNATIVE.
      Assert.Same(SpecialKey("Key (-1)"), keyboard.CurrentFocus);
      Engine.Run(0.3);
      Engine.Push("Submit");
      Assert.Equal(Keyboard.KeyboardMode.ALTERNATIVE, keyboard.Mode);
      Engine.Press(KeyCode.RightArrow);
      Engine.Press(KeyCode.DownArrow);
      Engine.Run(0.3);
      Engine.Push("Submit");
      // Right and Down from the mode key reach the key whose Submit appends .COM.
      Assert.EndsWith(".COM", row.Text);

      Engine.Press(KeyCode.Q);
      // A physical letter key moves the on-screen focus to the container named Key (10).
      Assert.Same(SpecialKey("Key (10)"), keyboard.CurrentFocus);
      Engine.Press(KeyCode.LeftArrow);
      Assert.Same(RowKey(1, 9), keyboard.CurrentFocus);
      Engine.Press(KeyCode.DownArrow);
      Engine.Press(KeyCode.DownArrow);
      Assert.Same(SpecialKey("Key (Right)"), keyboard.CurrentFocus);
      Engine.Press(KeyCode.LeftArrow);
      Engine.Run(0.3);
      Engine.Push("Submit");
      // Between the physical Q and the submitted key, the text ends in .COMQ and a space.
      Assert.EndsWith(".COMQ ", row.Text);
      Engine.Press(KeyCode.LeftArrow);
      Engine.Press(KeyCode.UpArrow);
      Assert.Same(RowKey(2, 0), keyboard.CurrentFocus);
      Home();
    }

    [Fact]
    public void Job11_LeavingAlternativeShowsTheShiftedIcons()
    {
      var key = RowKey(2, 3);
      // material is this renderer's own copy, the same on every read, so later changes to the
      // key's face show in it.
      var face = key.character.GetComponent<MeshRenderer>().material;
      OpenPage();
      FocusBar();
      Engine.Push("Submit");
      Engine.Run(0.3);
      Assert.Equal(1f, face.color.a);
      Engine.Press(KeyCode.DownArrow);
      Engine.Press(KeyCode.LeftArrow);
      Engine.Run(0.3);
      Engine.Push("Submit");
      Engine.Run(0.3);
      // In ALTERNATIVE the key shows its alternative icon; Submit on the mode key again goes on to
      // SHIFTED.
      Assert.Same(Char.GetTexture(key.altIconName), face.mainTexture);

      Engine.Push("Submit");

      Assert.Equal(Keyboard.KeyboardMode.SHIFTED, Engine.Find<Keyboard>().Mode);
      Assert.Same(Char.GetTexture(key.shiftedIconName), face.mainTexture);
      Home();
    }

    [Fact]
    public void Job12_PageInputBecomesBrowserEvents()
    {
      OpenPage();
      Engine.Axis("Horizontal", 1);
      // Holding Horizontal for 0.1 s moves the pane's pointer, which the engine reports as mouse
      // moves.
      Engine.Run(0.1);
      Engine.Axis("Horizontal", 0);
      Engine.Push("AltVertical");
      Engine.Frame(KeyCode.LeftControl, KeyCode.DownArrow);
      Engine.Frame();
      Engine.Press(KeyCode.A);
      var sent = Engine.Sent();
      var mice = sent.OfType<IPCMessageMouseEvent>().Select(m => m.data).ToList();
      var at = Engine.Find<WebPane>().Pointer.transform.localPosition;
      // Pointer local position maps to pixels of a 1200 square page: x = (at.x + 0.5) * 1200 and y
      // = (-at.y + 0.5) * 1200, so at (0.1, 0.2) gives (720, 360).
      Assert.Contains(mice, m => m.type == MouseEvent.Type.Move && m.x == (int)((at.x + 0.5f) * 1200) && m.y == (int)((-at.y + 0.5f) * 1200));
      // The AltVertical push and Ctrl+Down between them give wheel events of both signs.
      Assert.Contains(mice, m => m.type == MouseEvent.Type.Wheel && m.wheelDeltaY > 0);
      Assert.Contains(mice, m => m.type == MouseEvent.Type.Wheel && m.wheelDeltaY < 0);
      // Type 3 key events carry the typed character in WindowsKeyCode.
      Assert.Contains(sent.OfType<IPCMessageKeyEvent>(), k => k.data.Type == 3 && k.data.WindowsKeyCode == 'a');

      Engine.Push("Submit");
      // Submit on the page sends a click whose mouseUp is false.
      Assert.Contains(Engine.Sent().OfType<IPCMessageMouseEvent>(), m => m.data.type == MouseEvent.Type.Click && !m.data.mouseUp);
      // focusOn tells the engine a field in the page has focus, so the following Submit types
      // through the on-screen keyboard.
      Engine.Answer("focusOn");
      Engine.Run(0.3);
      Engine.Push("Submit");
      new Impulse(InputBar.CharacterInput).Issue(new ImpulseDetails { Input = ".io" });
      Engine.Press(KeyCode.Return);
      Engine.Frame(KeyCode.LeftControl, KeyCode.V);
      Engine.Frame();
      sent = Engine.Sent();
      var chars = sent.OfType<IPCMessageKeyEvent>().Where(k => k.data.Type == 3).Select(k => (char)k.data.WindowsKeyCode);
      // The keyboard's character comes first, then the three characters from the CharacterInput
      // impulse.
      Assert.Equal("0.io", string.Concat(chars));
      // Return goes out as a type 1 event with code 13, and Ctrl+V as the paste string.
      Assert.Contains(sent.OfType<IPCMessageKeyEvent>(), k => k.data.Type == 1 && k.data.WindowsKeyCode == 13);
      Assert.Contains("{v-event-paste}", sent.OfType<IPCMessageString>().Select(m => m.message));
      Home();
    }

    [Fact]
    public void Job12_BracketKeysTypeTheirOwnCharacters()
    {
      OpenPage();

      Engine.Press(KeyCode.LeftBracket);
      Engine.Press(KeyCode.RightBracket);

      var codes = Engine.Sent().OfType<IPCMessageKeyEvent>().Where(k => k.data.Type == 3).Select(k => k.data.WindowsKeyCode);
      // Each bracket key gives its own character.
      Assert.Equal(new[] { '[', ']' }, codes.Select(c => (char)c));
      Home();
    }
  }
}
