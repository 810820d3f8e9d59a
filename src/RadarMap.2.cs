using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BackroomsLevel0;

/// <summary>
/// Builds the "RadarMap" child of a tile template: a flat mesh of the template's upward
/// facing surfaces on the map layer, so the ship's monitor shows the tile's floors.
/// </summary>
internal static class RadarMap
{
  public const string Name = "RadarMap";

  /// <summary>
  /// Collects the upward facing triangles of the enabled, readable meshes on the template's
  /// "Mesh_" children, in the template's own space, and adds them as one mesh under a new
  /// "RadarMap" child. Returns the number of vertices, or 0 when the template already has a
  /// map or nothing qualifies.
  /// </summary>
  public static int Build(GameObject template, Material material, uint renderingLayers, int mapLayer)
  {
    // Building twice would add a second map, so a template that has one is left alone.
    if (template.transform.Find(Name) != null)
    {
      return 0;
    }

    List<Vector3> verts = new();
    List<int> tris = new();
    Matrix4x4 toMap = template.transform.worldToLocalMatrix;
    foreach (Transform child in template.transform)
    {
      if (!child.name.StartsWith("Mesh_") || !child.TryGetComponent(out MeshFilter mf) ||
          mf.sharedMesh == null || !child.TryGetComponent(out MeshRenderer mr) || !mr.enabled)
      {
        continue;
      }

      Mesh sourceMesh = mf.sharedMesh;
      if (!sourceMesh.isReadable)
      {
        // Unreadable mesh assets are skipped.
        continue;
      }

      Vector3[] sourceVerts = sourceMesh.vertices;
      int[] sourceTris = sourceMesh.triangles;
      // Template space, so the map moves with every copy of the tile.
      Matrix4x4 toTemplate = toMap * child.localToWorldMatrix;
      for (int i = 0; i + 2 < sourceTris.Length; i += 3)
      {
        Vector3 a = toTemplate.MultiplyPoint3x4(sourceVerts[sourceTris[i]]);
        Vector3 b = toTemplate.MultiplyPoint3x4(sourceVerts[sourceTris[i + 1]]);
        Vector3 c = toTemplate.MultiplyPoint3x4(sourceVerts[sourceTris[i + 2]]);
        Vector3 n = Vector3.Cross(b - a, c - a);
        // A unit normal with y of 0.7 or more is within about 45 degrees of straight up; near zero
        // cross products are degenerate.
        if (n.sqrMagnitude < 1e-8f || n.normalized.y < 0.7f)
        {
          // Degenerate and not upward facing triangles stay off the map.
          continue;
        }

        int o = verts.Count;
        verts.Add(a);
        verts.Add(b);
        verts.Add(c);
        tris.Add(o);
        tris.Add(o + 1);
        tris.Add(o + 2);
      }
    }

    if (verts.Count == 0)
    {
      return 0;
    }

    Mesh map = new() { name = template.name + "_RadarMap" };
    // 16 bit indices address at most 65535 vertices.
    if (verts.Count > 65000)
    {
      map.indexFormat = IndexFormat.UInt32;
    }
    map.SetVertices(verts);
    map.SetTriangles(tris, 0);
    Vector3[] normals = new Vector3[verts.Count];
    for (int i = 0; i < normals.Length; i++)
    {
      normals[i] = Vector3.up;
    }
    map.normals = normals;
    map.RecalculateBounds();
    // False keeps the data readable on the CPU.
    map.UploadMeshData(false);

    GameObject go = new(Name) { layer = mapLayer };
    go.transform.SetParent(template.transform, false);
    MeshFilter filter = go.AddComponent<MeshFilter>();
    filter.sharedMesh = Plugin.Keep(map);
    MeshRenderer renderer = go.AddComponent<MeshRenderer>();
    // One material shared by every copy.
    renderer.sharedMaterial = material;
    renderer.shadowCastingMode = ShadowCastingMode.Off;
    renderer.receiveShadows = false;
    // Zero keeps the renderer's default mask.
    if (renderingLayers != 0)
    {
      renderer.renderingLayerMask = renderingLayers;
    }

    return verts.Count;
  }

  /// <summary>
  /// A flat, near white HDRP/Unlit material for the map, or null when that shader is missing.
  /// </summary>
  public static Material? Fallback()
  {
    Shader? unlit = Shader.Find("HDRP/Unlit");
    if (unlit == null)
    {
      return null;
    }

    Material m = new(unlit) { name = "BR_radar_map" };
    m.SetColor("_UnlitColor", new Color(0.85f, 0.88f, 0.86f, 1f));
    // Both names are set so the colour shows whichever one the shader reads.
    m.SetColor("_Color", new Color(0.85f, 0.88f, 0.86f, 1f));
    return Plugin.Keep(m);
  }
}
