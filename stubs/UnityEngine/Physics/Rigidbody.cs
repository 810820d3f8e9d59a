// Stand-in for UnityEngine's Rigidbody and Joint (Unity's physics engine is not available here): their settings
// are kept and read back; nothing is simulated, so bodies move only when told to. A body's colliders get trigger
// messages (Physics.Step).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }

    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }

    public class Rigidbody : Component
    {
        // Every rigidbody made, for the physics step; destroyed ones are dropped as met.
        internal static readonly List<Rigidbody> All = new List<Rigidbody>();

        public Rigidbody() { All.Add(this); }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxDepenetrationVelocity { get; set; } = 10f;
        public int solverIterations { get; set; } = 6;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        // The move a physics step would make, made at once.
        public void MovePosition(Vector3 position) => transform.position = position;
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
    }
}
