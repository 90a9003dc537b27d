// Stands in for the browser process, which can't run here: it prints the engine's IPC messages,
// answers them and draws plain frames into the shared image buffer.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using SharedMemory;
using VShared;

namespace Browser
{
    static class Program
    {
        const int Size = 1200;

        struct ImageDetails
        {
            public int Id;
            public int Height;
            public int Stride;
            public int Width;
        }

        static BufferReadWrite image;
        static int frameId;

        static int Main(string[] args)
        {
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            int pid;
            if (args.Length < 1 || !int.TryParse(args[0], out pid))
            {
                Console.WriteLine("usage: Browser <engine process id>");
                return 1;
            }

            var injectee = new CircularBuffer(Constants.INJECTEE_BUFFER_PREFIX + pid, Constants.CIRCULAR_BUFFER_NODE_COUNT, Constants.CIRCULAR_BUFFER_NODE_SIZE);
            var injector = new CircularBuffer(Constants.INJECTOR_BUFFER_PREFIX + pid, Constants.CIRCULAR_BUFFER_NODE_COUNT, Constants.CIRCULAR_BUFFER_NODE_SIZE);
            image = new BufferReadWrite(Constants.IMAGE_BUFFER_PREFIX + "0", FastStructure<ImageDetails>.Size + Size * Size * 4);
            Console.WriteLine("browser: ready for engine " + pid);

            var clock = Stopwatch.StartNew();
            while (true)
            {
                IPCMessage message = null;
                if (injectee.Read(ptr => IPCMessage.FromIntPtr(ptr, ref message), 100) > 0)
                {
                    string answer = Handle(message);
                    if (answer != null)
                    {
                        injector.Write(new IPCMessageString(answer).ToIntPtr, 1000);
                    }
                }
                if (clock.ElapsedMilliseconds >= 1000)
                {
                    clock.Restart();
                    if (!Alive(pid))
                    {
                        break;
                    }
                }
            }

            injectee.Dispose();
            injector.Dispose();
            image.Dispose();
            Console.WriteLine("browser: engine " + pid + " is gone, exiting");
            return 0;
        }

        static string Handle(IPCMessage message)
        {
            switch (message)
            {
                case IPCMessageString text:
                    string url = Url(text.message);
                    if (url == null)
                    {
                        Console.WriteLine("browser: " + text.message);
                        return null;
                    }
                    Console.WriteLine("browser: url " + url);
                    DrawFrame();
                    return "pageLoaded";
                case IPCMessageMouseEvent mouse:
                    Console.WriteLine("browser: mouse " + mouse.data + " up=" + mouse.data.mouseUp);
                    return mouse.data.type == MouseEvent.Type.Click && !mouse.data.mouseUp ? "focusOn" : null;
                case IPCMessageKeyEvent key:
                    var k = key.data;
                    Console.WriteLine("browser: key type=" + k.Type + " code=" + k.WindowsKeyCode + " native=" + k.NativeKeyCode + " mods=" + k.Modifiers);
                    return null;
                case IPCMessageBrowserEvent browserEvent:
                    var type = browserEvent.data.type;
                    Console.WriteLine("browser: event " + type);
                    if (type != BrowserEvent.Type.BACK && type != BrowserEvent.Type.FORWARD)
                    {
                        return null;
                    }
                    DrawFrame();
                    return "pageLoaded";
                default:
                    Console.WriteLine("browser: unknown message");
                    return null;
            }
        }

        static string Url(string message)
        {
            try
            {
                return (string)JObject.Parse(message)["url"];
            }
            catch
            {
                return null;
            }
        }

        // Each frame is one plain colour that changes with its Id.
        static void DrawFrame()
        {
            if (!image.AcquireWriteLock(1000))
            {
                Console.WriteLine("browser: image buffer is locked, frame skipped");
                return;
            }
            try
            {
                var details = new ImageDetails { Id = ++frameId, Height = Size, Stride = Size * 4, Width = Size };
                var row = new byte[details.Stride];
                for (int x = 0; x < row.Length; x += 4)
                {
                    row[x] = (byte)(frameId * 60);
                    row[x + 1] = (byte)(255 - frameId * 60);
                    row[x + 2] = 128;
                    row[x + 3] = 255;
                }
                image.Write(ref details, 0);
                image.Write(ptr =>
                {
                    for (int y = 0; y < Size; y++)
                    {
                        Marshal.Copy(row, 0, ptr + y * details.Stride, row.Length);
                    }
                }, FastStructure<ImageDetails>.Size);
            }
            finally
            {
                image.ReleaseWriteLock();
            }
        }

        static bool Alive(int pid)
        {
            try
            {
                return !Process.GetProcessById(pid).HasExited;
            }
            catch
            {
                return false;
            }
        }
    }
}
