/*
 * Builds the band of zone paint and rail trim that frames a connecting doorway, and rebuilds it
 * when the opening changes. ReachAt finds a doorway near a root-local point and reads the band
 * reach from its DoorZone child. Add places a holder child at that doorway, stores the paint key,
 * band heights, rail height and reach in the holder's name, and builds the band around a
 * full-width opening. Refit later finds holders near a doorway that face the same way, parses
 * those fields back, and calls Build with the new opening edges and top. Build clears the holder's
 * children and creates one paint mesh and one trim mesh.
 */
using System;
using System.Globalization;
using UnityEngine;
using DunGen;

namespace BackroomsLevel0
{
    // ═════════════════════════════════════════════════════════════════════════════
    //  Zone paint across connecting doors.
    //
    //  A wall paint band and its rail are continued around a connecting doorway.
    //  The band's parameters are recorded in the name of the child that holds it,
    //  so Refit() can rebuild it with a new opening size later.
    // ═════════════════════════════════════════════════════════════════════════════
    internal static class OfficeZonePaint
    {
        /// <summary>
        /// Holder names are Prefix followed by paintKey|y0|y1|rail|e; Refit relies on this field
        /// order.
        /// </summary>
        internal const string Prefix="ZonePaint|";
        /// <summary>
        /// Vertical texture scale: v = y/4.2, so a band top at 2.1 maps to v 0.5, while u is simply
        /// x/2.
        /// </summary>
        private const float V=4.2f;

        internal static float ReachAt(TileBuildContext ctx,Vector3 at,out Transform door)
        {
            door=null;
            CultureInfo inv=CultureInfo.InvariantCulture;
            foreach(Doorway d in ctx.Root.GetComponentsInChildren<Doorway>(true))
            {
                Vector3 p=ctx.Root.transform.InverseTransformPoint(d.transform.position);
                // 0.36 is 0.6 squared, so only doorways within 0.6 horizontally of at are
                // considered.
                if(new Vector2(p.x-at.x,p.z-at.z).sqrMagnitude>0.36f)continue;
                foreach(Transform child in d.transform)
                {
                    if(!child.name.StartsWith("DoorZone|"))continue;
                    string[] a=child.name.Substring("DoorZone|".Length).Split('|');
                    float reach;
                    // The first field after DoorZone| is the reach, parsed culture-invariantly.
                    // The first doorway child that parses wins; if none does, door stays null and
                    // 0 is returned.
                    if(a.Length>=1&&float.TryParse(a[0],
                            NumberStyles.Float,inv,out reach))
                    {
                        door=d.transform;
                        return reach;
                    }
                }
            }
            return 0;
        }

        internal static void Add(TileBuildContext ctx,Transform door,float e,
            string paintKey,float y0,float y1,float rail)
        {
            CultureInfo inv=CultureInfo.InvariantCulture;
            Vector3 local=ctx.Root.transform.InverseTransformPoint(door.position);
            // R formatting round-trips each float, so Refit parses back exactly the values used
            // here.
            GameObject g=ctx.Child(Prefix+paintKey+"|"+y0.ToString("R",inv)
                +"|"+y1.ToString("R",inv)+"|"+rail.ToString("R",inv)
                +"|"+e.ToString("R",inv),local);
            // Converts the door's world rotation into the root's frame so the holder faces the
            // same way as the door.
            g.transform.localRotation=Quaternion.Inverse(ctx.Root.transform.rotation)
                *door.rotation;
            const float HALF=1.7f;
            // The initial opening spans ±1.7 with top 3.6, so each side band is exactly e wide.
            Build(g,paintKey,ctx.Biome.TrimKey,-HALF,HALF,3.6f,e,y0,y1,rail);
        }

        private static void Build(GameObject g,string paintKey,string trimKey,
            float xl,float xr,float top,float e,float y0,float y1,float rail)
        {
            const float HALF=1.7f;
            const float PLANE_Z=-0.103f;
            const float RAIL_Z=PLANE_Z-0.008f,RAIL_T=0.022f,RAIL_D=0.050f;
            var paint=new MeshBuilder();
            void P(float a,float r,float s,float t)
            {
                // Quads thinner than 0.005 in either direction are dropped, which removes empty
                // bands when an edge meets the opening.
                if(r-a<.005f||t-s<.005f)return;
                paint.Quad(new Vector3(a,s,PLANE_Z),new Vector3(a,t,PLANE_Z),
                    new Vector3(r,t,PLANE_Z),new Vector3(r,s,PLANE_Z),Vector3.back,
                    new Vector2(a/2f,s/V),new Vector2(a/2f,t/V),
                    new Vector2(r/2f,t/V),new Vector2(r/2f,s/V));
            }
            // Side bands run from the outer edge ±(1.7+e) to the opening edges; for example, e=0.5
            // and xl=-0.6 give a left band from -2.2 to -0.6. The piece above the opening is added
            // only when the opening top is below the band top, and it starts no lower than y0.
            P(-HALF-e,xl,y0,y1);P(xr,HALF+e,y0,y1);
            if(top<y1)P(xl,xr,Mathf.Max(top,y0),y1);

            // Rails are their own mesh, drawn with the trim material.
            var trim=new MeshBuilder();
            if(rail>0)
            {
                for(int s=0;s<2;s++)
                {
                    // s=0 is the left run and s=1 the right, matching the paint bands; runs
                    // narrower than 0.01 get no rail.
                    float a=s==0?-HALF-e:xr,r=s==0?xl:HALF+e;
                    if(r-a>0.01f)trim.SolidBox(new Vector3((a+r)/2f,rail+RAIL_D/2f,
                        RAIL_Z),new Vector3(r-a,RAIL_D,RAIL_T),0,1,true,true);
                }
                // The rail bridges the opening only when the opening top is below rail height.
                if(top<rail)
                    trim.SolidBox(new Vector3((xl+xr)/2f,rail+RAIL_D/2f,RAIL_Z),
                        new Vector3(xr-xl,RAIL_D,RAIL_T),0,1,true,true);
            }

            // Old meshes are removed so that Refit replaces the band rather than stacking a new
            // one on top. Object.Destroy takes effect at the end of the frame, so the old meshes
            // exist until then.
            for(int i=g.transform.childCount-1;i>=0;i--)
                UnityEngine.Object.Destroy(g.transform.GetChild(i).gameObject);
            foreach((string k,MeshBuilder b)in new[]{(paintKey,paint),(trimKey,trim)})
            {
                if(b.IsEmpty)continue;
                var m=new GameObject("Mesh_"+k){layer=g.layer};
                // worldPositionStays false places the mesh at the holder's origin, in the holder's
                // frame.
                m.transform.SetParent(g.transform,false);
                m.AddComponent<MeshFilter>().sharedMesh=
                    OwnedMeshes.Own(m,b.ToMesh("BR_ZonePaint"));
                m.AddComponent<MeshRenderer>().sharedMaterial=
                    MaterialLibrary.GetOr(k,null);
            }
        }

        internal static void Refit(Doorway d,float xl,float xr,float top)
        {
            Tile tile=d!=null?d
                .GetComponentInParent<Tile>():null;
            if(tile==null)return;
            CultureInfo inv=CultureInfo.InvariantCulture;
            foreach(Transform t in tile.GetComponentsInChildren<Transform>(true))
            {
                if(!t.name.StartsWith(Prefix))continue;
                // 0.36 again means within 0.6, here measured in world space between the holder and
                // the doorway.
                if((t.position-
                        d.transform.position).sqrMagnitude>0.36f)
                    continue;
                // A dot of at least 0.9 means the holder faces within about 26 degrees of the
                // door's forward direction.
                if(Vector3.Dot(t.forward,
                        d.transform.forward)<.9f)continue;
                string[] f=t.name.Substring(Prefix.Length).Split('|');
                if(f.Length<5)continue;
                float y0,y1,rail,e;
                // A field that fails to parse leaves its value at 0 rather than skipping the
                // holder.
                float.TryParse(f[1],NumberStyles.Float,inv,out y0);
                float.TryParse(f[2],NumberStyles.Float,inv,out y1);
                float.TryParse(f[3],NumberStyles.Float,inv,out rail);
                float.TryParse(f[4],NumberStyles.Float,inv,out e);
                var biome=TileFactory.BiomeOf(tile.gameObject);
                // Trim falls back to off_trim when the tile's biome cannot be found.
                Build(t.gameObject,f[0],
                    biome!=null?biome.TrimKey:"off_trim",
                    xl,xr,top,e,y0,y1,rail);
            }
        }
    }
}
