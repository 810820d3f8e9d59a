#nullable enable
using UnityEngine;
using Random = System.Random;

namespace BackroomsLevel0 {
    /// <summary>
    /// The desk computer set: a monitor, a keyboard with a mouse beside it and an optional
    /// tower. Meshes come from ModelLibrary; the set is available only when all four load.
    /// </summary>
    internal static class RetroComputer {
        public const string Key = "retro_computer";
        const string MonitorMesh = "retro_monitor.mesh";
        const string KeyboardMesh = "retro_keyboard.mesh";
        const string MouseMesh = "retro_mouse.mesh";
        const string TowerMesh = "retro_tower.mesh";

        public static readonly Vector3 MonitorSize = new(0.472f, 0.493f, 0.397f);
        public static readonly Vector3 KeyboardSize = new(0.486f, 0.026f, 0.189f);
        public static readonly Vector3 MouseSize = new(0.076f, 0.030f, 0.113f);

        /// <summary>
        /// The tower mesh is required as well, so the set is unavailable without it even when
        /// OnDesk is asked for no tower.
        /// </summary>
        public static bool Available =>
            ModelLibrary.Mesh(MonitorMesh) != null && ModelLibrary.Mesh(KeyboardMesh) != null &&
            ModelLibrary.Mesh(MouseMesh) != null && ModelLibrary.Mesh(TowerMesh) != null;

        /// <summary>
        /// A missing mesh is skipped without error, and Monitor and Tower still add their
        /// colliders.
        /// </summary>
        static void Put(FurniturePiece p, string file, Vector3 at, float yaw) {
            var mesh = ModelLibrary.Mesh(file);
            if (mesh != null) {
                p.Model(Key, mesh, Matrix4x4.TRS(at, Quaternion.Euler(0f, yaw, 0f), Vector3.one));
            }
        }

        /// <summary>monitor standing on the desk surface at top, yawed toward the viewer.</summary>
        public static void Monitor(FurniturePiece p, Vector3 at, float yaw) {
            Put(p, MonitorMesh, at, yaw);
            // at is the mesh base, so the collider centre sits half the height above it; the box
            // is shrunk to 95% of the mesh size.
            p.Collide(at + Vector3.up * MonitorSize.y / 2f, MonitorSize * 0.95f, yaw);
        }

        public static void KeyboardAndMouse(FurniturePiece p, Vector3 at, float yaw, float mouseYaw) {
            Put(p, KeyboardMesh, at, yaw);
            // The offset runs along the yawed -x axis, so the mouse centre lands 0.243 + 0.09 =
            // 0.333 from the keyboard centre.
            var right = Quaternion.Euler(0f, yaw, 0f) * Vector3.left; // the mouse sits beside the keyboard
            // mouseYaw is added to the keyboard yaw, not used on its own.
            Put(p, MouseMesh,
                at + right * (KeyboardSize.x / 2f + 0.09f), yaw + mouseYaw);
        }

        public static readonly Vector3 TowerSize = new(0.244f, 0.457f, 0.477f);

        public static void Tower(FurniturePiece p, Vector3 at, float yaw) {
            Put(p, TowerMesh, at, yaw);
            p.Collide(at + Vector3.up * TowerSize.y / 2f, TowerSize * 0.95f, yaw);
        }

        /// <summary>the whole set on a desk: monitor back, keyboard front, mouse beside it,
        /// tower (sometimes) beside the desk, all with the small angle wander.</summary>
        public static void OnDesk(TileBuildContext ctx, FurniturePiece p, float top, float d, float x, bool tower, float towerX) {
            // Keeps the monitor's back face 0.02 inside the desk's back edge; for d 0.8 the centre
            // is at -0.4 + 0.1985 + 0.02 = -0.1815.
            var back = -d / 2f + MonitorSize.z / 2f + 0.02f;
            Monitor(p, new Vector3(x, top, back), ctx.Range(-5f, 5f));
            // Keeps the keyboard's front edge 0.04 in from the desk front; for d 0.8 this gives
            // 0.2655.
            var front = d / 2f - KeyboardSize.z / 2f - 0.04f;
            KeyboardAndMouse(p, new Vector3(x + ctx.Range(-0.03f, 0.03f), top, front), ctx.Range(-4f, 4f), ctx.Range(-12f, 12f));
            if (tower) {
                // The tower stands on the floor at y 0 rather than at top, with its back 0.08 in
                // from the desk's back edge.
                Tower(p, new Vector3(towerX, 0f, -d / 2f + 0.08f + TowerSize.z / 2f), ctx.Range(-3f, 3f));
            }
        }
    }
}
