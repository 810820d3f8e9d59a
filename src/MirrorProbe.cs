using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace BackroomsLevel0
{
    /// <summary>
    /// Keeps a mirror's reflection current while somebody could be looking
    /// at it. Without this the probe only re-reads the scene when asked,
    /// and the mirror keeps the last image it was given.
    /// </summary>
    internal sealed class MirrorProbe : MonoBehaviour
    {
        private const float Range = 26f;

        private PlanarReflectionProbe probe;

        private void Start()
        {
            probe = GetComponent<PlanarReflectionProbe>();
        }

        private void Update()
        {
            if (probe == null) return;
            var player = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            // A dead player follows the camera of whoever they are spectating.
            if (player != null && player.isPlayerDead && player.spectatedPlayerScript != null)
                player = player.spectatedPlayerScript;
            if (player == null || player.gameplayCamera == null) return;
            // The probe is only re-rendered while a camera is within 26 m; beyond that it keeps
            // its last image and costs nothing.
            if (Vector3.Distance(player.gameplayCamera.transform.position, transform.position) < Range)
                probe.RequestRenderNextUpdate();
        }
    }
}
