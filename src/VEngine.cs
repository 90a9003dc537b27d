/*
 * Hosts a rendering and input overlay that drives a browser in another process through shared
 * memory. A constructor sets the resource paths and can build the renderer and load shaders,
 * meshes and textures. It then runs a one-time Setup that loads the system scene, starts its
 * behaviours and spawns a background thread that polls the inbound circular buffer. On each
 * non-eye Draw call, pointer, trigger, joystick and keyboard state become mouse and key messages
 * in a static outgoing queue, which Draw then flushes to the outbound buffer before handling the
 * string messages the thread received. After the browser reports a loaded page, Draw copies new
 * frames from a shared image buffer into the web texture, and SendDiagnostic posts throttled usage
 * events to a web endpoint.
 */
namespace V
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows;
    using Newtonsoft.Json;
    using SharedMemory;
    using JsonObject = JSONObject;
    using MouseEvent = VShared.MouseEvent;

    /// <summary>
    /// Instance fields hold the hands, the web pane and the button and clipboard state used by
    /// Draw. Nearly everything else is static, so a second instance shares buffers, queues and
    /// setupComplete with the first.
    /// </summary>
    public class VEngine
    {
        /// <summary>
        /// A joystick axis must exceed this magnitude before it scrolls. A reading of 0.1 sends
        /// nothing, while 0.2 scrolls.
        /// </summary>
        private const float scrollDeadZone = 0.15f;
        /// <summary>
        /// Wheel amount per second of full deflection. The per-frame delta is axis × deltaTime ×
        /// 1500, so an axis of 0.5 over a 0.016 s frame gives 0.5 × 0.016 × 1500 = 12.
        /// </summary>
        private const float scrollSpeed = 1500f;
        private static string moduleDirectory;
        /// <summary>
        /// Both constructors set this to the resources folder beside the module folder. Texture,
        /// system scene and default bookmark loading read from it.
        /// </summary>
        private static string resourcePath;
        /// <summary>
        /// The surface that shows the browser. AppLoad and UpdateWebTexture swap its mainTexture,
        /// and UpdateWebTexture does nothing while it is null.
        /// </summary>
        public static Material webMaterial;
        public static Material appMaterial;
        /// <summary>
        /// Draw maps its local position to browser pixels, treating local x and y as spanning -0.5
        /// to 0.5 across the pane. While it is null, no pointer, scroll or key input reaches the
        /// browser.
        /// </summary>
        public static GameObject webPointer;
        public static GameObject appPointer;
        private WebPane webPane;
        private Hand LeftHand;
        private Hand RightHand;
        /// <summary>
        /// The last pointer position handled, in browser pixels. Draw compares against it so that a
        /// Move is only queued when the pointer shifts.
        /// </summary>
        public static Vector3 pointerPosition;
        /// <summary>
        /// Guards Setup so that the scene, behaviours and message thread are only created once per
        /// process, even across several constructors.
        /// </summary>
        public static bool setupComplete;

        /* browser start */
        private const int browserHeight = 1200;
        /// <summary>
        /// Size of the web texture and of the pixel space that pane-local pointer positions are
        /// mapped into.
        /// </summary>
        private const int browserWidth = 1200;
        /// <summary>
        /// Set by AppLoad. Draw only forwards pointer, scroll, click and key input to the browser
        /// while this is true.
        /// </summary>
        public static bool browserActive;
        /// <summary>
        /// AppLoad clears this and the pageLoaded string message sets it. Frames are only copied
        /// from the image buffer while it is true.
        /// </summary>
        private static bool browserReady;
        private static string appName = "";
        private static string lastLoadedUrl = "";
        /// <summary>
        /// Holds the press state from the previous Draw, so a held trigger or key produces one
        /// Click on press and one mouse-up Click on release.
        /// </summary>
        private bool buttonDown;
        /// <summary>
        /// Shared memory holding an ImageDetails header followed by pixel data. It is opened lazily
        /// and reset to null after any read failure so that the next call reopens it.
        /// </summary>
        private static BufferReadWrite imageBuffer;
        /// <summary>
        /// The outbound circular buffer, named with this process id. Draw writes every queued
        /// message into it.
        /// </summary>
        private static CircularBuffer injecteeBuffer;
        /// <summary>
        /// The inbound circular buffer, named with this process id. The background thread started
        /// in Setup polls it.
        /// </summary>
        private static CircularBuffer injectorBuffer;
        /// <summary>
        /// Id of the last frame copied. A header with the same Id is skipped, so an unchanged frame
        /// is not copied again.
        /// </summary>
        private static int previousImageId;
        /// <summary>
        /// Outgoing messages. This plain Queue is filled by Draw, the key handlers and the static
        /// browser helpers, and only Draw drains it.
        /// </summary>
        private static readonly Queue<VShared.IPCMessage> messages = new Queue<VShared.IPCMessage>();
        /// <summary>
        /// Copied from each VDraw at the start of Draw so that other code can read it.
        /// </summary>
        public static bool freshTracking;
        /* browser end */

        private string clipString;
        /// <summary>
        /// Concurrent because the background reader thread enqueues into it while Draw dequeues on
        /// the drawing thread.
        /// </summary>
        private ConcurrentQueue<VShared.IPCMessage> incomingMessages = new ConcurrentQueue<VShared.IPCMessage>();

        // key event types and modifier flags understood by the browser process
        private const int keyDownEvent = 1;
        private const int keyUpEvent = 2;
        private const int charEvent = 3;
        private const int shiftDownFlag = 2;
        private const int controlDownFlag = 4;

        /// <summary>
        /// Each entry pairs a key with the code sent as WindowsKeyCode when unshifted and the code
        /// sent while Shift is held. KeyboardInput scans the table for presses and releases, and
        /// SendBrowserKey scans it to find a character's code.
        /// </summary>
        private static readonly InputKeyCheck[] keys = new InputKeyCheck[]
        {
            new InputKeyCheck { code = 97, shiftCode = 65, keyCode = KeyCode.A },
            new InputKeyCheck { code = 98, shiftCode = 66, keyCode = KeyCode.B },
            new InputKeyCheck { code = 99, shiftCode = 67, keyCode = KeyCode.C },
            new InputKeyCheck { code = 100, shiftCode = 68, keyCode = KeyCode.D },
            new InputKeyCheck { code = 101, shiftCode = 69, keyCode = KeyCode.E },
            new InputKeyCheck { code = 102, shiftCode = 70, keyCode = KeyCode.F },
            new InputKeyCheck { code = 103, shiftCode = 71, keyCode = KeyCode.G },
            new InputKeyCheck { code = 104, shiftCode = 72, keyCode = KeyCode.H },
            new InputKeyCheck { code = 105, shiftCode = 73, keyCode = KeyCode.I },
            new InputKeyCheck { code = 106, shiftCode = 74, keyCode = KeyCode.J },
            new InputKeyCheck { code = 107, shiftCode = 75, keyCode = KeyCode.K },
            new InputKeyCheck { code = 108, shiftCode = 76, keyCode = KeyCode.L },
            new InputKeyCheck { code = 109, shiftCode = 77, keyCode = KeyCode.M },
            new InputKeyCheck { code = 110, shiftCode = 78, keyCode = KeyCode.N },
            new InputKeyCheck { code = 111, shiftCode = 79, keyCode = KeyCode.O },
            new InputKeyCheck { code = 112, shiftCode = 80, keyCode = KeyCode.P },
            new InputKeyCheck { code = 113, shiftCode = 81, keyCode = KeyCode.Q },
            new InputKeyCheck { code = 114, shiftCode = 82, keyCode = KeyCode.R },
            new InputKeyCheck { code = 115, shiftCode = 83, keyCode = KeyCode.S },
            new InputKeyCheck { code = 116, shiftCode = 84, keyCode = KeyCode.T },
            new InputKeyCheck { code = 117, shiftCode = 85, keyCode = KeyCode.U },
            new InputKeyCheck { code = 118, shiftCode = 86, keyCode = KeyCode.V },
            new InputKeyCheck { code = 119, shiftCode = 87, keyCode = KeyCode.W },
            new InputKeyCheck { code = 120, shiftCode = 88, keyCode = KeyCode.X },
            new InputKeyCheck { code = 121, shiftCode = 89, keyCode = KeyCode.Y },
            new InputKeyCheck { code = 122, shiftCode = 90, keyCode = KeyCode.Z },
            new InputKeyCheck { code = 48, shiftCode = 41, keyCode = KeyCode.Alpha0 },
            new InputKeyCheck { code = 49, shiftCode = 33, keyCode = KeyCode.Alpha1 },
            new InputKeyCheck { code = 50, shiftCode = 64, keyCode = KeyCode.Alpha2 },
            new InputKeyCheck { code = 51, shiftCode = 35, keyCode = KeyCode.Alpha3 },
            new InputKeyCheck { code = 52, shiftCode = 36, keyCode = KeyCode.Alpha4 },
            new InputKeyCheck { code = 53, shiftCode = 37, keyCode = KeyCode.Alpha5 },
            new InputKeyCheck { code = 54, shiftCode = 94, keyCode = KeyCode.Alpha6 },
            new InputKeyCheck { code = 55, shiftCode = 38, keyCode = KeyCode.Alpha7 },
            new InputKeyCheck { code = 56, shiftCode = 42, keyCode = KeyCode.Alpha8 },
            new InputKeyCheck { code = 57, shiftCode = 40, keyCode = KeyCode.Alpha9 },
            new InputKeyCheck { code = 32, shiftCode = 32, keyCode = KeyCode.Space },
            new InputKeyCheck { code = 45, shiftCode = 95, keyCode = KeyCode.Minus },
            new InputKeyCheck { code = 46, shiftCode = 62, keyCode = KeyCode.Period },
            new InputKeyCheck { code = 44, shiftCode = 60, keyCode = KeyCode.Comma },
            new InputKeyCheck { code = 47, shiftCode = 63, keyCode = KeyCode.Slash },
            new InputKeyCheck { code = 39, shiftCode = 34, keyCode = KeyCode.Quote },
            new InputKeyCheck { code = 59, shiftCode = 58, keyCode = KeyCode.Semicolon },
            new InputKeyCheck { code = 45, shiftCode = 95, keyCode = KeyCode.Underscore },
            new InputKeyCheck { code = 61, shiftCode = 43, keyCode = KeyCode.Equals },
            new InputKeyCheck { code = 91, shiftCode = 123, keyCode = KeyCode.LeftBracket },
            new InputKeyCheck { code = 93, shiftCode = 125, keyCode = KeyCode.RightBracket },
            new InputKeyCheck { code = 92, shiftCode = 124, keyCode = KeyCode.Backslash },
            new InputKeyCheck { code = 96, shiftCode = 126, keyCode = KeyCode.BackQuote }
        };

        /// <summary>
        /// The header at offset 0 of the image buffer. Its size is the offset where the pixel data
        /// starts, and its Id changes with each new frame.
        /// </summary>
        private struct ImageDetails
        {
            public int Id;
            public int Height;
            public int Stride;
            public int Width;
        }

        /// <summary>
        /// The shape of each entry in the default and user bookmark JSON files. The index chooses
        /// the menu slot passed to SetBookmark.
        /// </summary>
        protected class Bookmark
        {
            public int index;
            public string url;
            public string icon;
            public string title;
        }
        /// <summary>
        /// Mirrors the last value passed to SetInputBlocked.
        /// </summary>
        public static bool IsInputBlocked = false;
        /// <summary>
        /// Counts consecutive repeats of lastMessage. SendDiagnostic uses it to stop sending a
        /// message that keeps recurring.
        /// </summary>
        private static int repeatCount = 0;
        /// <summary>
        /// Loaded from the userInfo file on the first diagnostic that finds it empty, then posted
        /// with every event.
        /// </summary>
        private static string customerId = "";

        /// <summary>
        /// keyCode is tested against Input each frame, while code and shiftCode are the values sent
        /// to the browser.
        /// </summary>
        private struct InputKeyCheck
        {
            public int code;
            public int shiftCode;
            public KeyCode keyCode;
        }

        /// <summary>
        /// AppLoad creates this at browserWidth × browserHeight, and UpdateWebTexture copies each
        /// new frame into it.
        /// </summary>
        private static Texture2D webTex;
        /// <summary>
        /// The message last sent or counted by SendDiagnostic, which is compared with the next one
        /// to detect repeats.
        /// </summary>
        private static string lastMessage;

        /// <summary>
        /// The native input blocker, called with the C calling convention. It is reached through
        /// SetInputBlocked so that IsInputBlocked stays in step.
        /// </summary>
        [DllImport("VHook.dll", CallingConvention = CallingConvention.Cdecl)]
        protected static extern void _SetInputBlocked(bool blocked);

        /*----- create/destroy/use intermediary -----*/

        public VEngine(string modulePath)
        {
            // This constructor builds no renderer and loads no shaders, meshes or textures. Only
            // the paths are set before Setup.
            moduleDirectory = modulePath;
            // The resources folder sits beside the module folder: a module path of X\bin gives
            // X\bin\..\resources.
            resourcePath = modulePath + "\\..\\resources";
            Setup();
        }

        public VEngine(IntPtr context, IntPtr session, string modulePath)
        {
            moduleDirectory = modulePath;
            resourcePath = modulePath + "\\..\\resources";
            // A START event is posted before the renderer or any resource is created.
            SendDiagnostic("START", "VEngine");

            // The new instance is not kept here. The lines below reach the renderer through
            // VRender.singleton.
            new VRender(context, session, resourcePath);
            VRender.singleton.Setup();

            // Shaders, meshes and textures are registered in their shared dictionaries before
            // Setup loads the scene and runs its behaviours.
            SetupShaders();
            SetupMeshes();
            SetupTextures();
            Setup();
        }

        public void ShutDown()
        {
            // Only the tap listener is switched off. The message thread, the shared buffers and
            // the renderer are left as they are.
            TapListener.active = false;
        }

        /*----- shaders, meshes, and textures -----*/

        public static void SetupShaders()
        {
            // Maps the key that other code looks up in Shader.shaders to the shader file that
            // VRender creates. An existing key is overwritten.
            Dictionary<string, string> shaders = new Dictionary<string, string>
            {
                { "Default", "VShader.fx" },
                { "ScreenSpace", "ScreenShader.fx" }
            };

            foreach (KeyValuePair<string, string> entry in shaders)
            {
                Shader.shaders[entry.Key] = VRender.singleton.CreateShader(entry.Value);
            }
        }

        // wedge/quad/tri/cube/sphere
        public static void SetupMeshes()
        {
            // The integer chooses the primitive that VRender builds. Each result is stored under
            // the name listed in the comment above, in the same order.
            Mesh.meshes["wedge"] = VRender.singleton.CreatePrimitiveMesh(0);
            Mesh.meshes["quad"] = VRender.singleton.CreatePrimitiveMesh(1);
            Mesh.meshes["tri"] = VRender.singleton.CreatePrimitiveMesh(2);
            Mesh.meshes["cube"] = VRender.singleton.CreatePrimitiveMesh(3);
            Mesh.meshes["sphere"] = VRender.singleton.CreatePrimitiveMesh(4);
        }

        public static void SetupTextures()
        {
            // Each texture is keyed by its file name without extension, so ...\Widgets\button.png
            // is stored as "button".
            foreach (string filePath in Directory.EnumerateFiles(Path.Combine(resourcePath), "*.dds"))
            {
                // LastIndexOfAny + 1 is the first character after the last separator, or 0 when
                // the path has none.
                int idx = filePath.LastIndexOfAny(new[] { '\\', '/' }) + 1;
                string fileName = filePath.Substring(idx, filePath.Length - idx);
                string key = fileName.Substring(0, fileName.LastIndexOf('.'));
                Texture2D.textures[key] = VRender.singleton.CreateTextureFromFile(filePath);
            }

            // The loops run in this order, and a later loop overwrites a key set earlier. A .dds
            // in Widgets therefore replaces a root .png with the same name.
            foreach (string filePath in Directory.EnumerateFiles(Path.Combine(resourcePath), "*.png"))
            {
                int idx = filePath.LastIndexOfAny(new[] { '\\', '/' }) + 1;
                string fileName = filePath.Substring(idx, filePath.Length - idx);
                string key = fileName.Substring(0, fileName.LastIndexOf('.'));
                Texture2D.textures[key] = VRender.singleton.CreateTextureFromFile(filePath);
            }

            // A missing Characters or Widgets folder makes EnumerateFiles throw, which stops the
            // remaining loads and propagates to the constructor.
            foreach(string filePath in Directory.EnumerateFiles(Path.Combine(resourcePath, "Characters"), "*.png"))
            {
                int idx = filePath.LastIndexOfAny(new[] { '\\', '/' }) + 1;
                string fileName = filePath.Substring(idx, filePath.Length - idx);
                string key = fileName.Substring(0, fileName.LastIndexOf('.'));
                Texture2D.textures[key] = VRender.singleton.CreateTextureFromFile(filePath);
            }

            foreach (string filePath in Directory.EnumerateFiles(Path.Combine(resourcePath, "Widgets"), "*.png"))
            {
                int idx = filePath.LastIndexOfAny(new[] { '\\', '/' }) + 1;
                string fileName = filePath.Substring(idx, filePath.Length - idx);
                string key = fileName.Substring(0, fileName.LastIndexOf('.'));
                Texture2D.textures[key] = VRender.singleton.CreateTextureFromFile(filePath);
            }

            foreach (string filePath in Directory.EnumerateFiles(Path.Combine(resourcePath, "Widgets"), "*.dds"))
            {
                int idx = filePath.LastIndexOfAny(new[] { '\\', '/' }) + 1;
                string fileName = filePath.Substring(idx, filePath.Length - idx);
                string key = fileName.Substring(0, fileName.LastIndexOf('.'));
                Texture2D.textures[key] = VRender.singleton.CreateTextureFromFile(filePath);
            }
        }

        /*----- setup -----*/

        private void Setup()
        {
            // A second constructor reuses the static state from the first Setup instead of
            // rebuilding the scene.
            if (setupComplete)
            {
                return;
            }

            try
            {
                // Timing and input start first because the Awake and Start calls below may use
                // them.
                Time.Start();
                Input.InitInput();

                // determine current application
                GetCurrentApp();
                // Passing setup = true makes this a LIBRARY_ADD event that carries the process
                // name.
                SendDiagnostic(
                    true,
                    appName,
                    false,
                    false,
                    "",
                    "");

                // setup v-system overlay
                var systemObject = new GameObject();
                // The system GameObject hosts the tap listener and the loader that builds the
                // overlay from v-system.json.
                systemObject.AddComponent<TapListener>();
                var systemController = systemObject.AddComponent<LoadController>();
                systemController.ReadFrom(resourcePath + "\\v-system.json");

                // grab other references (v-system and appLibrary)
                webPane       = systemObject.GetComponentInChildren<WebPane>();
                // Both hands must exist in the loaded scene, because Draw reads their
                // FocusingWebPane every frame.
                LeftHand      = GameObject.Find("LeftHand").GetComponent<Hand>();
                RightHand     = GameObject.Find("RightHand").GetComponent<Hand>();

                // call Start for all controllers
                VEngineCommon.renderQueues.Add(2000);
                // This works on an array copy and runs every Awake before any Start, so a Start
                // can rely on all enabled, active behaviours having finished Awake.
                var behaviors = VEngineCommon.behaviors.ToArray();

                foreach (var behavior in behaviors)
                {
                    if (behavior.enabled && behavior.gameObject.activeInHierarchy)
                    {
                        behavior.Awake();
                    }
                }
                foreach (var behavior in behaviors)
                {
                    if (behavior.enabled && behavior.gameObject.activeInHierarchy)
                    {
                        behavior.Start();
                    }
                }

                // turn off all scene objects that may be visible
                var sceneObjects = Object.FindObjectsOfType<SceneObject>();

                // Each scene object with a VISIBLE state is switched to NONBEING through a
                // StateChange impulse, so the overlay starts hidden.
                foreach (var sceneObject in sceneObjects)
                {
                    if (sceneObject.HasState(SceneObject.StateType.VISIBLE))
                    {
                        new Impulse(ImpulseType.StateChange).Issue(new ImpulseDetails
                        {
                            State = sceneObject.GetState(SceneObject.StateType.VISIBLE),
                            ToState = State.StatusType.NONBEING
                        });
                    }
                }

                new Impulse(ImpulseType.Initialize).Issue(new ImpulseDetails());

                // Runs after the behaviours have started, because it looks up the MainMenu object
                // and fills its slots.
                LoadBookmarks();

                // start a thread which we'll use to handle messages
                new Thread(() =>
                {
                    // This background thread runs for the life of the process. Each pass opens the
                    // inbound buffer if needed, drains it with a 100 ms read timeout, and then
                    // sleeps 15 ms.
                    while (true)
                    {
                        // A failed open is swallowed and retried on the next pass, so the thread
                        // keeps polling until the buffer can be opened.
                        if (injectorBuffer == null)
                        {
                            try
                            {
                                injectorBuffer = new CircularBuffer(VShared.Constants.INJECTOR_BUFFER_PREFIX + Process.GetCurrentProcess().Id);
                            }
                            catch
                            {
                            }
                        }

                        if (injectorBuffer != null)
                        {
                            VShared.IPCMessage message = null;
                            // FromIntPtr fills message from the shared bytes. The inner loop keeps
                            // reading until a read returns nothing within 100 ms.
                            while (injectorBuffer.Read(ptr => VShared.IPCMessage.FromIntPtr(ptr, ref message), 100) > 0)
                            {
                                // Messages go through the concurrent queue because this thread and
                                // the drawing thread both touch it. Draw handles them on its next
                                // non-eye call.
                                incomingMessages.Enqueue(message);
                            }
                        }

                        Thread.Sleep(15);
                    }
                }) { IsBackground = true }.Start();

                systemObject               = new GameObject();
                systemObject.transform.position = new Vector3(0.0f, 1.0f, -10.0f);

                new Impulse(ImpulseType.Initialize).Issue(new ImpulseDetails());
            }
            catch (Exception e)
            {
                // The error is posted as a FINISH_FAILURE event whose message is the error text,
                // source and stack trace.
                SendDiagnostic(
                    false,
                    appName,
                    false,
                    false,
                    "",
                    "SETUP - " + e.Message + "\n" + e.Source + "\n" + e.StackTrace);
                Debug.Log("exception in Start: " + e.Message);
            }

            // This is set even after an exception, so a failed Setup is not retried by later
            // constructors.
            setupComplete = true;
        }

        /*get current app */
        private static void GetCurrentApp()
        {
            // The app name is the first path segment after three segments that match either word,
            // compared case-insensitively. For C:\A\<word>\Software\Software\Game\bin, the counter
            // reaches 3 at "Game", which becomes appName.
            string currentDirectory = Directory.GetCurrentDirectory();

            // Contains is case-sensitive here, while the segment comparison below ignores case.
            if (currentDirectory.Contains("Oculus\\Software\\Software"))
            {
                string[] directoryPathArray = currentDirectory.Split('\\');
                int index = 0;
                foreach (string pathNode in directoryPathArray)
                {
                    // The test runs before the current segment is counted, so the segment that
                    // follows the third match is the one taken.
                    if (index == 3)
                    {
                        appName = pathNode;
                        break;
                    }
                    if (pathNode.Equals("oculus", StringComparison.CurrentCultureIgnoreCase) ||
                            pathNode.Equals("software", StringComparison.CurrentCultureIgnoreCase))
                    {
                        index++;
                    }
                }
            }

            if (!string.IsNullOrEmpty(appName))
            {
                Dictionary<string, AppSettings> appNameToSettings = new Dictionary<string, AppSettings>();
                if (appNameToSettings.ContainsKey(appName))
                {
                    VEngineCommon.currentApp = appNameToSettings[appName];
                }
            }
        }

        /// <summary>
        /// Default bookmarks load first, so a user bookmark whose url repeats a default is dropped.
        /// </summary>
        public static void LoadBookmarks()
        {
            try
            {

                // The user file sits one level above the module folder, and the default file sits
                // in the resources folder.
                string customBookmarkPath = moduleDirectory + @"\..\v-user-bookmarks.json";
                string defaultBookmarkPath = resourcePath + @"\v-default-bookmarks.json";

                List<Bookmark> bookmarkList = new List<Bookmark>();

                // Either file may be absent. With neither, the list stays empty and the menu is
                // not touched.
                if (File.Exists(defaultBookmarkPath))
                {
                    string defaultBookmark = File.ReadAllText(defaultBookmarkPath);
                    // A file that fails to parse, or parses to null, throws. The catch then
                    // abandons all bookmarks, including ones already read.
                    List<Bookmark> bookmarks = JsonConvert.DeserializeObject<List<Bookmark>>(defaultBookmark);
                    foreach (Bookmark bookmark in bookmarks)
                    {
                        bookmarkList.Add(bookmark);
                    }
                }

                if (File.Exists(customBookmarkPath))
                {
                    string customBookmark = File.ReadAllText(customBookmarkPath);
                    List<Bookmark> bookmarks = JsonConvert.DeserializeObject<List<Bookmark>>(customBookmark);
                    foreach (Bookmark customBook in bookmarks)
                    {
                        // A custom bookmark is used only when no earlier bookmark has the same
                        // url. It is added to the list; SetBookmark places each by its index, so
                        // a later bookmark for the same slot wins.
                        Bookmark currentBook = bookmarkList.Find((Bookmark testBookmark) =>
                        {
                            return testBookmark.url == customBook.url;
                        });

                        if (currentBook == null)
                        {
                            // insert the bookmark
                            bookmarkList.Add(customBook);
                        }
                    }
                }

                // MainMenu is only looked up when there is something to set, and entries are
                // applied in list order.
                if (bookmarkList.Count > 0)
                {
                    MainMenu mainMenu = Object.FindObjectOfType<MainMenu>();
                    foreach (Bookmark bookmark in bookmarkList)
                    {
                        mainMenu.SetBookmark(bookmark.index, bookmark.url, bookmark.title, bookmark.icon);
                    }
                }

            }
            catch (Exception e)
            {
                Debug.Log("Could not load bookmarks: " + e.Message);
            }
        }

        /*----- browser interaction -----*/

        public static void AppLoad(string url)
        {
            // browserReady goes false so that no frames from the previous page are copied until
            // the new page reports pageLoaded.
            browserActive = true;
            browserReady = false;
            // A non-empty url with the other flags false is sent as a DOWNLOAD event with the url
            // as its message.
            SendDiagnostic(false, appName, false, false, url, "");

            // load a blank page on the surface until we have a valid one ready to go
            webMaterial.mainTexture = Texture2D.textures["browserWhite"];

            // set initial URL in the browser
            JsonObject json = new JsonObject(self =>
            {
                self.AddField("url", url);
            });
            // The JSON object {"url": ...} travels as a string message. It is written to the
            // browser on the next Draw that has the outbound buffer open.
            messages.Enqueue(new VShared.IPCMessageString(json.ToString()));


            // create the texture we're going to render on
            webTex = VRender.singleton.CreateWebTexture(browserWidth, browserHeight);

            VEngine.lastLoadedUrl = url;
        }

        private static void UpdateWebTexture()
        {
            // Returns without work until a material exists and AppLoad has created the texture.
            if (webMaterial == null)
            {
                return;
            }

            if (webTex == null)
            {
                return;
            }

            if (imageBuffer == null)
            {
                try
                {
                    // Unlike the circular buffers, this name ends in a fixed 0 rather than a
                    // process id. A failed open skips this frame and is retried on the next call.
                    imageBuffer = new BufferReadWrite(VShared.Constants.IMAGE_BUFFER_PREFIX + "0");
                }
                catch
                {
                    return;
                }
            }

            try
            {
                // Waits up to 100 ms for the read lock. On a timeout the frame is skipped, but the
                // material is still pointed at webTex below.
                if (imageBuffer.AcquireReadLock(100))
                {
                    imageBuffer.Read(out ImageDetails imageDetails, 0L);

                    // A zero height means no frame has been written yet, and a repeated Id means
                    // the frame was already copied. For example, Id 7 seen twice is copied once.
                    if (imageDetails.Height > 0 && imageDetails.Id != previousImageId)
                    {
                        previousImageId = imageDetails.Id;
                        // Pixels start right after the header, so the read offset is the header's
                        // size. The copy uses the width, height and stride the header gives.
                        imageBuffer.Read(ptr =>
                        {
                            VRender.singleton.CopyWebTexture(
                                webTex,
                                ptr,
                                imageDetails.Width,
                                imageDetails.Height,
                                imageDetails.Stride);
                        }, FastStructure<ImageDetails>.Size);
                    }
                    imageBuffer.ReleaseReadLock();
                }

                // The material is switched from the blank page to the web texture even when no new
                // frame arrived.
                webMaterial.mainTexture = webTex;

            }
            catch
            {
                // Dropping the buffer makes the next call reopen it rather than reuse a failed
                // handle.
                imageBuffer = null;
            }
        }

        /*----- drawing -----*/
        public void Draw(IntPtr info)
        {
            try
            {
                // The VDraw is marshalled from the native caller's pointer on every call.
                VDraw vDraw = Marshal.PtrToStructure<VDraw>(info);
                freshTracking = vDraw.freshTracking;

                // Time, behaviours, browser input and IPC only run on calls where eye is false.
                // DrawEye below runs on every call.
                if (!vDraw.eye)
                {
                    Time.Update();
                    VEngineCommon.Update();

                    if (browserActive && webPointer != null)
                    {
                        var webPointerPosition = webPointer.transform.localPosition;
                        // Pane-local coordinates become browser pixels, with y flipped. For
                        // example, local (0.25, 0.25) gives x = (0.25 + 0.5) × 1200 = 900 and y =
                        // (-0.25 + 0.5) × 1200 = 300.
                        webPointerPosition.x = (webPointerPosition.x + 0.5f) * browserWidth;
                        webPointerPosition.y = (-webPointerPosition.y + 0.5f) * browserHeight;

                        // send a move event to the browser if we're positioned somewhere else
                        if (Vector3.Distance(webPointerPosition, pointerPosition) > 0.01f)
                        {
                            // A Move is only queued when the pointer has moved more than 0.01
                            // pixels since the last non-eye call.
                            messages.Enqueue(new VShared.IPCMessageMouseEvent(
                                (int)webPointerPosition.x,
                                (int)webPointerPosition.y,
                                MouseEvent.Type.Move));
                        }

                        // Remembered whether or not a Move was sent, so small drifts do not add up
                        // into a move.
                        pointerPosition = webPointerPosition;

                        // scroll controls

                        if (webPane.IsScrollable())
                        {
                            // when user uses controller joystick, scroll the page

                            // scroll up and down
                            if (Mathf.Abs(Input.GetAxis("AltVertical")) > scrollDeadZone)
                            {
                                // The vertical wheel amount goes in the fifth argument, after a
                                // zero horizontal amount. An axis of 0.5 over 0.016 s sends 12.
                                messages.Enqueue(new VShared.IPCMessageMouseEvent(
                                        (int)webPointerPosition.x,
                                        (int)webPointerPosition.y,
                                        MouseEvent.Type.Wheel,
                                        0,
                                        (int)(Input.GetAxis("AltVertical") * Time.deltaTime * scrollSpeed)));
                            }

                            // scroll left/right
                            if (Mathf.Abs(Input.GetAxis("AltHorizontal")) > scrollDeadZone)
                            {
                                // The horizontal amount is the fourth argument and is negated
                                // relative to the axis.
                                messages.Enqueue(new VShared.IPCMessageMouseEvent(
                                        (int)webPointerPosition.x,
                                        (int)webPointerPosition.y,
                                        MouseEvent.Type.Wheel,
                                        -(int)(Input.GetAxis("AltHorizontal") * Time.deltaTime * scrollSpeed)));
                            }

                            // when user uses ctrl+arrow keys, scroll the page

                            // scroll down
                            if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) && Input.GetKey(KeyCode.DownArrow))
                            {
                                // Ctrl+arrow scrolling uses a fixed half deflection, 0.5 × 0.016 ×
                                // 1500 = 12 per 0.016 s frame. Down is negative and up is positive
                                // in the fifth argument.
                                messages.Enqueue(new VShared.IPCMessageMouseEvent(
                                        (int)webPointerPosition.x,
                                        (int)webPointerPosition.y,
                                        MouseEvent.Type.Wheel,
                                        0,
                                        -(int)(0.5f * Time.deltaTime * scrollSpeed)));
                            }

                            // scroll up
                            if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) && Input.GetKey(KeyCode.UpArrow))
                            {
                                messages.Enqueue(new VShared.IPCMessageMouseEvent(
                                        (int)webPointerPosition.x,
                                        (int)webPointerPosition.y,
                                        MouseEvent.Type.Wheel,
                                        0,
                                        (int)(0.5f * Time.deltaTime * scrollSpeed)));
                            }

                            // scroll left
                            if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) && Input.GetKey(KeyCode.LeftArrow))
                            {
                                // Ctrl+Left sends a positive horizontal amount and Ctrl+Right a
                                // negative one, matching the negated joystick direction above.
                                messages.Enqueue(new VShared.IPCMessageMouseEvent(
                                        (int)webPointerPosition.x,
                                        (int)webPointerPosition.y,
                                        MouseEvent.Type.Wheel,
                                        (int)(0.5f * Time.deltaTime * scrollSpeed)));
                            }

                            // scroll right
                            if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) && Input.GetKey(KeyCode.RightArrow))
                            {
                                messages.Enqueue(new VShared.IPCMessageMouseEvent(
                                        (int)webPointerPosition.x,
                                        (int)webPointerPosition.y,
                                        MouseEvent.Type.Wheel,
                                        -(int)(0.5f * Time.deltaTime * scrollSpeed)));
                            }
                        }

                        // button controls
                        if (Input.GetAxis("Submit") > 0.0f ||
                            Input.GetKeyDown(KeyCode.Return) ||
                             (Input.GetAxis("LeftIndexTrigger") > 0 && LeftHand.FocusingWebPane == webPane) ||
                            (Input.GetAxis("RightIndexTrigger") > 0 && RightHand.FocusingWebPane == webPane))
                        {
                            // A Click is queued only on the frame the press starts, and only when
                            // the pane's ACTIVE status is BEING. buttonDown is set either way, so
                            // a press that starts off the pane never clicks while it is held.
                            if (!buttonDown && webPane.GetState(SceneObject.StateType.ACTIVE).Status == State.StatusType.BEING)
                            {
                                messages.Enqueue(new VShared.IPCMessageMouseEvent(
                                        (int)webPointerPosition.x,
                                        (int)webPointerPosition.y,
                                        MouseEvent.Type.Click));
                            }
                            buttonDown = true;
                        }
                        // mouse up
                        else
                        {
                            // ONLY send mouseUp events if the mouse is over an active SceneObject
                            if (buttonDown && webPane.GetState(SceneObject.StateType.ACTIVE).IsOn())
                            {
                                // send another mouse event to the browser
                                messages.Enqueue(new VShared.IPCMessageMouseEvent(
                                        (int)webPointerPosition.x,
                                        (int)webPointerPosition.y,
                                        MouseEvent.Type.Click,
                                        0,
                                        0,
                                        true));
                            }
                            // Cleared on every call without a press, so the next press counts as
                            // new.
                            buttonDown = false;
                        }

                        // text controls
                        KeyboardInput();

                        // check for Ctrl + V
                        if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                        {
                            // Ctrl+V pastes into the input bar when it is active, and otherwise
                            // asks the browser to paste. KeyboardInput returns early on this
                            // frame, so V is not also typed.
                            if (Input.GetKeyDown(KeyCode.V))
                            {
                                if (webPane.InputBar.GetState(SceneObject.StateType.ACTIVE).IsOn())
                                {
                                    // need to run in a new thread due to weird threading issue
                                    var clipThread = new Thread(() =>
                                    {
                                        // Clipboard access needs an STA thread. If the thread has
                                        // not set clipString when the check below runs, the text
                                        // is applied on a later Draw.
                                        clipString = Clipboard.GetText();
                                    });

                                    // set thread to STA mode so it can interop with other STA threads
                                    clipThread.SetApartmentState(ApartmentState.STA);
                                    clipThread.Start();
                                }
                                else
                                {
                                    // The browser handles this paste itself, so no clipboard text
                                    // is read here.
                                    messages.Enqueue(new VShared.IPCMessageString(VShared.Constants.PASTE_EVENT));
                                }
                            }
                        }
                    }

                    // clipString is set from the `if` above so it must be in its own `if` so we
                    // can use it in the same update loop
                    if (!string.IsNullOrEmpty(clipString))
                    {
                        // Only non-empty text replaces the input bar's text. Clearing clipString
                        // stops it from being applied twice.
                        webPane.InputBar.Text = clipString;
                        clipString = null;
                    }

                    if (browserReady)
                    {
                        // Frames are only copied after pageLoaded has arrived for the current
                        // page.
                        UpdateWebTexture();
                    }

                    // Runs after every key and axis check of this call has read the current input
                    // state.
                    Input.UpdateInput(vDraw);

                    // send out IPC messages
                    if (injecteeBuffer == null)
                    {
                        try
                        {
                            // The outbound buffer is opened lazily. Until it opens, messages keep
                            // accumulating in the queue and are all sent once it does.
                            injecteeBuffer = new CircularBuffer(VShared.Constants.INJECTEE_BUFFER_PREFIX + Process.GetCurrentProcess().Id);
                        }
                        catch { }
                    }

                    if (injecteeBuffer != null)
                    {
                        // send any messages we have
                        while (messages.Count > 0)
                        {
                            VShared.IPCMessage message = messages.Dequeue();
                            // Messages are written in the order they were queued, so a press
                            // always precedes its release.
                            injecteeBuffer.Write(message.ToIntPtr, 0);
                        }
                    }

                    // check for incoming IPC messages
                    while (incomingMessages.Count > 0 && incomingMessages.TryDequeue(out VShared.IPCMessage message))
                    {
                        // Only String messages are acted on. Messages of other types are dequeued
                        // and dropped.
                        switch (message.type)
                        {
                            case VShared.IPCMessage.Type.String:
                                VShared.IPCMessageString stringMessage = (VShared.IPCMessageString)message;

                                // special message no the web page to focus/unfocus input
                                switch (stringMessage.message)
                                {
                                    case "focusOn":
                                        new Impulse(WebPane.InputFocusOn).Issue(new ImpulseDetails());
                                        break;
                                    case "focusOff":
                                        new Impulse(WebPane.InputFocusOff).Issue(new ImpulseDetails());
                                        break;
                                    case "pageLoaded":
                                        new Impulse(WebPane.PageLoaded).Issue(new ImpulseDetails());
                                        // From here on, UpdateWebTexture copies frames on each
                                        // non-eye call.
                                        browserReady = true;
                                        break;
                                }
                                break;
                        }
                    }
                }

                // render the geometry
                VRender.singleton.DrawEye(vDraw);
            }
            catch (Exception e)
            {
                // The exception is logged and posted as a FINISH_FAILURE event. The next Draw call
                // starts fresh.
                Debug.Log("draw exception" + e.Message);
                SendDiagnostic(
                    false,
                    appName,
                    false,
                    false,
                    "",
                    "DRAW - " + e.Message + "\n" + e.Source + "\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Each navigation helper queues one BrowserEvent of its type, which reaches the browser on
        /// the next Draw flush.
        /// </summary>
        public static void BrowserBack()
        {
            VShared.BrowserEvent browserEvent = new VShared.BrowserEvent ();
            browserEvent.type = VShared.BrowserEvent.Type.BACK;
            messages.Enqueue (new VShared.IPCMessageBrowserEvent (browserEvent));
        }

        public static void BrowserStop()
        {
            VShared.BrowserEvent browserEvent = new VShared.BrowserEvent();
            browserEvent.type = VShared.BrowserEvent.Type.STOP;
            messages.Enqueue (new VShared.IPCMessageBrowserEvent (browserEvent));
        }

        public static void BrowserPause()
        {
            VShared.BrowserEvent browserEvent = new VShared.BrowserEvent ();
            browserEvent.type = VShared.BrowserEvent.Type.PAUSE;
            messages.Enqueue (new VShared.IPCMessageBrowserEvent (browserEvent));
        }
            
        public static void BrowserResume()
        {
            VShared.BrowserEvent browserEvent = new VShared.BrowserEvent ();
            browserEvent.type = VShared.BrowserEvent.Type.RESUME;
            messages.Enqueue (new VShared.IPCMessageBrowserEvent (browserEvent));
        }

        public static void BrowserForward()
        {
            VShared.BrowserEvent browserEvent = new VShared.BrowserEvent ();
            browserEvent.type = VShared.BrowserEvent.Type.FORWARD;
            messages.Enqueue (new VShared.IPCMessageBrowserEvent (browserEvent));
        }

        public static void SendBrowserMouseClickEvent(Vector3 mousePosition, bool mouseUp = false)
        {
            // A pane-local point is mapped to browser pixels just as Draw does, so (0.25, 0.25)
            // becomes (900, 300).
            Vector3 webPointerPosition = mousePosition;
            webPointerPosition.x = (webPointerPosition.x + 0.5f) * browserWidth;
            webPointerPosition.y = (-webPointerPosition.y + 0.5f) * browserHeight;
            messages.Enqueue(new VShared.IPCMessageMouseEvent(
                    (int)webPointerPosition.x,
                    (int)webPointerPosition.y,
                    MouseEvent.Type.Click,
                    0,
                    0,
                    mouseUp));
        }

        public static void SendBrowserKey(string character)
        {
            // Builds one key event from an on-screen key's text, then queues a press and a release
            // for it.
            VShared.IPCKeyEvent browserKeyEvent = new VShared.IPCKeyEvent();

            if (character != null)
            {
                // A one-character string is sent as a char event, using that character's numeric
                // value matched against the key table.
                if (character.Length == 1)
                {
                    browserKeyEvent.Type = charEvent;

                    foreach (InputKeyCheck inputKey in keys)
                    {
                        // The shift code is tested first, so a character equal to both codes of an
                        // entry, such as Space, is sent with the shift modifier. With no break, a
                        // later matching entry overwrites an earlier one.
                        if (inputKey.shiftCode == Convert.ToInt32(character.ToCharArray()[0]))
                        {
                            browserKeyEvent.WindowsKeyCode = inputKey.shiftCode;
                            browserKeyEvent.Modifiers = shiftDownFlag;
                        }
                        else if (inputKey.code == Convert.ToInt32(character.ToCharArray()[0]))
                        {
                            browserKeyEvent.WindowsKeyCode = inputKey.code;
                        }
                    }
                }
            }

            // check for keychanged to "go" and send the keydown event and native key code to submit the url
            if (character != null && character == "GO")
            {
                // "GO" and "DELETE" become key-down events with the native code of Return and
                // Backspace, used as both the native and the Windows code.
                browserKeyEvent.NativeKeyCode = Input.ToNativeKey(KeyCode.Return);
                browserKeyEvent.WindowsKeyCode = Input.ToNativeKey(KeyCode.Return);
                browserKeyEvent.Type = keyDownEvent;
            }

            // check for keychanged to "delete" and send a backspace
            if (character != null && character == "DELETE")
            {
                browserKeyEvent.NativeKeyCode = Input.ToNativeKey(KeyCode.Backspace);
                browserKeyEvent.WindowsKeyCode = Input.ToNativeKey(KeyCode.Backspace);
                browserKeyEvent.Type = keyDownEvent;
            }

            // Every call sends a down event with the chosen type followed by an up event, so
            // on-screen keys are never left held.
            QueueEventOnKeyDown(browserKeyEvent, browserKeyEvent.Type);
            QueueEventOnKeyUp(browserKeyEvent);
        }

        /// <summary>
        /// One event object carries the modifiers for every key sent this frame, and each send
        /// overwrites its code and type.
        /// </summary>
        private static void KeyboardInput()
        {
            var e = new VShared.IPCKeyEvent();

            // translate modifiers
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                // Modifiers are bit flags, so holding Shift and Control gives 2 | 4 = 6.
                e.Modifiers |= shiftDownFlag;
            }

            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            {
                e.Modifiers |= controlDownFlag;
                if (Input.GetKeyDown(KeyCode.V))
                {
                    // Returns before any key is sent on the frame Ctrl+V goes down, leaving the
                    // paste to Draw.
                    return;
                }
            }

            foreach (InputKeyCheck inputKey in VEngine.keys)
            {
                // setup key Down Event
                if (Input.GetKeyDown(inputKey.keyCode))
                {
                    Debug.Log(Input.KeyCodeToD_Index(inputKey.keyCode));
                    // Table keys go out as char events on press and as key-up events on release,
                    // using the shifted code while Shift is held.
                    e.WindowsKeyCode = inputKey.code;

                    if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                    {
                        e.WindowsKeyCode = inputKey.shiftCode;
                    }
                    QueueEventOnKeyDown(e, charEvent);
                }

                // setup key Up events
                if (Input.GetKeyUp(inputKey.keyCode))
                {
                    e.WindowsKeyCode = inputKey.code;
                    if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                    {
                        e.WindowsKeyCode = inputKey.shiftCode;
                    }
                    QueueEventOnKeyUp(e);
                }
            }

            // check for system keys
            ProcessSystemKey(e, KeyCode.Backspace);
            // Non-character keys are sent with native codes from Input.ToNativeKey: type 0 on
            // press and key-up on release.
            ProcessSystemKey(e, KeyCode.Return);
            ProcessSystemKey(e, KeyCode.Tab);
            ProcessSystemKey(e, KeyCode.CapsLock);
            ProcessSystemKey(e, KeyCode.LeftShift);
            ProcessSystemKey(e, KeyCode.RightShift);
            ProcessSystemKey(e, KeyCode.LeftControl);
            ProcessSystemKey(e, KeyCode.RightControl);
            ProcessSystemKey(e, KeyCode.LeftAlt);
            ProcessSystemKey(e, KeyCode.RightAlt);
            ProcessSystemKey(e, KeyCode.KeypadEnter);
            ProcessSystemKey(e, KeyCode.LeftArrow);
            ProcessSystemKey(e, KeyCode.RightArrow);
            ProcessSystemKey(e, KeyCode.UpArrow);
            ProcessSystemKey(e, KeyCode.DownArrow);
            ProcessSystemKey(e, KeyCode.Home);
            ProcessSystemKey(e, KeyCode.End);
            ProcessSystemKey(e, KeyCode.Insert);
            ProcessSystemKey(e, KeyCode.Delete);
            ProcessSystemKey(e, KeyCode.PageUp);
            ProcessSystemKey(e, KeyCode.PageDown);
        }

        private static void ProcessSystemKey(VShared.IPCKeyEvent e, KeyCode key, bool isSystemKey = false, int type = 0)
        {
            // Every call from KeyboardInput passes the default, so IsSystemKey is set false on the
            // shared event.
            e.IsSystemKey = isSystemKey;
            if (Input.GetKeyDown(key))
            {
                e.NativeKeyCode = Input.ToNativeKey(key);
                e.WindowsKeyCode = Input.ToNativeKey(key);
                QueueEventOnKeyDown(e, 0);
            }
            if (Input.GetKeyUp(key))
            {
                e.NativeKeyCode = Input.ToNativeKey(key);
                e.WindowsKeyCode = Input.ToNativeKey(key);
                QueueEventOnKeyUp(e);
            }
        }

        private static void QueueEventOnKeyDown(VShared.IPCKeyEvent e, int type = 0)
        {
            // The type is set on the event before it is wrapped in a message and queued.
            e.Type = type;
            messages.Enqueue(new VShared.IPCMessageKeyEvent(e));
        }

        private static void QueueEventOnKeyUp(VShared.IPCKeyEvent e)
        {
            e.Type = keyUpEvent;
            messages.Enqueue(new VShared.IPCMessageKeyEvent(e));
        }

        ///////////////////////////////////////
		// PUBLIC API

        public void SetEnabled(bool enabled)
        {
            // Only the renderer's visibility flag changes. Input and IPC handling in Draw carry
            // on.
            VRender.singleton.visible = enabled;
        }
			
		/*INPUT BLOCKER*/
		public static void SetInputBlocked(bool blocked) {
			// The native call comes first, so if it throws, IsInputBlocked keeps its old value.
			_SetInputBlocked (blocked);
			IsInputBlocked = blocked;
		}

        /* Tally # of people gazing/tapping on a period*/
        public static void SendDiagnostic(
            bool setup,
            string appName,
            bool invoked,
            bool gazed,
            string urlLoaded,
            string errorMsg) {

            // The first true condition picks the event type, in the order setup, invoked, gazed,
            // URL, error, and otherwise START. For example, setup false with only an error gives
            // FINISH_FAILURE.
            string eventType = setup ? "LIBRARY_ADD" :
                               invoked ? "VIEW" :
                               gazed ? "FINISH_SUCCESS" :
                               !String.IsNullOrEmpty(urlLoaded) ? "DOWNLOAD" :
                               !String.IsNullOrEmpty(errorMsg) ? "FINISH_FAILURE" :
                               "START";

            // The message follows the same priority: the process name, a fixed invoke label, the
            // URL or the error text.
            string message = setup ? Process.GetCurrentProcess().ProcessName :
                             invoked ? "TAP_INVOKE" :
                             gazed ? "GAZE_INVOKE" :
                             !String.IsNullOrEmpty(urlLoaded) ? urlLoaded :
                             !String.IsNullOrEmpty(errorMsg) ? errorMsg :
                             "unkown";
           
			SendDiagnostic(eventType, message);
        }

        public static void SendDiagnostic(string message)
        {
            // A plain message goes out as a VIEW event.
            SendDiagnostic("VIEW", message);
        }

        public static void SendDiagnostic(string eventType, string message)
        {
            // if the same message keeps repeating, cancel sending.
            if (message == lastMessage)
            {
                // A message equal to the previous one counts as a repeat. The first send and five
                // repeats go out; the seventh identical call and later ones are skipped until a
                // different message arrives.
                repeatCount++;
            }
            else
            {
                repeatCount = 0;
            }

            if (repeatCount > 5)
            {
                return;
            }

            lastMessage = message;

            // The id starts empty, so the file is read on the first call. If reading throws, the
            // id stays empty and the read is retried on the next call.
            if (customerId == "")
            {
                try
                {
                    string customerIdPath = moduleDirectory + @"\..\userInfo";
                    if (!File.Exists(customerIdPath))
                    {
                        customerId = "unkown";
                    }
                    else
                    {
                        // The whole file text, unchanged, becomes the id.
                        customerId = File.ReadAllText(customerIdPath);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("couldn't determine unique user: " + e.Message);
                }

            }

            // The upload starts asynchronously. Its result is not observed here, and the catch
            // only sees exceptions raised while starting it.
            using (WebClient client = new WebClient())
            {
                try
                {
                    var postData = new System.Collections.Specialized.NameValueCollection();
                    postData.Add("appId", "1");
                    // A null event type falls back to VIEW.
                    postData.Add("eventType", eventType == null ? "VIEW" : eventType );
                    // The process id ties together all events from one run.
                    postData.Add("runId", Process.GetCurrentProcess().Id.ToString());
                    // systemInfo carries the chosen message, while the field named message carries
                    // the customer id.
                    postData.Add("systemInfo", message);
                    postData.Add("message", customerId);

                    client.UploadValuesAsync(new Uri("https://app.diagnostics.example/rest/diagnostic"), "POST", postData);
                }
                catch (Exception e)
                {
                    Console.WriteLine("couldn't send initial diagnostic: " + e.Message);
                }
            }
        }
    }
}
