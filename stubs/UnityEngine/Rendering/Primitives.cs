// Stand-in for the meshes of Unity's built-in primitives (Unity's own engine is not available here): the module
// initializer hands Engine.PrimitiveFactory the maker that GameObject.CreatePrimitive calls, which adds a
// MeshFilter with the primitive's mesh, a MeshRenderer with the default material and the primitive's collider,
// sized as Unity's are (cube 1, sphere diameter 1, capsule and cylinder 2 tall, plane 10 x 10, quad 1 x 1).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering.HighDefinition;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace UnityEngine
{
    static class Primitives
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            Engine.PrimitiveFactory = Make;
            // Unity takes the default render pipeline from the project's graphics settings; here a
            // new HDRP asset is created and set whenever the module loads.
            Rendering.GraphicsSettings.defaultRenderPipeline = ScriptableObject.CreateInstance<HDRenderPipelineAsset>();
        }

        static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();
        static Material defaultMaterial;

        static void Make(GameObject g, PrimitiveType type)
        {
            if (!meshes.TryGetValue(type, out var mesh)) meshes[type] = mesh = Build(type);
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial ?? (defaultMaterial = new Material(Shader.Find("HDRP/Lit")) { name = "Lit" });
            switch (type)
            {
                case PrimitiveType.Cube: g.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: g.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: g.AddComponent<CapsuleCollider>(); break;
                default: g.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
        }

        static Mesh Build(PrimitiveType type)
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            // The sphere, capsule and cylinder are lathed from their own segment and ring counts
            // (24 around), so their vertex and triangle counts differ from Unity's built-in
            // primitive meshes, though their sizes match.
            switch (type)
            {
                case PrimitiveType.Cube:
                    Face(v, n, uv, t, Vector3.forward, Vector3.up);
                    Face(v, n, uv, t, Vector3.back, Vector3.up);
                    Face(v, n, uv, t, Vector3.right, Vector3.up);
                    Face(v, n, uv, t, Vector3.left, Vector3.up);
                    Face(v, n, uv, t, Vector3.up, Vector3.forward);
                    Face(v, n, uv, t, Vector3.down, Vector3.back);
                    break;
                case PrimitiveType.Sphere:
                    Lathe(v, n, uv, t, 24, 16, a => new Vector2(0.5f * Mathf.Sin(a), -0.5f * Mathf.Cos(a)), a => new Vector2(Mathf.Sin(a), -Mathf.Cos(a)), Mathf.PI);
                    break;
                case PrimitiveType.Capsule:
                    // Two half spheres of radius 0.5, 1 apart: the profile runs over an angle of pi plus the straight part.
                    Lathe(v, n, uv, t, 24, 18, a => CapsuleProfile(a, out _), a => { CapsuleProfile(a, out var nn); return nn; }, Mathf.PI + 1f);
                    break;
                case PrimitiveType.Cylinder:
                    Lathe(v, n, uv, t, 24, 1, a => new Vector2(0.5f, -1f + 2f * a), a => new Vector2(1f, 0f), 1f);
                    Cap(v, n, uv, t, 24, 1f, Vector3.up);
                    Cap(v, n, uv, t, 24, -1f, Vector3.down);
                    break;
                case PrimitiveType.Plane:
                    for (int z = 0; z <= 10; z++)
                        for (int x = 0; x <= 10; x++)
                        {
                            v.Add(new Vector3(5f - x, 0f, 5f - z));
                            n.Add(Vector3.up);
                            uv.Add(new Vector2(x / 10f, z / 10f));
                        }
                    for (int z = 0; z < 10; z++)
                        for (int x = 0; x < 10; x++)
                        {
                            int i = z * 11 + x;
                            t.AddRange(new[] { i, i + 11, i + 1, i + 1, i + 11, i + 12 });
                        }
                    break;
                default:
                    v.AddRange(new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) });
                    n.AddRange(new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back });
                    uv.AddRange(new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) });
                    t.AddRange(new[] { 0, 3, 1, 3, 0, 2 });
                    break;
            }
            var m = new Mesh { name = type.ToString() };
            m.SetVertices(v);
            m.SetNormals(n);
            m.SetUVs(0, uv);
            m.SetTriangles(t, 0);
            m.RecalculateTangents();
            return m;
        }

        static Vector2 CapsuleProfile(float s, out Vector2 normal)
        {
            // s runs 0..pi+1: the lower quarter circle, the straight side, the upper quarter circle.
            float half = Mathf.PI / 2f;
            if (s < half) { normal = new Vector2(Mathf.Sin(s), -Mathf.Cos(s)); return new Vector2(0.5f * normal.x, -0.5f + 0.5f * normal.y); }
            if (s < half + 1f) { normal = new Vector2(1f, 0f); return new Vector2(0.5f, -0.5f + (s - half)); }
            float a = s - 1f;
            normal = new Vector2(Mathf.Sin(a), -Mathf.Cos(a));
            return new Vector2(0.5f * normal.x, 0.5f + 0.5f * normal.y);
        }

        // One square face of the unit cube, seen from outside along normal.
        static void Face(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, Vector3 normal, Vector3 up)
        {
            var right = Vector3.Cross(up, normal);
            int b = v.Count;
            var c = normal * 0.5f;
            v.Add(c - right * 0.5f - up * 0.5f);
            v.Add(c + right * 0.5f - up * 0.5f);
            v.Add(c - right * 0.5f + up * 0.5f);
            v.Add(c + right * 0.5f + up * 0.5f);
            for (int i = 0; i < 4; i++) n.Add(normal);
            uv.AddRange(new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) });
            t.AddRange(new[] { b, b + 3, b + 2, b, b + 1, b + 3 });
        }

        // Turns a profile (radius, height) about the Y axis; rings run over s in 0..span from bottom to top.
        static void Lathe(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, int segments, int rings,
                          Func<float, Vector2> profile, Func<float, Vector2> profileNormal, float span)
        {
            int b = v.Count;
            for (int r = 0; r <= rings; r++)
            {
                float s = span * r / rings;
                var p = profile(s);
                var pn = profileNormal(s);
                for (int i = 0; i <= segments; i++)
                {
                    float a = 2f * Mathf.PI * i / segments;
                    float cx = Mathf.Cos(a), sz = Mathf.Sin(a);
                    v.Add(new Vector3(p.x * cx, p.y, p.x * sz));
                    n.Add(new Vector3(pn.x * cx, pn.y, pn.x * sz).normalized);
                    uv.Add(new Vector2((float)i / segments, (float)r / rings));
                }
            }
            for (int r = 0; r < rings; r++)
                for (int i = 0; i < segments; i++)
                {
                    int a0 = b + r * (segments + 1) + i, a1 = a0 + segments + 1;
                    t.AddRange(new[] { a0, a1, a0 + 1, a0 + 1, a1, a1 + 1 });
                }
        }

        static void Cap(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, int segments, float y, Vector3 normal)
        {
            int centre = v.Count;
            v.Add(new Vector3(0, y, 0)); n.Add(normal); uv.Add(new Vector2(0.5f, 0.5f));
            for (int i = 0; i <= segments; i++)
            {
                float a = 2f * Mathf.PI * i / segments;
                v.Add(new Vector3(0.5f * Mathf.Cos(a), y, 0.5f * Mathf.Sin(a)));
                n.Add(normal);
                uv.Add(new Vector2(0.5f + 0.5f * Mathf.Cos(a), 0.5f + 0.5f * Mathf.Sin(a)));
            }
            for (int i = 0; i < segments; i++)
            {
                if (normal.y > 0) t.AddRange(new[] { centre, centre + i + 2, centre + i + 1 });
                else t.AddRange(new[] { centre, centre + i + 1, centre + i + 2 });
            }
        }
    }
}
