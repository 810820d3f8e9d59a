// Stand-in for Unity.Collections' Allocator (the package is not available here; kept beside Netcode, whose
// buffers take it): only names the kind of memory a native buffer would use; the stand-ins use managed arrays.
namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }
}
