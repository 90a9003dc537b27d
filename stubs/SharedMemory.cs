// A small working replacement of the SharedMemory library, backing each named buffer with a file
// in /dev/shm or the temp folder (Mono on Linux can't open a named memory map from another process).
using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;

namespace SharedMemory
{
    public static class FastStructure
    {
        public static unsafe void ReadArray<T>(T[] buffer, IntPtr source, int index, int count) where T : struct
        {
            Copy(buffer, index, count, (size, pinned) => Buffer.MemoryCopy((void*)source, (void*)pinned, size, size));
        }

        public static unsafe void WriteArray<T>(IntPtr destination, T[] data, int index, int count) where T : struct
        {
            Copy(data, index, count, (size, pinned) => Buffer.MemoryCopy((void*)pinned, (void*)destination, size, size));
        }

        static void Copy<T>(T[] array, int index, int count, Action<long, IntPtr> copy) where T : struct
        {
            if (index < 0 || count < 0 || index + count > array.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }
            int size = Marshal.SizeOf(typeof(T));
            var handle = GCHandle.Alloc(array, GCHandleType.Pinned);
            try
            {
                copy((long)count * size, handle.AddrOfPinnedObject() + index * size);
            }
            finally
            {
                handle.Free();
            }
        }
    }

    public static class FastStructure<T> where T : struct
    {
        public static readonly int Size = Marshal.SizeOf(typeof(T));

        public static T PtrToStructure(IntPtr source)
        {
            return (T)Marshal.PtrToStructure(source, typeof(T));
        }

        public static void StructureToPtr(ref T structure, IntPtr destination)
        {
            Marshal.StructureToPtr(structure, destination, false);
        }
    }

    // The file starts with an int that the creator sets to Magic once its header is written.
    public abstract unsafe class SharedBuffer : IDisposable
    {
        const int Magic = 0x314d4853;
        readonly string path;
        readonly bool owner;
        MemoryMappedFile file;
        MemoryMappedViewAccessor view;
        protected byte* Header;
        protected readonly long Length;

        // A size above zero creates (or replaces) the file; zero opens an existing one.
        protected SharedBuffer(string name, long size)
        {
            string folder = Directory.Exists("/dev/shm") ? "/dev/shm" : Path.GetTempPath();
            path = Path.Combine(folder, name);
            owner = size > 0;
            if (owner && File.Exists(path))
            {
                File.Delete(path); // a process still mapping the old file keeps it
            }
            var stream = new FileStream(path, owner ? FileMode.CreateNew : FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            try
            {
                if (owner)
                {
                    stream.SetLength(size);
                }
                Length = stream.Length;
                if (Length < 16)
                {
                    throw new FileNotFoundException("Shared buffer not ready: " + name, path);
                }
                file = MemoryMappedFile.CreateFromFile(stream, null, 0, MemoryMappedFileAccess.ReadWrite, null, HandleInheritability.None, false);
            }
            catch
            {
                stream.Dispose();
                throw;
            }
            view = file.CreateViewAccessor();
            byte* pointer = null;
            view.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
            Header = pointer;
            if (!owner && Volatile.Read(ref *(int*)Header) != Magic)
            {
                Dispose();
                throw new FileNotFoundException("Shared buffer not ready: " + name, path);
            }
        }

        protected static int Positive(int value)
        {
            if (value <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }
            return value;
        }

        protected void Publish()
        {
            Interlocked.Exchange(ref *(int*)Header, Magic);
        }

        protected void Fail(string reason)
        {
            Dispose();
            throw new InvalidDataException("Shared buffer " + path + ": " + reason);
        }

        protected int Load(int offset)
        {
            return Volatile.Read(ref *(int*)(Header + offset));
        }

        protected void Store(int offset, int value)
        {
            Interlocked.Exchange(ref *(int*)(Header + offset), value);
        }

        // A negative timeout waits for ever.
        protected static bool Wait(Func<bool> ready, int timeout)
        {
            var watch = Stopwatch.StartNew();
            while (!ready())
            {
                if (timeout >= 0 && watch.ElapsedMilliseconds >= timeout)
                {
                    return false;
                }
                Thread.Sleep(1);
            }
            return true;
        }

        // The creator also deletes the file.
        public void Dispose()
        {
            if (view == null)
            {
                return;
            }
            view.SafeMemoryMappedViewHandle.ReleasePointer();
            view.Dispose();
            file.Dispose();
            view = null;
            Header = null;
            if (owner)
            {
                try { File.Delete(path); } catch { }
            }
        }
    }

    // Header: magic, node count, node size, unused, write counter, read counter, unused x2; nodes follow.
    // One writer and one reader; the writer may fill a node while written - read < node count.
    public unsafe class CircularBuffer : SharedBuffer
    {
        const int HeaderSize = 32;
        const int WriteAt = 16;
        const int ReadAt = 20;

        readonly int nodeCount;
        readonly int nodeSize;

        public CircularBuffer(string name) : base(name, 0)
        {
            nodeCount = Load(4);
            nodeSize = Load(8);
            if (nodeCount <= 0 || nodeSize <= 0 || Length < HeaderSize + (long)nodeCount * nodeSize)
            {
                Fail("bad header");
            }
        }

        public CircularBuffer(string name, int nodeCount, int nodeBufferSize)
            : base(name, HeaderSize + (long)Positive(nodeCount) * Positive(nodeBufferSize))
        {
            this.nodeCount = nodeCount;
            nodeSize = nodeBufferSize;
            Store(4, nodeCount);
            Store(8, nodeBufferSize);
            Publish();
        }

        IntPtr Node(int counter)
        {
            return (IntPtr)(Header + HeaderSize + (long)((uint)counter % (uint)nodeCount) * nodeSize);
        }

        // Returns what writeFunc returns, or 0 when no node frees up within timeout ms.
        public int Write(Func<IntPtr, int> writeFunc, int timeout = 1000)
        {
            // The write counter is read here and stored later without a compare-exchange, so this
            // stub handles one writer only. The SharedMemory library's CircularBuffer accepts
            // several writers and readers.
            int written = Load(WriteAt);
            if (!Wait(() => written - Load(ReadAt) < nodeCount, timeout))
            {
                return 0;
            }
            int bytes = writeFunc(Node(written));
            Store(WriteAt, written + 1);
            return bytes;
        }

        // Returns what readFunc returns, or 0 when nothing arrives within timeout ms.
        public int Read(Func<IntPtr, int> readFunc, int timeout = 1000)
        {
            int read = Load(ReadAt);
            if (!Wait(() => Load(WriteAt) != read, timeout))
            {
                return 0;
            }
            try
            {
                return readFunc(Node(read));
            }
            finally
            {
                Store(ReadAt, read + 1); // a node that fails to read is skipped
            }
        }
    }

    // Header: magic, lock (0 free, 1 taken), buffer size, unused; the buffer follows.
    // Read and write locks are the same exclusive lock.
    public unsafe class BufferReadWrite : SharedBuffer
    {
        const int HeaderSize = 16;
        readonly int bufferSize;
        bool locked;

        public BufferReadWrite(string name) : base(name, 0)
        {
            bufferSize = Load(8);
            if (bufferSize <= 0 || Length < HeaderSize + (long)bufferSize)
            {
                Fail("bad header");
            }
        }

        public BufferReadWrite(string name, int bufferSize) : base(name, HeaderSize + (long)Positive(bufferSize))
        {
            this.bufferSize = bufferSize;
            Store(8, bufferSize);
            Publish();
        }

        public bool AcquireReadLock(int timeout = -1) { return Lock(timeout); }
        public void ReleaseReadLock() { Unlock(); }
        public bool AcquireWriteLock(int timeout = -1) { return Lock(timeout); }
        public void ReleaseWriteLock() { Unlock(); }

        bool Lock(int timeout)
        {
            if (!locked)
            {
                locked = Wait(() => Interlocked.CompareExchange(ref *(int*)(Header + 4), 1, 0) == 0, timeout);
            }
            return locked;
        }

        // Does nothing unless this instance holds the lock.
        void Unlock()
        {
            if (locked)
            {
                locked = false;
                Store(4, 0);
            }
        }

        IntPtr At(long bufferPosition, int size)
        {
            if (bufferPosition < 0 || bufferPosition + size > bufferSize)
            {
                throw new ArgumentOutOfRangeException(nameof(bufferPosition));
            }
            return (IntPtr)(Header + HeaderSize + bufferPosition);
        }

        public void Read<T>(out T data, long bufferPosition = 0) where T : struct
        {
            data = FastStructure<T>.PtrToStructure(At(bufferPosition, FastStructure<T>.Size));
        }

        public void Read(Action<IntPtr> readFunc, long bufferPosition = 0)
        {
            readFunc(At(bufferPosition, 0));
        }

        public void Write<T>(ref T data, long bufferPosition = 0) where T : struct
        {
            FastStructure<T>.StructureToPtr(ref data, At(bufferPosition, FastStructure<T>.Size));
        }

        public void Write(Action<IntPtr> writeFunc, long bufferPosition = 0)
        {
            writeFunc(At(bufferPosition, 0));
        }
    }
}
