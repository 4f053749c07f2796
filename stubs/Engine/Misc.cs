/*
 * Stand-in for UnityEngine.Networking (UnityWebRequest.EscapeURL only) and for the namespaces that src names in
 * `using` without using anything from them: UnityEngine.Rendering and PimDeWitte.UnityMainThreadDispatcher.
 */
using System;

namespace UnityEngine.Networking
{
    public class UnityWebRequest
    {
        // Form encoding in UTF-8: spaces come back as '+'.
        public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? "").Replace("%20", "+");
    }
}

namespace UnityEngine.Rendering
{
    // Placeholder so that the namespace exists.
    public static class RenderingNamespace { }
}

namespace PimDeWitte.UnityMainThreadDispatcher
{
    // Placeholder so that the namespace exists.
    public static class DispatcherNamespace { }
}
