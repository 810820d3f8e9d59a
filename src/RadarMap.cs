/*
 * Builds a flat radar overlay for a tile template. Build walks the template's direct children
 * named Mesh_ that have an enabled renderer and a readable mesh, copies their upward-facing
 * triangles into template space, and hangs the result under a new RadarMap child on the given
 * layer. Fallback makes an unlit HDRP material, or returns null when that shader is not found.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BackroomsLevel0;

/// The radar map of a tile: the upward-facing triangles of its enabled Mesh_ children, gathered
/// into one mesh on the map layer. An unlit HDRP fallback material serves when none is given.
internal static class RadarMap
{
	public const string Name = "RadarMap";

	public static int Build(GameObject template, Material material, uint renderingLayers, int mapLayer)
	{
		// A template that already has a RadarMap child is left alone and reports 0, so calling
		// Build again adds nothing.
		if (template.transform.Find(Name) != null) return 0;
		var verts = new List<Vector3>();
		var tris = new List<int>();
		var toTemplate = template.transform.worldToLocalMatrix;
		foreach (Transform child in template.transform)
		{
			if (!child.name.StartsWith("Mesh_")) continue;
			if (!child.TryGetComponent(out MeshFilter filter) || filter.sharedMesh == null) continue;
			if (!child.TryGetComponent(out MeshRenderer child_renderer) || !child_renderer.enabled) continue;
			var mesh = filter.sharedMesh;
			if (!mesh.isReadable) continue;
			var v = mesh.vertices;
			var t = mesh.triangles;
			// This maps child local space to world space and then world space to template space,
			// so the overlay lines up with the template wherever the template is later placed.
			var local = toTemplate * child.localToWorldMatrix;
			for (int i = 0; i + 2 < t.Length; i += 3)
			{
				var a = local.MultiplyPoint3x4(v[t[i]]);
				var b = local.MultiplyPoint3x4(v[t[i + 1]]);
				var c = local.MultiplyPoint3x4(v[t[i + 2]]);
				var n = Vector3.Cross(b - a, c - a);
				// Degenerate triangles are dropped, as is any triangle whose normal leans more
				// than about 45 degrees from straight up (y below 0.7).
				if (n.sqrMagnitude < 1e-8f || n.normalized.y < 0.7f) continue;
				int o = verts.Count;
				verts.Add(a); verts.Add(b); verts.Add(c);
				tris.Add(o); tris.Add(o + 1); tris.Add(o + 2);
			}
		}
		if (verts.Count == 0) return 0;
		var m = new Mesh { name = template.name + "_RadarMap" };
		// Each kept triangle adds three vertices of its own, so past 65000 vertices the default
		// 16-bit indices would run out.
		if (verts.Count > 65000) m.indexFormat = IndexFormat.UInt32;
		m.SetVertices(verts);
		m.SetTriangles(tris, 0);
		var normals = new Vector3[verts.Count];
		for (int i = 0; i < normals.Length; i++) normals[i] = Vector3.up;
		m.normals = normals;
		m.RecalculateBounds();
		m.UploadMeshData(false);

		var object_ = new GameObject(Name) { layer = mapLayer };
		object_.transform.SetParent(template.transform, false);
		object_.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(m);
		var renderer = object_.AddComponent<MeshRenderer>();
		renderer.sharedMaterial = material;
		renderer.shadowCastingMode = ShadowCastingMode.Off;
		renderer.receiveShadows = false;
		if (renderingLayers != 0) renderer.renderingLayerMask = renderingLayers;
		return verts.Count;
	}

	public static Material Fallback()
	{
		var shader = Shader.Find("HDRP/Unlit");
		if (shader == null) return null;
		var m = new Material(shader) { name = "BR_radar_map" };
		m.SetColor("_UnlitColor", new Color(0.85f, 0.88f, 0.86f));
		m.SetColor("_Color", new Color(0.85f, 0.88f, 0.86f));
		return Plugin.Keep(m);
	}
}
