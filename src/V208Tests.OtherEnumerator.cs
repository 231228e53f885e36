using System.Runtime.InteropServices;

namespace ClearDesk
{
    internal static partial class V208Tests
    {
        /// <summary>
        /// The system's MMDeviceEnumerator coclass, created the way another Core Audio user in the
        /// process would create it, so the audio-peak check runs next to a foreign enumerator.
        /// </summary>
        [ComImport, Guid("BCDE0395-E52F-467C-8E3D-C4579291692E")]
        class OtherEnumeratorClass { }
    }
}
