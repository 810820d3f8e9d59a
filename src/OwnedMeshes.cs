using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Owns the generated meshes of a runtime-built GameObject and destroys them
/// together with it.
/// </summary>
internal sealed class OwnedMeshes : MonoBehaviour
{
    private readonly List<Mesh> meshes = new List<Mesh>();

    internal static Mesh Own(GameObject owner, Mesh mesh)
    {
        // A null owner or mesh is passed through and nothing takes ownership of it.
        if (owner == null || mesh == null) return mesh;
        // Reuses the one component per object, so repeated calls add to a single list.
        if (!owner.TryGetComponent(out OwnedMeshes o)) o = owner.AddComponent<OwnedMeshes>();
        o.meshes.Add(mesh);
        return mesh;
    }

    private void OnDestroy()
    {
        foreach (var m in meshes) if (m != null) Destroy(m);
        meshes.Clear();
    }
}
