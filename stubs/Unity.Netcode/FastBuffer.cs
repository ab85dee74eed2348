// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): FastBufferWriter/Reader with the real byte layout.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode
{
    // State lives in a shared holder, as the real handle-based structs: copies (and `using` locals) see the same position.
    internal sealed class BufferState { public byte[] Data; public int Position, Length, Max; }

    public struct FastBufferWriter : IDisposable
    {
        readonly BufferState b;
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) { b = new BufferState { Data = new byte[size], Max = maxSize < size ? size : maxSize }; }
        public int Length => Math.Max(b.Position, b.Length);
        public byte[] ToArray() => b.Data.AsSpan(0, Length).ToArray();
        /// <summary>
        /// Frees nothing in this stub, whereas the real writer releases its native memory here.
        /// </summary>
        public void Dispose() { }

        Span<byte> Take(long bytes)
        {
            long end = b.Position + bytes;
            if (end > b.Max) throw new OverflowException("Writing past the end of the buffer");
            if (end > b.Data.Length) Array.Resize(ref b.Data, (int)Math.Min(b.Max, Math.Max(end, b.Data.Length * 2L)));
            var span = b.Data.AsSpan(b.Position, (int)bytes);
            b.Position = (int)end; b.Length = Math.Max(b.Length, b.Position);
            return span;
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged => MemoryMarshal.Write(Take(Unsafe.SizeOf<T>()), in value);

        // Layout: uint32 char count, then 1 byte (oneByteChars) or 2 bytes UTF-16LE per char.
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            var span = Take(4L + (long)s.Length * (oneByteChars ? 1 : 2));
            MemoryMarshal.Write(span, (uint)s.Length);
            if (oneByteChars) for (int i = 0; i < s.Length; i++) span[4 + i] = (byte)s[i];
            else for (int i = 0; i < s.Length; i++) { span[4 + 2 * i] = (byte)s[i]; span[5 + 2 * i] = (byte)(s[i] >> 8); }
        }
    }

    public struct FastBufferReader : IDisposable
    {
        readonly BufferState b;
        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        { b = new BufferState { Data = buffer.AsSpan(offset, length < 0 ? buffer.Length - offset : length).ToArray() }; b.Length = b.Data.Length; }
        public int Position => b.Position;
        public int Length => b.Length;
        /// <summary>
        /// Frees nothing in this stub, whereas the real reader releases its native copy here.
        /// </summary>
        public void Dispose() { }

        ReadOnlySpan<byte> Take(long bytes)
        {
            if (b.Position + bytes > b.Length) throw new OverflowException("Reading past the end of the buffer");
            var span = b.Data.AsSpan(b.Position, (int)bytes);
            b.Position += (int)bytes;
            return span;
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged => value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            int start = b.Position;
            uint count = MemoryMarshal.Read<uint>(Take(4));
            if (b.Position + (long)count * (oneByteChars ? 1 : 2) > b.Length) { b.Position = start; throw new OverflowException("Reading past the end of the buffer"); }
            var span = Take(count * (oneByteChars ? 1L : 2L));
            var chars = new char[count];
            for (int i = 0; i < chars.Length; i++) chars[i] = oneByteChars ? (char)span[i] : (char)(span[2 * i] | span[2 * i + 1] << 8);
            s = new string(chars);
        }
    }
}
