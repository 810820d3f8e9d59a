// Stand-in for Unity Netcode's components (the package is not available here): the host is the only machine,
// so a synced transform has nothing to send.
namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour { }
}
