// Stands in for the operating system's window handles: the stand-in renderer registers
// its windows here so that window capture can draw them on demand.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Alsaren.Stubs
{
    public static class StandInWindows
    {
        private static readonly Dictionary<IntPtr, Func<Bitmap>> Windows = new Dictionary<IntPtr, Func<Bitmap>>();
        private static int _lastHandle;

        /// <summary>
        /// render must return a new bitmap of the window's current content; the caller of Render owns it.
        /// </summary>
        public static IntPtr Register(Func<Bitmap> render)
        {
            lock (Windows)
            {
                var handle = new IntPtr(0x10000 + ++_lastHandle * 4);
                Windows.Add(handle, render);
                return handle;
            }
        }

        public static Bitmap Render(IntPtr handle)
        {
            Func<Bitmap> render;
            lock (Windows)
            {
                Windows.TryGetValue(handle, out render);
            }
            return render?.Invoke();
        }
    }
}
