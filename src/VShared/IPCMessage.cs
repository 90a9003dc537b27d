/*
 * Serializes messages to and from raw memory addressed by an IntPtr. Every message begins with its
 * Type tag, written as a 4-byte int by the base ToIntPtr. Each subclass writes its payload right
 * after the tag and returns the total bytes written. FromIntPtr reads the tag and picks a subclass
 * constructor, which reads the payload starting just past the tag and adds the bytes it consumed
 * to a running count. Reader and writer must therefore agree on field layout and order.
 */
using System;
using System.Runtime.InteropServices;
using SharedMemory;

namespace VShared
{
    public abstract class IPCMessage
    {
        public enum Type
        {
            Null,
            String,
            MouseEvent,
            KeyEvent,
            BrowserEvent
        }

        public abstract Type type { get; }

        protected IPCMessage()
        { }

        protected IPCMessage(IntPtr intPtr)
        { }

        public virtual int ToIntPtr(IntPtr intPtr)
        {
            // The returned count tells overrides the offset where their payload starts.
            int bytes = 0;
            int temp = (int) type;
            FastStructure<int>.StructureToPtr(ref temp, intPtr);
            bytes += FastStructure<int>.Size;
            return bytes;
        }

        /// <summary>
        /// Returns the number of bytes consumed. On Null or an unrecognized tag, message is left as
        /// passed in and only the 4 tag bytes are counted.
        /// </summary>
        public static int FromIntPtr(IntPtr intPtr, ref IPCMessage message)
        {
            Type type = (Type)FastStructure<int>.PtrToStructure(intPtr);
            IntPtr newPtr = intPtr + FastStructure<int>.Size;
            var totalBytes = FastStructure<int>.Size;
            switch (type)
            {
                case Type.String:
                    // Each subclass constructor starts reading at newPtr and adds its payload size
                    // to totalBytes.
                    message = new IPCMessageString(newPtr, ref totalBytes);
                    break;
                case Type.MouseEvent:
                    message = new IPCMessageMouseEvent(newPtr, ref totalBytes);
                    break;
                case Type.KeyEvent:
                    message = new IPCMessageKeyEvent(newPtr, ref totalBytes);
                    break;
                case Type.BrowserEvent:
                    message = new IPCMessageBrowserEvent(newPtr, ref totalBytes);
                    break;
            }

            return totalBytes;
        }
    }

    public class IPCMessageString : IPCMessage
    {
        public override Type type { get { return Type.String; } }

        public string message { get; }

        public IPCMessageString(string message)
        {
            this.message = message;
        }

        /// <summary>
        /// Expects intPtr to point past the tag, at a 4-byte byte length followed by that many
        /// UTF-8 bytes.
        /// </summary>
        public IPCMessageString(IntPtr intPtr, ref int totalBytes) : base(intPtr)
        {
            int bytes = FastStructure<int>.PtrToStructure(intPtr);
            totalBytes += FastStructure<int>.Size;
            IntPtr newPtr = intPtr + FastStructure<int>.Size;
            byte[] buffer = new byte[bytes];
            FastStructure.ReadArray(buffer, newPtr, 0, bytes);
            message = System.Text.Encoding.UTF8.GetString(buffer);
            totalBytes += bytes;
        }

        public override int ToIntPtr(IntPtr intPtr)
        {
            int bytes = base.ToIntPtr(intPtr);
            var newPtr = intPtr + bytes;
            // The length is counted in UTF-8 bytes, not characters. For example, "hi" gives 4 tag
            // bytes, 4 length bytes and 2 text bytes, so 10 is returned.
            byte[] messageBytes = System.Text.Encoding.UTF8.GetBytes(message);
            int messageSize = messageBytes.Length;
            FastStructure<int>.StructureToPtr(ref messageSize, newPtr);
            bytes += FastStructure<int>.Size;
            newPtr += FastStructure<int>.Size;
            FastStructure.WriteArray(newPtr, messageBytes, 0, messageSize);
            bytes += messageSize;
            return bytes;
        }
    }

    public class IPCMessage<T> : IPCMessage where T : struct
    {
        public T data = new T();

        public override Type type { get; }

        public IPCMessage() { }

        /// <summary>
        /// Reads T directly at intPtr, which FromIntPtr has already moved past the tag. The payload
        /// is exactly FastStructure&lt;T&gt;.Size bytes.
        /// </summary>
        public IPCMessage(IntPtr intPtr, ref int totalBytes) : base(intPtr)
        {
            data = FastStructure<T>.PtrToStructure(intPtr);
            totalBytes += FastStructure<T>.Size;
        }

        public override int ToIntPtr(IntPtr intPtr)
        {
            var bytes = base.ToIntPtr(intPtr);
            IntPtr newPtr = intPtr + bytes;
            // Copies data to the memory just past the tag, so the layout of T alone decides the
            // payload bytes.
            FastStructure<T>.StructureToPtr(ref data, newPtr);
            return bytes + FastStructure<T>.Size;
        }
    }

    /// <summary>
    /// Sequential layout keeps field order fixed, so the struct can be copied to and from memory by
    /// IPCMessage&lt;T&gt;.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct MouseEvent
    {
        public enum Type
        {
            Move,
            Click,
            Wheel
        };

        public int x;
        public int y;
        public int wheelDeltaX;
        public int wheelDeltaY;
        public bool mouseUp;

        public MouseEvent.Type type;

        public override string ToString()
        {
            return type + ", " + x + ", " + y + ", " + wheelDeltaX + ", " + wheelDeltaY;
        }
    }
}
