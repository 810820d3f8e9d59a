// Stand-in for Unity.Collections (the Collections package is not available here): the allocator labels that
// buffers such as Netcode's FastBufferWriter take.
namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 0, Temp = 2, TempJob = 3, Persistent = 4, AudioKernel = 5 }
}
