/*
 * Holds test helpers and rule tests. Posted answers web requests by parsing each POST body into a
 * form kept in the shared Forms list, so jobs can count and read what the diagnostics code sent.
 * Foreign and Kinds give the save and load jobs a component type from outside the engine's
 * assembly and a field of each saved kind. The jobs check hook input blocking, diagnostic posting
 * and repeat dropping, scene save and load, Util helpers, disabled drawing and shutdown.
 * StateRules, ModifierRules and ImpulseRules drive states, modifiers and impulses directly with
 * fixed time steps and no engine frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VShared;
using Xunit;

namespace V.Tests
{
  /// <summary>
  /// Stands in for the diagnostics server: registered for its address before the engine starts,
  /// it keeps the form of every POST and answers with an empty page.
  /// </summary>
  public class Posted : WebRequest, IWebRequestCreate
  {
    /// <summary>
    /// Shared by every request and read from test threads while posts may still arrive, so each
    /// read and add takes a lock on it.
    /// </summary>
    public static readonly List<Dictionary<string, string>> Forms = new List<Dictionary<string, string>>();
    /// <summary>
    /// MemoryStream.ToArray still works after the caller closes the stream, so GetResponse can read
    /// a body whose writer is already closed.
    /// </summary>
    private readonly MemoryStream body = new MemoryStream();
    private Uri uri;

    public override string Method { get; set; }
    public override WebHeaderCollection Headers { get; set; } = new WebHeaderCollection();
    public override string ContentType { get; set; }
    public override long ContentLength { get; set; }
    public override ICredentials Credentials { get; set; }
    public override IWebProxy Proxy { get; set; }
    public override Uri RequestUri { get { return uri; } }

    WebRequest IWebRequestCreate.Create(Uri uri) { return new Posted { uri = uri }; }

    public static List<Dictionary<string, string>> With(string systemInfo)
    {
      // Returns a copy made under the lock, so callers can count and index it while posts keep
      // arriving.
      lock (Forms) return Forms.Where(f => f["systemInfo"] == systemInfo).ToList();
    }

    public override Stream GetRequestStream() { return body; }

    public override WebResponse GetResponse()
    {
      // Parses the urlencoded body with '+' turned into a space before unescaping, so "a+b%2Bc"
      // reads as "a b+c"; a key given twice in one body makes ToDictionary throw.
      var form = Encoding.ASCII.GetString(body.ToArray()).Split('&').Select(p => p.Split('='))
        .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1].Replace('+', ' ')));
      lock (Forms) Forms.Add(form);
      return new Page();
    }

    /// <summary>
    /// Both Begin methods finish at once: Done calls the callback with a completed task, and that
    /// task is the IAsyncResult the End methods cast back to read Result.
    /// </summary>
    public override IAsyncResult BeginGetRequestStream(AsyncCallback callback, object state) { return Done(GetRequestStream(), callback, state); }
    public override Stream EndGetRequestStream(IAsyncResult result) { return ((Task<Stream>)result).Result; }
    public override IAsyncResult BeginGetResponse(AsyncCallback callback, object state) { return Done(GetResponse(), callback, state); }
    public override WebResponse EndGetResponse(IAsyncResult result) { return ((Task<WebResponse>)result).Result; }

    private static Task<T> Done<T>(T value, AsyncCallback callback, object state)
    {
      // Passing state makes the task's AsyncState the caller's state, as the Begin/End pattern
      // expects.
      var done = new TaskCompletionSource<T>(state);
      done.SetResult(value);
      callback?.Invoke(done.Task);
      return done.Task;
    }

    private class Page : WebResponse
    {
      public override Stream GetResponseStream() { return new MemoryStream(); }
      public override long ContentLength { get { return 0; } set { } }
      public override WebHeaderCollection Headers { get { return new WebHeaderCollection(); } }
    }
  }

  /// <summary>
  /// A component whose type the engine's assembly does not hold.
  /// </summary>
  public class Foreign : MonoBehaviour
  {
    public Foreign(GameObject g) : base(g) { }
  }

  /// <summary>
  /// A scene object with a field of each kind the saved form reads.
  /// </summary>
  public class Kinds : SceneObject
  {
    /// <summary>
    /// The job sets count, values and picture, and leaves none, blank and note unset to test how
    /// absent values come back.
    /// </summary>
    public int count;
    public float[] values;
    public string[] none;
    public Texture2D picture;
    public Texture2D blank;
    public string note;

    public Kinds(GameObject g) : base(g) { }
  }

  public partial class Jobs
  {
    [Fact]
    public void Job21_SetInputBlockedReachesTheHook()
    {
      VEngine.SetInputBlocked(true);
      Assert.True(VEngine.IsInputBlocked && _GetInputBlocked() == 1);

      VEngine.SetInputBlocked(false);
      Assert.False(VEngine.IsInputBlocked || _GetInputBlocked() == 1);
    }

    [Fact]
    public void Job22_SendDiagnosticPostsItsFormAndDropsRepeats()
    {
      Engine.LookAway();
      // A url with an error goes as DOWNLOAD; the sixth repeat and later ones are dropped.
      for (int i = 0; i < 8; i++) VEngine.SendDiagnostic(false, "app", false, false, "http://job22.example", "failed");

      // Polls up to 100 × 20 ms for six posts, then waits 200 ms more so any seventh or eighth
      // post would land before the count.
      for (int i = 0; i < 100 && Posted.With("http://job22.example").Count < 6; i++) Thread.Sleep(20);
      Thread.Sleep(200);
      var posts = Posted.With("http://job22.example");
      Assert.Equal(6, posts.Count);
      // The first form's fields are joined into one string, so a mismatch shows all four at once.
      Assert.Equal("1 DOWNLOAD customer-7 " + System.Diagnostics.Process.GetCurrentProcess().Id,
        posts[0]["appId"] + " " + posts[0]["eventType"] + " " + posts[0]["message"] + " " + posts[0]["runId"]);
    }

    [Fact]
    public void Job23_ASavedSceneLoadsBackWithTransformsComponentsAndFields()
    {
      Engine.LookAway();
      var saved = new GameObject { name = "job23" };
      saved.SetActive(false);
      var tile = new GameObject { name = "tile" };
      tile.transform.SetParent(saved.transform, false);
      tile.transform.localPosition = new Vector3(1, 2, 3);
      tile.transform.localRotation = Quaternion.AngleAxis(30, Vector3.right);
      tile.transform.localScale = new Vector3(2, 2, 2);
      tile.AddComponent<MeshRenderer>();
      // Foreign sits between MeshRenderer and App, and the loaded copy must keep the other two in
      // order without it.
      tile.AddComponent<Foreign>();
      var app = tile.AddComponent<App>();
      app.url = "http://saved.example";
      app.iconName = "arrow";
      new GameObject { name = "leaf" }.transform.SetParent(tile.transform, false);
      string file = Path.Combine(Engine.Root, "job23.json");
      // Writes the whole hierarchy under saved, which ReadFrom then rebuilds into loaded, the name
      // "job23" included.
      saved.AddComponent<SystemController>().WriteTo(file);

      var loaded = new GameObject();
      loaded.SetActive(false);
      loaded.AddComponent<SystemController>().ReadFrom(file);

      // A component of a type the engine does not know is skipped; the rest loads.
      var copy = SceneObject.FindChild(loaded, "tile");
      Assert.Equal("job23", loaded.name);
      Assert.Equal(new[] { typeof(Transform), typeof(MeshRenderer), typeof(App) }, copy.GetComponents<Component>().Select(c => c.GetType()));
      Assert.Equal(tile.transform.localPosition, copy.transform.localPosition);
      Assert.Equal(tile.transform.localRotation, copy.transform.localRotation);
      Assert.Equal(tile.transform.localScale, copy.transform.localScale);
      // The renderer comes back with the whiteSquare texture even though none was set on it.
      Assert.Equal("whiteSquare", copy.GetComponent<MeshRenderer>().material.mainTexture.name);
      Assert.Equal("http://saved.example arrow", copy.GetComponent<App>().url + " " + copy.GetComponent<App>().iconName);
      // An unset string loads back as null, not as the text "null".
      Assert.Null(copy.GetComponent<App>().title);
      Assert.NotNull(SceneObject.FindChild(copy, "leaf"));
    }

    [Fact]
    public void Job23_NumbersArraysTexturesAndNullsComeBackAsWritten()
    {
      Engine.LookAway();
      var holder = new GameObject();
      holder.SetActive(false);
      var saved = holder.AddComponent<Kinds>();
      saved.count = 3;
      saved.values = new[] { 1.5f, 2f };
      saved.picture = new Texture2D { name = "job23-picture" };
      var text = new StringWriter();
      // toJson writes only the fields, so the test wraps them in an object and steps the reader
      // onto its start before FromJson.
      using (var writer = new Newtonsoft.Json.JsonTextWriter(text))
      {
        writer.WriteStartObject();
        saved.toJson(writer);
        writer.WriteEndObject();
      }

      var reader = new Newtonsoft.Json.JsonTextReader(new StringReader(text.ToString()));
      reader.Read();
      var loaded = holder.AddComponent<Kinds>();
      loaded.FromJson(reader);

      // Ints, array values, textures and unset
      // arrays and textures all make the round trip.
      Assert.Equal(3, loaded.count);
      Assert.Equal(new[] { 1.5f, 2f }, loaded.values);
      // An unset array loads as empty rather than null, while an unset texture and string load as
      // null.
      Assert.Empty(loaded.none);
      Assert.Equal("job23-picture", loaded.picture.name);
      Assert.Null(loaded.blank);
      Assert.Null(loaded.note);
    }

    [Fact]
    public void Job25_UtilSizesArraysAndTheCustomerItWritesAndPosts()
    {
      // A unit is used only above its threshold: 1024 stays bytes, while 1025 / 1024 ≈ 1.0009
      // gives 1.00KB; 2048 GB stays in GB.
      Assert.Equal("1024.00B 1.00KB 1.50MB 2048.00GB", string.Join(" ", new[] { 1024, 1025, 1.5 * 1024 * 1024, 2048.0 * 1024 * 1024 * 1024 }.Select(Util.SizeToString)));
      Assert.Equal(new[] { 2, 3 }, new[] { 1, 2, 3, 4 }.SubArray(1, 2));

      string cwd = Directory.GetCurrentDirectory();
      // Util keeps userInfo in the working directory, so the job moves into its own folder under
      // Engine.Root and restores the old directory in finally.
      Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(Engine.Root, "job25")).FullName);
      try
      {
        Assert.False(Util.IsKnownCustomer());
        // Seven sends give six posts, already present when the loop returns, because the seventh
        // repeat is dropped.
        for (int i = 0; i < 7; i++) Util.SendDiagnosticMessage("ERROR", "job25", true);

        var posts = Posted.With("job25");
        Assert.Equal(6, posts.Count);
        // The message carries the userInfo contents, and once they are written the customer counts
        // as known.
        Assert.Equal("1 ERROR " + File.ReadAllText("userInfo"), posts[0]["appId"] + " " + posts[0]["eventType"] + " " + posts[0]["message"]);
        Assert.True(Util.IsKnownCustomer());
      }
      finally
      {
        Directory.SetCurrentDirectory(cwd);
      }
    }

    /// <summary>
    /// Runs last of the jobs: the tap listener stays stopped.
    /// </summary>
    [Fact]
    public void Job26_SetEnabledFalseDrawsNothingAndShutDownStopsTheTapListener()
    {
      new Impulse(InfoBar.ShowInfoBar).Issue();
      Engine.Run(0.3);
      var screen = new StringWriter();
      var console = Console.Out;
      Console.SetOut(screen);
      string disabled;
      try
      {
        Engine.Instance.SetEnabled(false);
        Engine.Frame();
        Engine.Frame();
        disabled = screen.ToString();
        Engine.Instance.SetEnabled(true);
        Engine.Frame();
      }
      finally
      {
        Console.SetOut(console);
      }
      // While disabled, exactly one VRender line appears, marked with a minus and no plus; after
      // re-enabling, the next output starts with a plus.
      Assert.StartsWith("VRender: -", disabled);
      Assert.DoesNotContain(" +", disabled);
      Assert.Single(disabled.Split('\n'), line => line.StartsWith("VRender"));
      Assert.StartsWith("VRender: +", screen.ToString().Substring(disabled.Length));

      var listener = Engine.Find<TapListener>();
      var last = typeof(TapListener).GetField("lastRotation", BindingFlags.NonPublic | BindingFlags.Instance);
      // 0.5 and 0.866 form a unit quaternion, a 60 degree turn about z, which the listener's
      // private lastRotation must pick up within 50 × 10 ms.
      SetTrackingState(0, 0, 0.5f, 0.866f);
      for (int i = 0; i < 50 && (Quaternion)last.GetValue(listener) != new Quaternion(0, 0, 0.5f, 0.866f); i++) Thread.Sleep(10);
      Assert.Equal(new Quaternion(0, 0, 0.5f, 0.866f), last.GetValue(listener));
      // After ShutDown a new turn about y must not reach lastRotation, which keeps the z turn.
      Engine.Instance.ShutDown();
      Thread.Sleep(50);
      SetTrackingState(0, 0.5f, 0, 0.866f);
      Thread.Sleep(50);
      Assert.Equal(new Quaternion(0, 0, 0.5f, 0.866f), last.GetValue(listener));
    }
  }

  public class StateRules
  {
    /// <summary>
    /// A 0.2 s fade of property from 0 to 1, whose Ceasing runs it backwards.
    /// </summary>
    public static AnimatedState Fade(Property<float> property, Phase being = null)
    {
      // The LinearModifier drives property to 1 over 0.2; the reversal plays that same transition
      // backwards, and being, if given, is the phase after the fade completes.
      var becoming = new TemporalTransition { duration = 0.2f, Modifiers = new List<Modifier> { new LinearModifier { Property = property, finish = 1 } } };
      return new AnimatedState { Becoming = becoming, Ceasing = new TemporalTransitionReversal { Source = becoming }, Being = being };
    }

    [Fact]
    public void BecomeAndCeaseFromEachStatus()
    {
      var value = new FloatProperty();
      var state = Fade(value);

      state.Cease();
      Assert.Equal(State.StatusType.NONBEING, state.Status);
      state.Become();
      state.Assess(0.1f);
      // A second Become mid-fade does not restart it, so 0.15 of 0.2 gives 0.75.
      state.Become();
      state.Assess(0.05f);
      Assert.Equal(State.StatusType.BECOMING, state.Status);
      Assert.Equal(0.75f, value.Value, 4);
      // Overrunning to 0.25 ends the fade in BEING, and Become there changes nothing.
      state.Assess(0.1f);
      state.Become();
      Assert.Equal(State.StatusType.BEING, state.Status);
      state.Cease();
      state.Assess(0.05f);
      // A second Cease does not restart the reversal: 0.1 back from 1 gives 0.5, and 0.2 more ends
      // it in NONBEING.
      state.Cease();
      state.Assess(0.05f);
      Assert.Equal(State.StatusType.CEASING, state.Status);
      Assert.Equal(0.5f, value.Value, 4);
      state.Assess(0.2f);
      Assert.Equal(State.StatusType.NONBEING, state.Status);

      var instant = new AnimatedState();
      instant.Become();
      Assert.Equal(State.StatusType.BEING, instant.Status);
      instant.Cease();
      Assert.Equal(State.StatusType.NONBEING, instant.Status);
    }

    [Fact]
    public void ReversingPartWayGoesBackFromWhereItWas()
    {
      var value = new FloatProperty();
      var state = Fade(value);

      state.Become();
      state.Assess(0.1f);
      // Ceasing at 0.5 reverses from there, so 0.05 back gives 0.25, and becoming again climbs
      // from 0.25 to 0.5.
      state.Cease();
      state.Assess(0.05f);
      Assert.Equal(State.StatusType.CEASING, state.Status);
      Assert.Equal(0.25f, value.Value, 4);
      state.Become();
      state.Assess(0.05f);
      Assert.Equal(State.StatusType.BECOMING, state.Status);
      Assert.Equal(0.5f, value.Value, 4);
    }

    [Fact]
    public void StateChangeFiresOnlyOnARealChange()
    {
      var state = new StaticState();
      var seen = new List<string>();
      // The reaction is not kept in a variable, yet creating it is enough for it to see the
      // impulses; it records from>to for this state only.
      new Reaction { ImpulseType = ImpulseType.StateChange, Condition = d => d.State == state, Action = (i, d) => seen.Add(d.FromState + ">" + d.ToState) };

      // The repeated Become and the Reset of an already NONBEING state fire nothing.
      state.Become();
      state.Become();
      state.Cease();
      state.Reset();

      Assert.Equal(new[] { "NONBEING>BEING", "BEING>NONBEING" }, seen);
    }

    [Fact]
    public void OvertimeGoesToTheNextPhaseWhoseWaveRunsFromEnter()
    {
      var wave = new FloatProperty();
      // The fade's own property goes unused here; wave runs 0 to 10 at Speed 2, so each 0.05 s of
      // overtime moves it by 1.
      var state = Fade(new FloatProperty(), new WavePhase { Speed = 2, Modifiers = new List<Modifier> { new LinearModifier { Property = wave, finish = 10 } } });

      state.Become();
      // 0.25 is 0.2 of fade plus 0.05 of overtime into the wave: 0.05 × 2 × 10 = 1, and 0.1 more
      // makes 3.
      state.Assess(0.25f);
      Assert.Equal(1, wave.Value, 4);
      state.Assess(0.1f);
      Assert.Equal(3, wave.Value, 4);
      state.Cease();
      state.Assess(0.2f);
      // After ceasing and becoming again, 0.01 of overtime gives 0.2, so the wave starts over from
      // its enter instead of carrying on from 3.
      state.Become();
      state.Assess(0.21f);
      Assert.Equal(0.2f, wave.Value, 4);
    }
  }

  public class ModifierRules
  {
    [Fact]
    public void ModesSetScaleMultipliesAndOffsetsAdd()
    {
      float live = 0;
      var seen = new List<float>();
      // Linear 1 → 1.5 at 0.5 gives 1.25 on a base of 2. ScaleProperty multiplies and divides
      // (1.25, 2.5, 1.6), and FloatProperty adds and subtracts (1.25, 3.25, 0.75).
      foreach (Property<float> property in new Property<float>[] { new ScaleProperty(), new FloatProperty() })
        foreach (Modifier.Mode mode in new[] { Modifier.Mode.ABSOLUTE, Modifier.Mode.ADDITIVE, Modifier.Mode.SUBTRACTIVE })
        {
          property.GetBaseValue = () => 2;
          property.SetLiveValue = v => live = v;
          // Initialize before each modifier starts the property again from its base, and Express
          // hands the result to SetLiveValue.
          property.Initialize();
          new LinearModifier { Property = property, mode = mode, start = 1, finish = 1.5f }.Apply(0.5f);
          property.Express();
          seen.Add(live);
        }

      Assert.Equal(new[] { 1.25f, 2.5f, 1.6f, 1.25f, 3.25f, 0.75f }, seen);
    }
  }

  public class ImpulseRules
  {
    [Fact]
    public void TheImpulseConditionRunsBeforeEachReactionsOwn()
    {
      var type = new ImpulseType();
      var impulse = new Impulse(type, d => d.Magnitude < 3);
      var seen = new List<float>();
      // The action also checks that it receives the impulse that was issued.
      new Reaction(d => d.Magnitude > 1, (i, d) => seen.Add(i == impulse ? d.Magnitude : 0)) { ImpulseType = type };
      new Reaction { ImpulseType = type, Action = (i, d) => seen.Add(-d.Magnitude) };

      // 0.5 passes the impulse but not the first reaction, giving -0.5; 2 reaches both in creation
      // order, giving 2 then -2; 4 fails the impulse condition and reaches neither.
      foreach (float magnitude in new[] { 0.5f, 2, 4 }) impulse.Issue(new ImpulseDetails { Magnitude = magnitude });

      Assert.Equal(new[] { -0.5f, 2, -2 }, seen);
    }
  }
}
