/*
 * Defines IPC message types for mouse, key and browser events, along with helpers for size
 * formatting, a per-install customer id, diagnostic posting and array slicing. Each message class
 * tags its payload with a Type value and fills the payload in one of two ways: from arguments, or
 * through the pointer constructor from the base IPCMessage with a running byte count. Util keeps
 * static state: the customer id loaded by EnsureCustomer, which SendDiagnosticMessage calls before
 * posting, and the last message with its repeat count, used to suppress floods.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Net;
using System.Runtime.InteropServices;

namespace VShared
{
    public class IPCMessageMouseEvent : IPCMessage<MouseEvent>
    {
        public override Type type
        {
            get { return Type.MouseEvent; }
        }
        /// <summary>
        /// Fills the payload from arguments; the defaults give a Move event with zero wheel deltas
        /// and mouseUp false.
        /// </summary>
        public IPCMessageMouseEvent(int x, int y, MouseEvent.Type type = MouseEvent.Type.Move, int wheelDeltaX = 0, int wheelDeltaY = 0, bool mouseUp = false)
        {
            this.data.x = x;
            this.data.y = y;
            this.data.type = type;
            this.data.wheelDeltaX = wheelDeltaX;
            this.data.wheelDeltaY = wheelDeltaY;
            this.data.mouseUp = mouseUp;
        }

        public IPCMessageMouseEvent(IntPtr intPtr, ref int totalBytes) : base(intPtr, ref totalBytes) { }
    }

    public struct IPCKeyEvent
    {
        public bool FocusOnEditableField;
        public bool IsSystemKey;
        public int Modifiers;
        public int NativeKeyCode;
        public int Type;
        public int WindowsKeyCode;

        public override string ToString()
        {
            return "";
        }
    }

    public class IPCMessageKeyEvent : IPCMessage<IPCKeyEvent>
    {
        public override Type type
        {
            get { return Type.KeyEvent; }
        }
        public IPCMessageKeyEvent(IPCKeyEvent e)
        {
            this.data = e;
        }
        public IPCMessageKeyEvent(IntPtr intPtr, ref int totalBytes) : base(intPtr, ref totalBytes) { }
    }

    public struct BrowserEvent
    {
        public Type type;
        public override string ToString()
        {
            return "";
        }

        public enum Type
        {
            BACK,
            STOP,
            PAUSE,
            RESUME,
            FORWARD,
        }
    }

    public class IPCMessageBrowserEvent : IPCMessage<BrowserEvent>
    {
        public override Type type
        {
            get { return Type.BrowserEvent; }
        }
        public IPCMessageBrowserEvent(BrowserEvent e)
        {
            this.data = e;
        }
        public IPCMessageBrowserEvent(IntPtr intPtr, ref int totalBytes) : base(intPtr, ref totalBytes) { }
    }

    public static class Util
    {
        /// <summary>
        /// Empty means not yet loaded; EnsureCustomer fills it from, or writes it to, the userInfo
        /// file in the working directory.
        /// </summary>
        static string customerId = string.Empty;
        const string diagnosticUrl = "https://app.diagnostics.example";
        static int repeatCount = 0;
        static string lastMessage;

        /// <summary>
        /// Divides by 1024 up to three times, so 1536 gives "1.50KB"; the test is strict, so
        /// exactly 1024 stays "1024.00B", and anything larger than the GB range still shows in GB.
        /// </summary>
        public static string SizeToString(double size)
        {
            string unit = "B";
            if(size > 1024) { unit = "KB"; size /= 1024; }
            if(size > 1024) { unit = "MB"; size /= 1024; }
            if(size > 1024) { unit = "GB"; size /= 1024;  }
            return string.Format("{0:f2}" + unit, size);
        }

        public static bool IsKnownCustomer() {
            // True once an id is loaded or the userInfo file exists, without reading the file.
            return customerId != String.Empty || File.Exists("userInfo");
        }

        /// <summary>
        /// On failure customerId stays empty, so a later call tries again.
        /// </summary>
        public static void EnsureCustomer()
        {
            if (customerId == string.Empty)
            {
                try
                {
                    if (!File.Exists("userInfo"))
                    {
                        customerId = Guid.NewGuid().ToString();
                        File.WriteAllText("userInfo", customerId);
                    }
                    else
                    {
                        customerId = File.ReadAllText("userInfo");
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Couldn't determine unique user: " + e.Message);
                }
            }
        }

        public static void SendDiagnosticMessage(string code, string message, bool synchronous = false)
        {
            // repeatCount counts consecutive identical messages: six identical sends in a row go
            // out, and the seventh onward is dropped until a different message arrives.
            if(message == lastMessage)
            {
                repeatCount++;
            }
            else
            {
                repeatCount = 0;
            }
            if(repeatCount > 5)
            {
                return;
            }
            lastMessage = message;
            EnsureCustomer();
            bool? isStartup = null;
            // Only START events check for the startup-folder shortcut; if that check fails,
            // isStartup stays null and no suffix is added.
            if (code == "START")
            {
                try
                {
                    var startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                    var shortcutFile = System.IO.Path.Combine(startup, Constants.startUpShortcut);
                    isStartup = File.Exists(shortcutFile);
                }
                catch (Exception e)
                {
                    Console.WriteLine("couldn't check startup: " + e.Message);
                }
            }
            using (var client = new WebClient())
            {
                try
                {
                    NameValueCollection values = new NameValueCollection();
                    values.Add("appId", "1");
                    values.Add("eventType", code);
                    values.Add("runId", Process.GetCurrentProcess().Id.ToString());
                    values.Add("systemInfo", message + (isStartup.HasValue && isStartup.Value ? " on startup" : ""));
                    values.Add("message", customerId);
                    // The synchronous path blocks until the server replies, while the asynchronous
                    // one returns at once; errors thrown by either call are caught and logged.
                    if (synchronous)
                    {
                        var response = client.UploadValues(new Uri(diagnosticUrl + "/rest/diagnostic"), "POST", values);
                        string responseString = Encoding.Default.GetString(response);
                    }
                    else
                    {
                        client.UploadValuesAsync(new Uri(diagnosticUrl + "/rest/diagnostic"), "POST", values);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Couldn't send diagnostic: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Copies length elements starting at index into a new array; Array.Copy throws if the
        /// range goes past the end of data.
        /// </summary>
        public static T[] SubArray<T>(this T[] data, int index, int length)
        {
            T[] result = new T[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }
    }
}
