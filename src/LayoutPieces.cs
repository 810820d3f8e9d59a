/*
 * Packages part of a generated tile's geometry so it can be handled as one unit. Room and Wall
 * decide whether a tile and an interior wall qualify for this treatment. Wrap runs a build
 * callback while the context's mesh and group redirects point at a fresh group, then turns
 * whatever that callback collected into meshes under the group. After the whole tile is built,
 * GatherDecor walks ctx.RemovableWalls and reparents the dressing triangles and child objects that
 * sit inside each slab's footprint onto that slab. Both Wrap and GatherDecor read and write shared
 * state on TileBuildContext.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static class LayoutPieces
    {
        // ═════════════════════════════════════════════════════════════════════════════
        //  Optional geometry packaging for generated layout tiles.
        //
        //  Geometry built inside Wrap() is redirected into its own mesh builders and
        //  ends up under one "LayoutPiece" group on the tile.  GatherDecor moves the
        //  dressing meshes and objects that lie entirely inside a removable wall slab
        //  under that slab, so they go with their wall.
        // ═════════════════════════════════════════════════════════════════════════════
        internal const string Name="LayoutPiece";
        internal const double Keep=0.94;

        /// <summary>
        /// True only for tiles of biome L0 or L0D whose Spec.Drop is zero or less and whose tags
        /// include none of SkipTags; a null biome gives false.
        /// </summary>
        internal static bool Room(TileBuildContext ctx)
        {
            BiomeDef b=ctx.Biome;
            if(b==null||(b.Id!="L0"&&b.Id!="L0D")||ctx.Spec.Drop>0)return false;
            foreach(string tag in SkipTags)if(ctx.Spec.Tags.Contains(tag))return false;
            return true;
        }
        /// <summary>
        /// Adds a wall rule on top of Room: a wall with any opening marked Exact is rejected, and a
        /// wall with no openings passes.
        /// </summary>
        internal static bool Wall(TileBuildContext ctx,InteriorWall w)
        {
            if(!Room(ctx))return false;
            foreach(WallOpening op in w.Openings)if(op.Exact)return false;
            return true;
        }
        /// <summary>
        /// False when the tile has no removable-wall table at all, so callers need no null check of
        /// their own.
        /// </summary>
        internal static bool IsRemovable(TileBuildContext ctx,InteriorWall w)
            =>ctx.RemovableWalls!=null&&ctx.RemovableWalls.ContainsKey(w);
        internal static GameObject Wrap(TileBuildContext ctx,Action build)
        {
            GameObject group=ctx.Child(Name,Vector3.zero);
            var box=new Dictionary<string,MeshBuilder>();
            Dictionary<string,MeshBuilder> saveRedirect=ctx.MeshRedirect;
            GameObject saveGroup=ctx.GroupRedirect;
            ctx.MeshRedirect=box;ctx.GroupRedirect=group;
            // The previous redirects are restored in finally, so nested Wrap calls unwind in order
            // and a throwing build still leaves ctx as it was; meshes are only created after that.
            try{build();}finally{ctx.MeshRedirect=saveRedirect;ctx.GroupRedirect=saveGroup;}
            foreach(KeyValuePair<string,MeshBuilder> kvp in box)
            {
                // Keys whose builder received no triangles produce no child object.
                if(kvp.Value.IsEmpty)continue;
                GameObject m=ctx.Child("Mesh_"+kvp.Key,Vector3.zero,group);
                m.AddComponent<MeshFilter>().sharedMesh=
                    Plugin.Keep(kvp.Value.ToMesh(ctx.Root.name+"_"+Name+group.GetInstanceID()+"_"+kvp.Key));
                m.AddComponent<MeshRenderer>();
            }
            return group;
        }

        // ── Moving-wall decoration pass ──────────────────────────────────────────
        // Called once after the whole tile is built.  For every removable slab in
        // ctx.RemovableWalls it moves the dressing triangles and the tile's child
        // objects lying inside that slab's column under the slab.
        private static readonly string[] SkipTags =
        {
            "authored","async","stairs","balcony","ramp","speakerroom","chasm",
            "rohnerarch","l0vault","syncentrance","deliveryship","christmas",
        };
        internal static void GatherDecor(TileBuildContext ctx)
        {
            if(ctx.RemovableWalls==null||ctx.RemovableWalls.Count==0)return;
            // Structural surfaces stay with the tile: the context's and the biome's wall, floor
            // and ceiling keys, the trim key, and the patch key when set. Every other mesh key
            // counts as dressing that may move.
            var geomKeys=new HashSet<string>{ctx.WallKey,ctx.FloorKey,ctx.CeilingKey,
                ctx.Biome.WallKey,ctx.Biome.FloorKey,ctx.Biome.CeilingKey,ctx.Biome.TrimKey};
            if(ctx.PatchKey!=null)geomKeys.Add(ctx.PatchKey);
            var dressKeys=new List<string>();
            foreach(KeyValuePair<string,MeshBuilder> kvp in ctx.Meshes)
                if(!geomKeys.Contains(kvp.Key))dressKeys.Add(kvp.Key);
            var parents=new List<Transform>();
            // Root children are copied first because the loop below reparents some of them, which
            // would change root.transform while it is being enumerated.
            foreach(Transform ch in ctx.Root.transform)parents.Add(ch);
            int movedMeshes=0,movedObjects=0;
            foreach(KeyValuePair<InteriorWall,GameObject> kv in ctx.RemovableWalls)
            {
                GameObject slab=kv.Value;
                if(slab==null)continue;
                InteriorWall w=kv.Key;
                Vector3 a=new Vector3(w.A.x,0,w.A.y);
                Vector3 b=new Vector3(w.B.x,0,w.B.y);
                float len=Vector3.Distance(a,b);
                // Walls shorter than 0.05 give no usable direction and are skipped.
                if(len<0.05f)continue;
                // d runs along the wall in the XZ plane and n is its horizontal perpendicular, so
                // a point's offset splits into t along the wall and s across it.
                Vector3 d=(b-a)/len,n=Vector3.Cross(Vector3.up,d).normalized;
                // The wall's own height is used when positive, capped at the tile height ctx.H.
                float H=w.Height>0?Mathf.Min(w.Height,ctx.H):ctx.H;
                // Example: thickness 0.2 gives reach 0.1+0.15=0.25; any thickness below 0.05 is
                // treated as 0.05, giving 0.175.
                float reach=Mathf.Max(0.05f,w.Thickness)/2+0.15f;
                // In2D accepts root-local points lying along the wall with 0.05 slack at each end,
                // within reach across it, and from just below the floor to 0.08 above H.
                bool In2D(Vector3 local){Vector3 e2=local-a;float t=Vector3.Dot(e2,d),s=Vector3.Dot(e2,n);
                    return t>-0.05f&&t<len+0.05f&&Mathf.Abs(s)<=reach&&local.y>-0.02f&&local.y<H+0.08f;}
                // Dressing triangles lying entirely inside this slab's column.
                foreach(string key in dressKeys)
                {
                    MeshBuilder from=null;
                    foreach(KeyValuePair<string,MeshBuilder> kvp in ctx.Meshes)
                        if(kvp.Key==key){from=kvp.Value;break;}
                    if(from==null||from.IsEmpty)continue;
                    // Only triangles whose three corners all pass In2D are split off, so a
                    // triangle straddling the slab edge stays with the tile.
                    MeshBuilder moved=from.Take((p0,p1,p2)=>In2D(p0)&&In2D(p1)&&In2D(p2));
                    if(moved.IsEmpty)continue;
                    GameObject m=ctx.Child("Mesh_"+key,Vector3.zero,slab);
                    m.AddComponent<MeshFilter>().sharedMesh=Plugin.Keep(
                        moved.ToMesh(ctx.Root.name+"_"+Name+"Decor"+slab.GetInstanceID()+"_"+key));
                    m.AddComponent<MeshRenderer>();
                    movedMeshes++;
                }
                // Existing objects whose static geometry is entirely on this slab.
                foreach(Transform t in parents)
                {
                    // Skips destroyed objects and objects already moved under an earlier slab, so
                    // each object joins at most one slab.
                    if(t==null||t.parent!=ctx.Root.transform)continue;
                    string tn=t.name;
                    // The layout group, doorways, partition spots and Col_ objects always stay on
                    // the tile.
                    if(tn==Name||tn.StartsWith("Doorway")||tn.StartsWith("PartitionSpot")||tn.StartsWith("Col_"))continue;
                    Renderer[] rs=t.GetComponentsInChildren<Renderer>(true);
                    // Objects with no renderer, active or inactive, have no bounds to test and
                    // stay where they are.
                    if(rs.Length==0)continue;
                    bool whole=true;
                    foreach(Renderer r in rs)
                    {
                        Bounds bo=r.bounds;
                        Vector3 p0=ctx.Root.transform.InverseTransformPoint(bo.min);
                        Vector3 p1=ctx.Root.transform.InverseTransformPoint(bo.max);
                        // Each renderer's world bounds are brought into root space, and the min
                        // and max corners plus two floor-level corners are tested; any single
                        // corner outside rejects the whole object.
                        if(!In2D(p0)||!In2D(p1)||!In2D(new Vector3(p0.x,p0.y,p1.z))||!In2D(new Vector3(p1.x,p0.y,p0.z))){whole=false;break;}
                    }
                    if(!whole)continue;
                    // worldPositionStays true keeps the object in place visually while its parent
                    // changes.
                    t.SetParent(slab.transform,true);movedObjects++;
                }
            }
            if(movedMeshes+movedObjects>0)
                Plugin.Log.LogInfo($"[LayoutPieces] {ctx.Root.name}: {movedMeshes} decor mesh(es) and {movedObjects} object(s) go with their walls.");
        }
    }
}
