// Stand-in for Unity's collections package (Unity.Collections): NativeArray over a managed array.
using System;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] items;
        /// <summary>
        /// The allocator is ignored here, whereas Unity allocates unmanaged memory with it.
        /// </summary>
        public NativeArray(int length, Allocator allocator) { items = new T[length]; }
        public NativeArray(T[] array, Allocator allocator) { items = (T[])array.Clone(); }
        public int Length => items?.Length ?? 0;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Dispose() => items = null;
    }
}
