using System;

namespace Alsaren.DataManager.Memory
{
    public static class NativeMemory
    {
        public static unsafe void CopyMemory(IntPtr destination, IntPtr source, uint byteCount)
        {
            // Destination comes first here, while Buffer.MemoryCopy takes the source first.
            Buffer.MemoryCopy(source.ToPointer(), destination.ToPointer(), byteCount, byteCount);
        }
    }
}
