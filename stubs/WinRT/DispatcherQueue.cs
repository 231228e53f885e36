// Stand-in for the Windows Runtime (Windows.System): the dispatcher queue that src/DockBackdrop.cs looks
// for before it creates a compositor. No thread of this PC has one.
namespace Windows.System
{
    public sealed class DispatcherQueue
    {
        DispatcherQueue() { }

        /// <summary>The calling thread's dispatcher queue; null when it has none.</summary>
        public static DispatcherQueue GetForCurrentThread() { return null; }
    }
}
