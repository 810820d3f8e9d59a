/*
 * Builds decorated room features for one tile. The features are a speaker room with mirror, fan,
 * PA horns and cabling, a wall music speaker, a dry sunken-pool lounge, wall cabinets and stain
 * marker objects. Geometry goes into shared per-material builders from ctx.Mesh, or into private
 * builders that become child meshes. Colliders, ctx.Grid marks and floor claims record what is
 * occupied. Wall features first find a free span with PickFace and FindSpan, then reserve it with
 * plan.ClaimWall, so later features on the same WallPlan avoid it. Random choices draw from ctx's
 * shared generator, so the order of calls changes the result. SunkenPool's arm ends at z=±3.5 are
 * where SunkenLounge places its steps and leaves gaps in the trim.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace BackroomsLevel0
{
    internal static partial class FeatureFactory
    {
        // Speaker room: a mirror panel over a low counter on the west wall, a ceiling fan
        // on a drop rod, three PA horns cabled along the floor to a wall socket, and an exit sign.
        static void SpeakerRoom(TileBuildContext ctx)
        {
            // Drops a point onto the floor-level height used by every cable node except the first
            // horn's.
            Vector3 Floor(Vector3 bz)=>new Vector3(bz.x,.017f,bz.z); // node height for the decorative run
            // x is the inner face of the west wall. The mirror spans z0..z1 and y0..y1; for
            // example, with HalfD=8 it runs from z=-6.8 to z=3.5.
            float top=ctx.H,hw=ctx.HalfW,hd=ctx.HalfD,wt=.1f,
                  x=-hw+wt,z0=-hd+1.2f,z1=hd-4.5f,
                  y0=.65f,y1=3.5f;
            // Sits .012 off the wall with its normal facing +x into the room, so the frame boxes
            // below (.03 deep) stand proud of it.
            ctx.Mesh("speaker_mirror").Quad(
                new Vector3(x+.012f,y0,z0),new Vector3(x+.012f,y1,z0),
                new Vector3(x+.012f,y1,z1),new Vector3(x+.012f,y0,z1),
                Vector3.right,new Vector2(0,0),new Vector2(0,1),new Vector2(1,1),new Vector2(1,0));
            var m=ctx.Mesh(MetalKey);
            // Top frame bar centred .012 above y1 and .04 longer than the mirror, so it covers
            // both corners.
            m.SolidBox(new Vector3(x+.015f,y1+.012f,(z0+z1)/2f),new Vector3(.03f,.024f,z1-z0+.04f),0,1,true,false);
            m.SolidBox(new Vector3(x+.015f,(y0+y1)/2f,z0-.012f),new Vector3(.03f,y1-y0,.024f),0,1,true,false);
            m.SolidBox(new Vector3(x+.015f,(y0+y1)/2f,z1+.012f),new Vector3(.03f,y1-y0,.024f),0,1,true,false);
            var cb=ctx.Mesh(ctx.Biome.TrimKey);
            // Counter top whose upper face lies exactly at y0, below the mirror's lower edge. It
            // is .16 deep and overhangs each end of the mirror by .1.
            cb.SolidBox(new Vector3(x+.08f,y0-.035f,(z0+z1)/2f),new Vector3(.16f,.07f,z1-z0+.2f),0,1,true,false);
            // Plinth from the floor up to the underside of the top (y0-.07), half the depth of the
            // top.
            cb.SolidBox(new Vector3(x+.04f,(y0-.07f)/2f,(z0+z1)/2f),new Vector3(.08f,y0-.07f,z1-z0+.2f),0,1,true,false);
            // One collider covers the full counter height 0..y0, so the two visual boxes need no
            // colliders of their own.
            ctx.Collider(new Vector3(x+.08f,y0/2f,(z0+z1)/2f),new Vector3(.16f,y0,z1-z0+.2f));
            ctx.Grid.Mark(Rect.MinMaxRect(x,z0-.2f,x+.5f,z1+.2f),Cell.Blocked); // lean-against counter
            // The probe is rolled -90° about z, which maps its local x to world vertical. The
            // influence box is therefore mirror height+.2 tall, .8 out from the wall and mirror
            // length+.2 along it.
            AddMirrorProbe(ctx,new Vector3(x+PanelLift,(y0+y1)/2f,(z0+z1)/2f),new Vector3(y1-y0+.2f,.8f,z1-z0+.2f));
            Vector3 pillarAt=new Vector3(.3f,0,.3f);
            // Drop rod from the ceiling down 1.05. The pieces below stack on the same axis: canopy
            // at the ceiling, collar at top-1.1, housing at top-1.5 and rotor at top-1.6.
            m.Tube(new Vector3(pillarAt.x,top,pillarAt.z),new Vector3(pillarAt.x,top-1.05f,pillarAt.z),.045f,12,true);
            ctx.Mesh(MetalKey).Cylinder(new Vector3(pillarAt.x,top-PanelLift,pillarAt.z),.16f,PanelLift,16,false,true,1f);
            ctx.Mesh("speaker_cab").Cylinder(new Vector3(pillarAt.x,top-1.5f,pillarAt.z),.36f,Tread,24,true,true,1f);
            ctx.Mesh(MetalKey).Cylinder(new Vector3(pillarAt.x,top-1.1f,pillarAt.z),.3f,.06f,20,true,true,1f);
            BuildFanRotor(ctx,new Vector3(pillarAt.x,top-1.6f,pillarAt.z));
            var spots=new[]{new Vector2(-3.1f,-2f),new Vector2(2.4f,2.3f),new Vector2(3.2f,-5f)};
            var cables=new List<Vector3>();
            foreach(var sp in spots){
                Vector2 toRing=new Vector2(0,-.5f)-sp;
                // Atan2(x,z) gives the yaw that turns each horn's forward (+z) toward the point
                // (0,-.5). For example, the spot (-3.1,-2) gives toRing (3.1,1.5), which is about
                // 64°.
                float yaw = Mathf.Atan2(toRing.x,toRing.y)*Mathf.Rad2Deg;
                var unit=SpeakerPieces.PASpeaker(ctx,true,false);
                var place=FurnitureFactory.PlaceFixed(ctx,unit,sp,yaw);
                // Cable start: the unit's CableBack point pushed 1.35× further out, then taken
                // through the same placement matrix as the horn.
                cables.Add(place.MultiplyPoint3x4(SpeakerPieces.CableBack*1.35f));
                // Each speaker_audio marker on the unit gets an audio object at its placed
                // position.
                foreach(var mk in unit.Markers){if(mk.Name=="speaker_audio")AddRoomSpeakerAudio(ctx,place.MultiplyPoint3x4(mk.Pos));}
            }
            // Mains lead: from the wall socket along the floor to the horns.
            Vector3 plugIn=new Vector3(hw-wt-PanelLift,.45f,-6.8f);
            ctx.Mesh(ctx.Biome.TrimKey).SolidBox(plugIn+Vector3.left*.01f,new Vector3(PanelLift,CurbT,.09f));
            // A separate generator, so the cable bends do not consume draws from ctx.Rng.
            var rng=new System.Random(ctx.Spec.Name.GetHashCode());
            void Cable(Vector3 a,Vector3 b){
                var d=b-a;
                // Sideways offset in the horizontal plane, perpendicular to the run and random
                // within ±1.2. It is scaled by length/6 for runs shorter than 6, so a 3-long run
                // bends at most ±.6.
                Vector3 off=Vector3.Cross(Vector3.up,d).normalized*((float)rng.NextDouble()*2.4f-1.2f)*Mathf.Min(1,d.magnitude/6);
                // The two control points are pushed in opposite directions, the second by .6 as
                // much, which gives an S-shaped lie.
                Vector3 pt1=Vector3.Lerp(a,b,.3f)+off;
                Vector3 pt2=Vector3.Lerp(a,b,.7f)-off*.6f;
                Vector3 prevP=a;
                // Samples the cubic Bézier in 18 tube segments and clamps each point up to floor
                // height. Only the first and last segments are capped.
                for(int k2=1;k2<=18;k2++){float t=k2/18f,u=1-t;Vector3 p=u*u*u*a+3*u*u*t*pt1+3*u*t*t*pt2+t*t*t*b;p.y=Mathf.Max(.017f,p.y);
                    ctx.Mesh("furn_rubber").Tube(prevP,p,.016f,6,k2==1||k2==18);prevP=p;}
            }
            // The first run starts at the first horn's back and falls to the floor. The runs after
            // it lie flat and chain horn 2 to horn 3 to the socket.
            Cable(cables[0],Floor(cables[1]));Cable(Floor(cables[1]),Floor(cables[2]));
            Cable(Floor(cables[2]),new Vector3(plugIn.x-PanelLift,.017f,plugIn.z));
            // Short rising stub from the floor up to the socket face, ending .03 inside the socket
            // box's centre.
            ctx.Mesh("furn_rubber").Tube(new Vector3(plugIn.x-PanelLift,.017f,plugIn.z),plugIn+Vector3.left*.03f,.016f,6,true);
            // "EXIT" sign above the room door
            float S=hd-wt;
            // A .12-deep box centred .07 off the wall spans S-.13..S-.01, so it stands .01 clear
            // of the wall.
            Vector3 ex=new Vector3(-3.5f,4,S-.07f);
            Vector3 sz=new Vector3(.66f,.28f,.12f);
            ctx.Mesh(ctx.Biome.TrimKey).SolidBox(ex,sz);
            // The face quad sits .002 in front of the box's room-side face, facing -z, which
            // avoids z-fighting.
            float fs=ex.z-sz.z/2-.002f;
            ctx.Mesh("feat_exit").Quad(new Vector3(ex.x+.3f,ex.y-.12f,fs),new Vector3(ex.x+.3f,ex.y+.12f,fs),
                new Vector3(ex.x-.3f,ex.y+.12f,fs),new Vector3(ex.x-.3f,ex.y-.12f,fs),
                Vector3.back,new Vector2(0,0),new Vector2(0,1),new Vector2(1,1),new Vector2(1,0));
            // Thin .016 plate centred half its depth off the north wall, so its back face is flush
            // with the wall.
            ctx.Mesh(ctx.Biome.TrimKey).SolidBox(new Vector3(-.8f,1.6f,S-.008f),new Vector3(.12f,.19f,.016f));
            ctx.Mesh("speaker_jack_red").SolidBox(new Vector3(hw-wt-.04f,1.9f,7.9f),new Vector3(.08f,.2f,.14f));
        }
        // One looping 3D AudioSource per horn, kept together by RoomSpeakerSync.
        static void AddRoomSpeakerAudio(TileBuildContext ctx,Vector3 at){
            // Child placed at the horn's marker position.
            var go=ctx.Child("RoomSpeakerAudio",at);
            var src=go.AddComponent<AudioSource>();
            // No clip is assigned and autoplay is off here, so playback is left to
            // RoomSpeakerSync.
            src.playOnAwake=false; src.loop=true;
            src.spatialBlend=1f;src.rolloffMode=AudioRolloffMode.Logarithmic;
            // Full volume within 3, with logarithmic falloff out to 32. Doppler is off, so pitch
            // does not shift as the player moves.
            src.minDistance=3;src.maxDistance=32;
            src.dopplerLevel=0;src.spread=40;src.priority=160;
            go.AddComponent<RoomSpeakerSync>();
            AudioOcclusion.Add(go,false);
        }
        // Six-bladed ceiling fan, turned by FanSpin.
        static void BuildFanRotor(TileBuildContext ctx,Vector3 at)
        {
            // The rotor is its own child object, so FanSpin can turn it without moving the drop
            // rod and housing.
            var go=ctx.Child(FanRotorName,at);
            var fb=new FurniturePiece("fan_rotor");
            fb.Cylinder(MetalKey,new Vector3(0,-.07f,0),.34f,CurbT,20,true,true);
            // Six arms at 60° steps. Each blade is tilted 9° about its own long axis by composing
            // the tilt after the arm's yaw.
            for(int k=0;k<6;k++){var q=Quaternion.Euler(0,k*60,0);var tilt=q*Quaternion.Euler(9,0,0);
                fb.Rod(MetalKey,q*new Vector3(.3f,0,0),q*new Vector3(.62f,-.02f,0),.03f,8,true);
                // A blade centred at 1.72 and 2.2 long spans radius .62..2.82. It starts where the
                // rod ends, and the tip cap sits at 2.84.
                fb.BevelBox(MetalKey,q*new Vector3(1.72f,-.04f,0),new Vector3(2.2f,.03f,.38f),.012f,tilt);
                fb.BevelBox("speaker_cab",q*new Vector3(2.84f,-.04f,0),new Vector3(.06f,SlabD,Tread),.01f,tilt);}
            foreach(var pt in fb.Parts){
                // One child mesh per material key in the builder. The mesh name carries the tile
                // root name and the key.
                var n=ctx.Child("Mesh_"+pt.Key,Vector3.zero,go);n.AddComponent<MeshFilter>().sharedMesh=Plugin.Keep(pt.Value.ToMesh(ctx.Root.name+"_FanRotor_"+pt.Key));n.AddComponent<MeshRenderer>();
            }
            go.AddComponent<FanSpin>();
        }
        // Planar reflection probe for the mirror; without it the mirror stays a glossy panel.
        static void AddMirrorProbe(TileBuildContext ctx,Vector3 centre,Vector3 influence){
            // A roll of -90° about z makes the probe's plane match the vertical mirror rather than
            // a floor.
            var go=ctx.Child("MirrorProbe",centre);go.transform.localRotation=Quaternion.Euler(0,0,-90);
            try{
                var HDMirror01=go.AddComponent<PlanarReflectionProbe>();
                // Custom mode with OnDemand realtime: HDRP renders the reflection only when a
                // render is requested, not every frame.
                HDMirror01.mode=ProbeSettings.Mode.Custom;HDMirror01.realtimeMode=ProbeSettings.RealtimeMode.OnDemand;
                HDMirror01.influenceVolume.shape=InfluenceShape.Box;HDMirror01.influenceVolume.boxSize=influence;
                // MirrorProbe is added only after the probe succeeds. If an exception is thrown,
                // the object stays without either component.
                go.AddComponent<MirrorProbe>();
            }catch(Exception e){Plugin.Log.LogWarning("[Mirror] planar reflection unavailable, the mirror stays a glossy panel: "+e.Message);}
        }
        // Music speaker on a free stretch of wall. Looping units play; fixed-track units are built switched off.
        static bool WallSpeaker(TileBuildContext ctx,WallPlan plan,bool ignoreTags=false,string loopTrack=null,float centreY=-1)
        {
            // One wall speaker per tile, and only on tiles of at least 120 area. A 10×12 tile
            // qualifies; 10×11.9 does not.
            if(ctx.Spec.W*ctx.Spec.D<120||ctx.SpeakerPlaced)return false;
            if(!ignoreTags){foreach(string t in new[]{"hall","authored","stairs","ramp","speakerroom","async"})if(ctx.Spec.Tags.Contains(t))return false;}
            bool pool=!string.IsNullOrEmpty(ctx.Biome.FixedTrack);
            // Track order: an explicit loopTrack, then the biome's fixed track, then DefaultTrack.
            // Only an explicit loopTrack makes the unit a looping one.
            string track=loopTrack??(pool?ctx.Biome.FixedTrack:DefaultTrack);
            bool looping=loopTrack!=null;
            // The default band is Tread tall and ends .55 below the ceiling.
            float c0=ctx.H-.55f-Tread, c1=ctx.H-.55f;
            if(centreY>0){c0=centreY-.2f;c1=centreY+.2f;} // explicit height for an authored wall speaker
            if(c0<2.2f){c1=2.2f+.4f;c0=2.2f;} // low ceiling: keep it at 2.2..2.6
            // Up to 8 attempts. A span that does not fit tries another face, but running out of
            // faces ends the search at once.
            for(int tryI=0;tryI<8;tryI++){
                var face=PickFace(ctx,plan,1.4f); if(face==null)return false;
                float s0;
                if(!FindSpan(ctx,plan,face,Tread+.2f,c0-.1f,c1+.1f,.3f,out s0))continue;
                // Set before building, so any later call on this tile returns false at the first
                // check.
                ctx.SpeakerPlaced=true;
                // se is the horizontal centre of the speaker: .2 past ss, which is .1 into the
                // found span.
                float ss=s0+.1f,se=ss+.2f;
                plan.ClaimWall(face,s0,ss+Tread+.1f,c0-.1f,c1+.1f);
                var unit=ctx.Child(looping?SpeakerGroupName:DormantSpeakerName,Vector3.zero);
                float yaw=WallPlan.Yaw(face.A), cy=(c0+c1)/2;
                var white=new MeshBuilder();var crown=new MeshBuilder();var detail=new MeshBuilder();
                // Front plate Tread square at depths .03..0.19, with a small .12 block at the wall
                // behind it.
                RoundedSlab(white,face,se,cy,Tread,Tread,.03f,.19f);
                white.SolidBox(face.Point(se,.015f,cy),new Vector3(.12f,.12f,.03f),yaw);
                float back=.204f;
                // Outer housing .34 square from .188 to .204. The grille quad sits .0015 beyond
                // it.
                RoundedSlab(white,face,se,cy,.34f,.34f,.188f,back,.03f);
                float fce=back+.0015f;
                FaceQuad(crown,face,se-.125f,se+.125f,cy-.125f,cy+.125f,fce,true);
                var outward=face.N*.002f;
                // Eight bolt positions: four corners and four edge midpoints around the .25
                // grille. Each tube runs from just behind the housing face to .006 out.
                foreach(var pt in new[]{new Vector2(-.14f,-.14f),new Vector2(.14f,-.14f),new Vector2(-.14f,.14f),new Vector2(.14f,.14f),
                        new Vector2(0f,-.145f),new Vector2(0f,.145f),new Vector2(-.145f,0f),new Vector2(.145f,0f)}){
                    var bp=face.Point(se+pt.x,back,cy+pt.y);
                    detail.Tube(bp-outward,bp+face.N*.006f,.011f,10,true);
                }
                UnitMesh(ctx,unit,"wallspeaker_white",white);
                UnitMesh(ctx,unit,"wallspeaker_grille",crown);
                UnitMesh(ctx,unit,MetalKey,detail);
                // The anchor name encodes loop versus fixed and the track name. It sits .26 off
                // the wall at the band centre.
                var anchor=ctx.Child((looping?"MusicSpeakerLoop:":"MusicSpeakerFixed:")+track,face.Point(se,.26f,(c0+c1)/2),unit);
                var snd=anchor.AddComponent<AudioSource>();
                snd.playOnAwake=false;snd.loop=false;
                snd.spatialBlend=1f;snd.rolloffMode=AudioRolloffMode.Logarithmic;
                snd.minDistance=FireRoomOpeningW;snd.maxDistance=80;
                snd.dopplerLevel=0;snd.priority=170;
                // The low-pass at 4200 and high-pass at 300 band-limit the music, and mild
                // distortion is added on top.
                var lp=anchor.AddComponent<AudioLowPassFilter>();lp.cutoffFrequency=4200;
                var hpf=anchor.AddComponent<AudioHighPassFilter>();hpf.cutoffFrequency=300;
                var df=anchor.AddComponent<AudioDistortionFilter>();df.distortionLevel=.12f;
                anchor.AddComponent<MusicSpeaker>();
                AudioOcclusion.Add(anchor,false);
                // Fixed-track units are left inactive along with their audio child. The return
                // value is true only for a looping unit.
                if(!looping)unit.SetActive(false);
                return looping;
            }
            return false;
        }
        // Rounded-corner slab: two crossed boxes plus a tube along each corner.
        static void RoundedSlab(MeshBuilder mb,WallFace f,float sc,float yc,float w,float h,float d0,float d1,float r=.03f)
        {
            // cc and dd are the centre and thickness of the slab along the wall normal, between
            // depths d0 and d1.
            float yaw=WallPlan.Yaw(f.A), cc=(d0+d1)/2, dd=d1-d0;
            // The two boxes, one narrowed by 2r in width and one in height, form a plus shape. For
            // w=h=.34 and r=.03 they are .28×.34 and .34×.28.
            mb.SolidBox(f.Point(sc,cc,yc),new Vector3(w-2*r,h,dd),yaw,1,true,true);
            mb.SolidBox(f.Point(sc,cc,yc),new Vector3(w,h-2*r,dd),yaw,1,true,true);
            foreach(var a in new[]{-1,1}) foreach(var b in new[]{-1,1}){
                // Tubes of radius r at the four inner corner centres fill the notches of the plus,
                // which rounds the corners.
                mb.Tube(f.Point(sc+a*(w/2-r),d0,yc+b*(h/2-r)),f.Point(sc+a*(w/2-r),d1,yc+b*(h/2-r)),r,10,true);
            }
        }
        static void UnitMesh(TileBuildContext ctx,GameObject unit,string key,MeshBuilder mb)
        {
            // Empty builders make no child, so no empty mesh objects are created.
            if(mb.IsEmpty)return;
            // The child takes the unit's layer, and its mesh name carries the tile root name and
            // the key.
            var n=ctx.Child("Mesh_"+key,Vector3.zero,unit,unit.layer); n.AddComponent<MeshFilter>().sharedMesh=Plugin.Keep(mb.ToMesh(ctx.Root.name+"_Speaker_"+key));n.AddComponent<MeshRenderer>();
        }

        // Dry pool: a 9x3 basin with two 4x2 arms, .75 deep.
        internal static IEnumerable<FloorHole> SunkenPool(){
            // armZ=2.5, so each 4×2 arm spans z 1.5..3.5 and butts onto the 3-deep basin's edge at
            // z=±1.5.
            float arm=2f, armZ=1.5f+arm/2f;
            yield return new FloorHole(0,0,9,3,.75f){Dry=true};
            yield return new FloorHole(0,armZ,4,arm,.75f){Dry=true};
            yield return new FloorHole(0,-armZ,4,arm,.75f){Dry=true};
        }
        // Steps down into the dry pool at both ends, a trim band round its rim, and a few lounge pieces on its floor.
        static void SunkenLounge(TileBuildContext ctx,WallPlan plan){
            float floorY=-.75f;
            foreach(float side in new[]{1f,-1f}){
                for(int step=0;step<2;step++){
                    // Step 0 (at the pool edge) rises to -.25 and step 1 to -.5. Each is a solid
                    // block up from the pool floor at -.75.
                    float stepTop=floorY*(step+1)/3f;
                    // Steps march inward from z=±3.5, the arm ends from SunkenPool, by one Tread
                    // each.
                    float za=side*(3.5f-Tread*step), zb=side*(3.5f-Tread*(step+1));
                    var centre=new Vector3(0,(floorY+stepTop)/2f,(zb+za)/2f);
                    var size=new Vector3(2.2f,stepTop-floorY,Tread);
                    ctx.Mesh(ctx.FloorKey).SolidBox(centre,size,0,2,true,false);
                    // Each step gets a collider tagged with the biome's floor tag.
                    TileFactory.SafeTag(ctx.Collider(centre,size).gameObject,ctx.Biome.FloorTag);
                }
            }
            var trim=ctx.Mesh(ctx.Biome.TrimKey);
            // The band runs from the pool floor (-.75) up to -.615, along the foot of every
            // exposed pool wall.
            float bandH=.135f, bandT=PanelLift, bandY=floorY+bandH/2f;
            foreach(var hole in ctx.Spec.Holes){
                Rect r=TileFactory.HoleRect(ctx,hole);
                foreach(var (alongX,edge,sign) in new[]{(true,r.yMax,1f),(true,r.yMin,-1f),(false,r.xMax,1f),(false,r.xMin,-1f)}){
                    foreach(var (e0,e1) in TileFactory.Exposed(ctx,hole,r,alongX,edge,sign)){
                        var runs=new List<(float,float)>{(e0,e1)};
                        // On the end edges at z=±3.5, the run is split around x -1.1..1.1, the
                        // 2.2-wide step opening.
                        if(alongX&&Mathf.Abs(Mathf.Abs(edge)-3.5f)<.01f)runs=new List<(float,float)>{(e0,-1.1f),(1.1f,e1)}; // leave the step opening clear
                        foreach(var (a0,a1) in runs){
                            // Runs shorter than the band thickness are skipped.
                            if(a1-a0<PanelLift)continue;
                            // The band is offset half its thickness inward from the edge, so it
                            // sits inside the hole against the wall.
                            float mid=(a0+a1)/2f, off=edge-sign*bandT/2f;
                            trim.SolidBox(alongX?new Vector3(mid,bandY,off):new Vector3(off,bandY,mid),
                                alongX?new Vector3(a1-a0,bandH,bandT):new Vector3(bandT,bandH,a1-a0));
                        }
                    }
                }
            }
            // Each piece rolls independently and is placed on the pool floor at floorY.
            if(ctx.Chance(.6f))FurnitureFactory.PlaceFixed(ctx,LoungePieces.FloorLamp(ctx),new Vector2(-3.8f,.9f),0,floorY);
            if(ctx.Chance(.55f))FurnitureFactory.PlaceFixed(ctx,HomeSeating.Recliner(ctx,false),new Vector2(3.6f,0),270,floorY);
            if(ctx.Chance(.4f))FurnitureFactory.PlaceFixed(ctx,HomeSeating.Armchair(ctx),new Vector2(-3.2f,-.5f),90,floorY);
            if(ctx.Chance(.5f))FurnitureFactory.PlaceFixed(ctx,LoungePieces.CoffeeTable(ctx),new Vector2(0,0),0,floorY);
            if(ctx.Chance(.35f))FurnitureFactory.PlaceFixed(ctx,EntryPieces.PottedPlant(ctx),new Vector2(1.6f,2.3f),ctx.Range(0,360),floorY);
        }

        // ---------- kitchen cabinets & their contents ----------
        static void Cupboards(TileBuildContext ctx,WallPlan plan,TileSize size,bool old=false,bool level0=false){
            if(ctx.Spec.Tags.Contains("hall")||ctx.Spec.Tags.Contains("stairs"))return;
            // Cabinet count. Old or level0 tiles: size 0 gives 0 (75%) or 1; larger tiles give
            // 0/1/2 at 45/43/12%. Other tiles: size 0 gives 0 (60%) or 1; larger tiles give 0–3 at
            // 30/35/25/10%.
            double d=ctx.Rng.NextDouble();int n=old||level0?(size==0?(d<.75?0:1):(d<.45?0:d<.88?1:2)):(size==0?(d<.6?0:1):(d<.3?0:d<.65?1:d<.9?2:3));
            bool kitchen=ctx.Spec.Tags.Contains("kitchen");
            // At most 14 attempts, stopping once n cabinets are built.
            for(int done=0,tries=0;tries<14 && done<n;tries++){
                float pick=ctx.Range(0,1);
                // Kitchens get 70% column and 30% base. Other rooms get 40% base, 35% wardrobe and
                // 25% column.
                var k=kitchen?(pick<.7f?CabinetKind.Column:CabinetKind.Base)
                    :(pick<.4f?CabinetKind.Base:pick<.75f?CabinetKind.Wardrobe:CabinetKind.Column);
                // Scaled to 1.35×. A kind taller than the ceiling minus .3 skips this attempt.
                Vector3 s=CabinetSize(k)*1.35f;
                if(s.y>ctx.H-.3f)continue;
                // No usable face abandons all remaining cabinets, not just this attempt.
                var f=PickFace(ctx,plan,s.x+.8f); if(f==null)return;
                float s0;
                if(FindSpan(ctx,plan,f,s.x+.2f,0f,s.y+.1f,.3f,out s0)){
                    // c is the centre of the span. w is cabinet depth plus 1 of clearance in
                    // front.
                    float c=s0+(s.x+.2f)/2, w=s.z+1;
                    // The floor claim is centred WallBand+w/2 out from the wall. Width and depth
                    // are swapped when the wall normal runs along z, so the footprint stays
                    // aligned to the wall.
                    if(ctx.TryClaim(f.Point(c,WallBand+w/2,0).x,f.Point(c,WallBand+w/2,0).z,Mathf.Abs(f.N.z)>.5f?s.x+.3f:w, Mathf.Abs(f.N.z)>.5f?w:s.x+.3f)){
                        // The wall span is claimed only after the floor claim succeeds. A failed
                        // floor claim uses up one attempt and reserves nothing.
                        plan.ClaimWall(f,s0,s0+s.x+.2f,0,s.y+.1f);
                        BuildCabinet(ctx,k,f.Point(c,.01f,0),f.N,done++,old,level0);
                    }
                }
            }
        }
        /// <summary>
        /// Base and Column, like any kind without its own case, fall to the default 1.2×0.9×0.6.
        /// Callers scale these sizes by 1.35.
        /// </summary>
        static Vector3 CabinetSize(CabinetKind kind) {
            switch (kind)
            {
                case CabinetKind.Wardrobe: return new Vector3(1, 1.9f, .55f);
                case CabinetKind.Sideboard: return new Vector3(1.5f, .8f, .45f);
                case CabinetKind.SteelCabinet: return new Vector3(.9f, LockerH, .46f);
                case CabinetKind.Credenza: return new Vector3(1.6f, .74f, .5f);
                default: return new Vector3(1.2f, .9f, .6f);
            }
        }
        static void StainDecal(TileBuildContext ctx,Transform parent,int v,Vector3 localPos,Quaternion localRot,float w,float h,float opacity){
            // Name is GrimePrefix plus the variant number, on layer 0.
            var go=new GameObject(GrimePrefix+v){layer=0};
            go.transform.SetParent(parent,false);
            // Parented without keeping world position, so the values are relative to parent. The z
            // scale carries opacity, not depth.
            go.transform.localPosition=localPos; go.transform.localRotation=localRot; go.transform.localScale=new Vector3(w,h,opacity);
        }
    }
}
