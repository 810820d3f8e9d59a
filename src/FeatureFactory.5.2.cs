/*
 * Builds the fixed fireplace room and places grime decals, then runs the fixture sequence for home
 * tiles and the two kinds of balcony room. Geometry goes into shared per-material MeshBuilders
 * from ctx.Mesh, and collision goes in through ctx.Collider. Stretches of wall that this code
 * builds itself are claimed in the WallPlan, and areas that must stay free of ceiling panels go
 * into ctx.NoPanelZones. Sizes, chances and counts come from ctx.Range, ctx.RangeInt and
 * ctx.Chance. The constants these methods share, such as Tread, SlabD, BrickUv and WallBand, are
 * defined elsewhere in the partial class.
 */
using System;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    // Fixed geometry, fixtures and ambient dressing: the fireplace room,
    // ceiling and wall grime, and the home and balcony room details.
    internal static partial class FeatureFactory
    {
        // ------------------------------------------------------ fireplace --
        private static void FireRoom(TileBuildContext ctx, WallPlan plan)
        {
            // The fireplace sits against the south wall and is centred at x = -3. The jambs bl and
            // br lie 0.575 either side of that centre, so the opening is 1.15 wide (x -3.575 to
            // -2.425). The front face fd sits 0.5 north of the wall line and the back face backZ
            // sits 0.04 north of it, so the firebox is 0.46 deep.
            float H = ctx.H;
            float southZ = ctx.HalfD - 0.1f;
            float cx = -3f;
            float fd = southZ - 0.5f;
            float bl = cx - 0.575f;
            float br = cx + 0.575f;
            float wallZ = southZ - WallBand;
            float backZ = southZ - 0.04f;
            MeshBuilder brick = ctx.Mesh("home_brick_painted");
            // The two brick piers run from cx - 1.5 to bl and from br to cx + 1.5. The left pier,
            // for example, is 0.925 wide and centred at x -4.0375. The third box is the lintel,
            // which fills the space above the opening from 1.35 upward.
            brick.SolidBox(new Vector3((cx - 1.5f + bl) / 2f, H / 2f, wallZ),
                new Vector3(bl - (cx - 1.5f), H, 0.5f), 0f, BrickUv);
            brick.SolidBox(new Vector3((br + cx + 1.5f) / 2f, H / 2f, wallZ),
                new Vector3(cx + 1.5f - br, H, 0.5f), 0f, BrickUv);
            brick.SolidBox(new Vector3(cx, (1.35f + H) / 2f, wallZ),
                new Vector3(1.15f, H - Tread - 0.95f, 0.5f), 0f, BrickUv, false, false);
            // A single collider spans the full 3 m breast, opening included, so nothing can walk
            // into the firebox even though it is drawn as a hole.
            ctx.Collider(new Vector3(cx, H / 2f, wallZ), new Vector3(3f, H, 0.5f));

            MeshBuilder tile = ctx.Mesh("home_hearth_tile");
            MeshBuilder trim = ctx.Mesh(PlateKey);
            float deckD = 0.7f;
            float deckHalfW = 1.65f;
            // The hearth deck is 3.3 wide (twice deckHalfW) and 0.8 deep (deckD + 0.1). The
            // collider below uses the same centre and size, so what is drawn and what is solid
            // match.
            tile.SolidBox(new Vector3(cx, 0.2f, fd - deckD / 2f + SlabD),
                new Vector3(deckHalfW * 2f, Tread, deckD + 0.1f), 0f, 0.6f);
            ctx.Collider(new Vector3(cx, 0.2f, fd - deckD / 2f + SlabD),
                new Vector3(deckHalfW * 2f, Tread, deckD + 0.1f));
            // A thin trim edging runs across the front edge of the deck. The loop below adds the
            // matching side edges, offset 0.015 past each end so the corners meet.
            trim.SolidBox(new Vector3(cx, 0.38f, fd - deckD - 0.015f),
                new Vector3(deckHalfW * 2f + 0.03f, SlabD, 0.04f), 0f, 1f);
            foreach (float side in new[] { -1f, 1f })
            {
                trim.SolidBox(new Vector3(cx + side * (deckHalfW + 0.015f), 0.38f, fd - deckD / 2f + 0.03f),
                    new Vector3(0.04f, SlabD, deckD + 0.07f), 0f, 1f);
            }

            // The firebox floor spans the opening from fd back to backZ and sits at 0.402, just
            // above the deck top.
            tile.FlatRect(bl, fd, br, backZ, 0.402f, true, 0.6f);

            MeshBuilder firebrick = ctx.Mesh("home_firebrick");
            float opW = 0.828f;
            // The back wall of the firebox faces -z, out of the opening. Its U coordinate is
            // scaled by opW / BrickUv so the bricks repeat at the same rate as on the walls.
            firebrick.Quad(
                new Vector3(cx + opW / 2f, Tread, backZ),
                new Vector3(cx + opW / 2f, 1.35f, backZ),
                new Vector3(cx - opW / 2f, 1.35f, backZ),
                new Vector3(cx - opW / 2f, Tread, backZ),
                Vector3.back, Vector2.zero, new Vector2(0f, 0.7916666f),
                new Vector2(opW / BrickUv, 0.7916666f), new Vector2(opW / BrickUv, 0f));
            // The side walls splay inward from the front jamb feet (±0.575 from centre) to the
            // narrower back (±0.414).
            foreach (float side in new[] { -1f, 1f })
            {
                Vector3 foot = new Vector3(cx + side * 1.15f / 2f, 0f, fd);
                Vector3 jb = new Vector3(cx + side * opW / 2f, 0f, backZ);
                // The cross product gives a horizontal normal, and the dot test flips it if it
                // points away from the hearth centre. For side = 1, jb - foot is (-0.161, 0,
                // 0.46), which gives a normal of (-0.46, 0, -0.161). Its dot product with (-0.575,
                // 0, 0) is positive, so the normal is kept and faces into the opening.
                Vector3 normal = Vector3.Cross(Vector3.up, jb - foot).normalized * -side;
                if (Vector3.Dot(normal, new Vector3(cx, 0f, fd) - foot) < 0f)
                {
                    normal = -normal;
                }
                firebrick.Quad(
                    foot + Vector3.up * Tread,
                    foot + Vector3.up * 1.35f,
                    jb + Vector3.up * 1.35f,
                    jb + Vector3.up * Tread,
                    normal, Vector2.zero, new Vector2(0f, 0.7916666f),
                    new Vector2(0.41666666f, 0.7916666f), new Vector2(0.41666666f, 0f));
            }
            // This rectangle closes the top of the firebox at 1.35, the same height as the top
            // edge of the back and side walls.
            firebrick.FlatRect(bl, fd, br, backZ, 1.35f, false, BrickUv);

            // A void patch at 1.34 sits 0.01 under the firebox ceiling. The gap keeps the two
            // surfaces from rendering in the same plane.
            ctx.Mesh(VoidKey).FlatRect(cx - opW / 2f, backZ - 0.2f,
                cx + opW / 2f, backZ - PanelLift, 1.34f, false, 1f);

            // Firebox image on the back face of the opening, toward -z.
            ctx.Mesh("home_firebox").Quad(
                new Vector3(cx + opW / 2f - SlabD, 0.9225f, backZ - 0.004f),
                new Vector3(cx + opW / 2f - SlabD, 1.35f, backZ - 0.004f),
                new Vector3(cx - opW / 2f + SlabD, 1.35f, backZ - 0.004f),
                new Vector3(cx - opW / 2f + SlabD, 0.9225f, backZ - 0.004f),
                Vector3.back, new Vector2(0f, 0f), new Vector2(0f, 1f),
                new Vector2(1f, 1f), new Vector2(1f, 0f));

            // Tiled surround framing the opening.
            float doorOx = fd - 0.006f;
            // Tiled strips 0.17 wide frame the opening. They are centred 0.085 outside each jamb
            // so their inner edges meet bl and br. The top strip runs from 1.35 to 1.52. At 0.012
            // thick, centred 0.006 in front of fd, the strips stand on the front face.
            tile.SolidBox(new Vector3(bl - 0.085f, Tread + 0.56f, doorOx),
                new Vector3(0.17f, 1.12f, 0.012f), 0f, 0.6f);
            tile.SolidBox(new Vector3(br + 0.085f, Tread + 0.56f, doorOx),
                new Vector3(0.17f, 1.12f, 0.012f), 0f, 0.6f);
            tile.SolidBox(new Vector3(cx, 1.35f + 0.085f, doorOx),
                new Vector3(1.15f, 0.17f, 0.012f), 0f, 0.6f);

            // Painted surround: fluted pilasters with plinths and caps, a frieze and a mantel shelf.
            float pb = bl - 0.17f;
            // pb and pr are the outer edges of the tiled strips. Each pilaster below is centred a
            // further 0.085 out, with a plinth at the floor and a cap at 1.42, plus three thin
            // flute strips drawn in the firebox material.
            float pr = br + 0.17f;
            float panelZ = fd - 0.035f;
            foreach (float edgeX in new[] { pb - 0.085f, pr + 0.085f })
            {
                trim.SolidBox(new Vector3(edgeX, 0.72f, panelZ),
                    new Vector3(0.17f, 1.44f, 0.07f), 0f, 1f);
                trim.SolidBox(new Vector3(edgeX, 0.09f, panelZ - 0.01f),
                    new Vector3(0.21f, 0.18f, 0.09f), 0f, 1f);
                trim.SolidBox(new Vector3(edgeX, 1.42f, panelZ - 0.01f),
                    new Vector3(0.2f, SlabD, 0.09f), 0f, 1f);
                foreach (float dx in new[] { -0.045f, 0f, 0.045f })
                {
                    ctx.Mesh("home_firebox").SolidBox(new Vector3(edgeX + dx, 0.8f, fd - 0.07f - 0.001f),
                        new Vector3(0.012f, 0.97f, 0.002f), 0f, 1f);
                }
            }
            // mantelW runs from one pilaster's outer edge to the other's: 1.15 + 2 × 0.34 = 1.83.
            // The frieze is built to that width, a centre panel is 0.55 of it, and the shelf
            // overhangs it by 0.1 each side.
            float mantelW = pr - pb + 0.34f;
            trim.SolidBox(new Vector3(cx, 1.58f, panelZ),
                new Vector3(mantelW, 0.28f, 0.07f), 0f, 1f);
            trim.SolidBox(new Vector3(cx, 1.58f, fd - 0.07f - 0.006f),
                new Vector3(mantelW * 0.55f, 0.14f, 0.012f), 0f, 1f);
            trim.SolidBox(new Vector3(cx, 1.755f, fd - 0.15f),
                new Vector3(mantelW + 0.2f, 0.06f, 0.3f), 0f, 1f, true, true);
            trim.SolidBox(new Vector3(cx, 1.705f, fd - 0.1f),
                new Vector3(mantelW + 0.08f, 0.04f, 0.2f), 0f, 1f);
            foreach (float edgeX in new[] { pb - 0.085f, pr + 0.085f })
            {
                trim.SolidBox(new Vector3(edgeX, 1.66f, fd - 0.1f),
                    new Vector3(0.09f, 0.12f, 0.2f), 0f, 1f);
            }
            // The shelf has a collider matching its 2.03 × 0.06 × 0.3 box, so the shelf top at
            // 1.785 is solid.
            ctx.Collider(new Vector3(cx, 1.755f, fd - 0.15f), new Vector3(mantelW + 0.2f, 0.06f, 0.3f));

            // Mantel clock and a pair of brass candlesticks.
            MeshBuilder wood = ctx.Mesh(WoodKey);
            MeshBuilder brass = ctx.Mesh(BrassKey);
            // The clock box is 0.22 tall and centred at 1.895, so its base sits exactly on the
            // shelf top at 1.785. The brass disc is set at fd - 0.21, the clock's front face.
            wood.SolidBox(new Vector3(cx, 1.895f, fd - 0.15f),
                new Vector3(0.24f, 0.22f, 0.12f), 0f, 1f);
            brass.Cylinder(new Vector3(cx, 1.9f, fd - 0.21f), 0.07f, 0.004f, 16);
            foreach (float side in new[] { -1f, 1f })
            {
                // The candlesticks stand 0.12 in from each end of the frieze (±0.795 from centre)
                // on the shelf top. Each is built from a brass base, a brass stem and a candle in
                // trim material stacked on top.
                Vector3 hb = new Vector3(cx + side * (mantelW / 2f - 0.12f), 1.785f, fd - 0.15f);
                brass.Cylinder(hb, 0.045f, 0.015f, 12);
                brass.Cylinder(hb + Vector3.up * 0.015f, 0.014f, 0.2f, 8);
                trim.Cylinder(hb + Vector3.up * 0.215f, 0.011f, 0.12f, 8);
            }

            // Grate bars under three logs.
            MeshBuilder gap = ctx.Mesh(GapKey);
            // The grate and logs sit 0.18 in front of the firebox back, with the logs at about
            // 0.52 high. Three bars run front to back, one crossbar runs side to side, and two
            // front uprights hold the logs in.
            float logY = 0.52f;
            float iz = backZ - 0.18f;
            foreach (float ex in new[] { bl + 0.18f, cx, br - 0.18f })
            {
                gap.Tube(new Vector3(ex, 0.43f, iz - 0.18f),
                    new Vector3(ex, 0.46f, iz + 0.1f), 0.012f, 6);
            }
            gap.Tube(new Vector3(bl + 0.15f, 0.45f, iz - 0.17f),
                new Vector3(br - 0.15f, 0.45f, iz - 0.17f), 0.012f, 6);
            foreach (float ex in new[] { bl + 0.16f, br - 0.16f })
            {
                gap.Tube(new Vector3(ex, Tread, iz - 0.18f),
                    new Vector3(ex, 0.6f, iz - 0.2f), 0.014f, 6);
            }
            wood.Tube(new Vector3(bl + 0.2f, logY, iz),
                new Vector3(br - 0.2f, logY, iz + 0.03f), 0.065f, 9);
            wood.Tube(new Vector3(bl + 0.26f, logY + 0.02f, iz - 0.13f),
                new Vector3(br - 0.24f, logY, iz - 0.09f), 0.06f, 9);
            wood.Tube(new Vector3(cx - 0.24f, logY + 0.1f, iz - 0.15f),
                new Vector3(cx + 0.28f, logY + 0.13f, iz + 0.02f), 0.055f, 9);

            // Whole fixture parents under a 'Fireplace'-named root.
            GameObject root = ctx.Child(FireplaceName, Vector3.zero);
            MeshBuilder fire = new MeshBuilder();
            float fireZ = backZ - 0.012f;
            // The upright flame quad stands 0.012 in front of the back wall, from 0.42 to 1.25 and
            // inset 0.04 from each side. The second quad lies flat at 0.42, just above the firebox
            // floor at 0.402, as a glowing bed.
            fire.Quad(
                new Vector3(cx + opW / 2f - 0.04f, 0.42f, fireZ),
                new Vector3(cx + opW / 2f - 0.04f, 1.25f, fireZ),
                new Vector3(cx - opW / 2f + 0.04f, 1.25f, fireZ),
                new Vector3(cx - opW / 2f + 0.04f, 0.42f, fireZ),
                Vector3.back, new Vector2(0f, 0f), new Vector2(0f, 1f),
                new Vector2(1f, 1f), new Vector2(1f, 0f));
            fire.Quad(
                new Vector3(bl + 0.1f, 0.42f, fd + 0.06f),
                new Vector3(bl + 0.1f, 0.42f, backZ - SlabD),
                new Vector3(br - 0.1f, 0.42f, backZ - SlabD),
                new Vector3(br - 0.1f, 0.42f, fd + 0.06f),
                Vector3.up, new Vector2(0f, 0f), new Vector2(0f, 0.08f),
                new Vector2(1f, 0.08f), new Vector2(1f, 0f));
            GameObject fireMesh = ctx.Child("Mesh_home_fire", Vector3.zero, root);
            // The flame mesh is named after the tile root with "_Fire" added.
            fireMesh.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(fire.ToMesh(ctx.Root.name + "_Fire"));
            fireMesh.AddComponent<MeshRenderer>();
            ctx.Child(FireLightName, new Vector3(cx, 1.1f, fd - 0.7f), root);
            GameObject audio = ctx.Child(FireAudioName, new Vector3(cx, 0.75f, fd - 0.2f), root);
            // The crackle loops as a fully 3D sound that falls off linearly from 1.5 m to 16 m,
            // with no Doppler shift. It is also registered with the occlusion and culling helpers.
            AudioSource fireSource = audio.AddComponent<AudioSource>();
            fireSource.loop = true;
            fireSource.playOnAwake = true;
            fireSource.spatialBlend = 1f;
            fireSource.rolloffMode = AudioRolloffMode.Linear;
            fireSource.minDistance = 1.5f;
            fireSource.maxDistance = 16f;
            fireSource.volume = 0.85f;
            fireSource.dopplerLevel = 0f;
            AudioOcclusion.Add(audio);
            AudioCull.Add(audio, 190);
            root.AddComponent<FireFlicker>();

            {
                // Fireplace tool stand beside the hearth.
                Vector3 eo = new Vector3(cx + deckHalfW + 0.3f, 0f, fd - WallBand);
                brass.Cylinder(eo, 0.11f, 0.03f, 16);
                brass.Tube(eo + Vector3.up * 0.03f, eo + Vector3.up * 0.82f, 0.012f, 8);
                brass.Tube(eo + new Vector3(-0.09f, 0.7f, 0f), eo + new Vector3(0.09f, 0.7f, 0f), 0.008f, 6);
                brass.Cylinder(eo + Vector3.up * 0.82f, 0.03f, SlabD, 10);
                foreach (float sx in new[] { -0.08f, 0f, 0.08f })
                {
                    gap.Tube(eo + new Vector3(sx, 0.12f, 0.03f),
                        eo + new Vector3(sx * 0.6f, 0.68f, 0.02f), 0.008f, 6);
                    brass.Tube(eo + new Vector3(sx * 0.6f, 0.68f, 0.02f),
                        eo + new Vector3(sx * 0.55f, 0.76f, 0.02f), 0.014f, 8);
                }
                gap.SolidBox(eo + new Vector3(-0.08f, 0.12f, 0.03f),
                    new Vector3(0.07f, 0.1f, 0.01f), 0f, 1f);
                // One collider covers the whole stand, 0.84 tall from the floor, instead of a
                // collider for each tool.
                ctx.Collider(eo + Vector3.up * 0.42f, new Vector3(0.25f, 0.84f, 0.25f));

                // Header beam across the room.
                float plx = -ctx.HalfW + 0.1f;
                float pex = 4.92f;
                trim.SolidBox(new Vector3((plx + pex) / 2f, H - WallBand, -1.5f),
                    new Vector3(pex - plx, 0.5f, 0.6f), 0f, 1f, false, true);
                ctx.NoPanelZones.Add(new Rect(plx, -2.1f, pex - plx, 1.2f));

                // East wing: solid wall blocks north and south of the passage.
                float eastX0 = 5.08f;
                float eastX1 = ctx.HalfW - 0.1f;
                float northZ = -ctx.HalfD + 0.1f;
                float farZ = ctx.HalfD - 0.1f;
                float passZ0 = -5.5f;
                float passZ1 = PlatX;
                MeshBuilder wall = ctx.Mesh(ctx.WallKey);
                foreach ((float fromZ, float toZ) in new[] { (northZ, passZ0), (passZ1, farZ) })
                {
                    Vector3 blockCenter = new Vector3((eastX0 + eastX1) / 2f, H / 2f, (fromZ + toZ) / 2f);
                    Vector3 blockSize = new Vector3(eastX1 - eastX0, H, toZ - fromZ);
                    wall.SolidBox(blockCenter, blockSize, 0f, 2f, false, false);
                    ctx.Collider(blockCenter, blockSize);
                    // The grid is marked Blocked from 0.1 west of each block face, so the grid
                    // treats the face itself as blocked, not free.
                    ctx.Grid.Mark(Rect.MinMaxRect(eastX0 - 0.1f, fromZ, eastX1, toZ), Cell.Blocked);
                    // The rail strip goes on whichever block face borders the passage, 0.01 proud
                    // of it. The equality test tells the northern block apart from the southern
                    // one.
                    float railZ = fromZ == northZ ? passZ0 + 0.01f : passZ1 - 0.01f;
                    trim.SolidBox(new Vector3((eastX0 + eastX1) / 2f, 0.5875f, railZ),
                        new Vector3(eastX1 - eastX0, 0.135f, PanelLift), 0f, 1f);
                }

                // Lowered ceiling over the passage.
                float capH = FireRoomOpeningTop;
                // The passage ceiling drops to FireRoomOpeningTop. A solid box fills the space
                // from there up to the room ceiling H and also gets a collider. The no-panel zone
                // added after it covers everything east of x 5 over the full depth.
                Vector3 capCenter = new Vector3((eastX0 + eastX1) / 2f, (capH + H) / 2f, (passZ0 + passZ1) / 2f);
                Vector3 capSize = new Vector3(eastX1 - eastX0, H - capH, passZ1 - passZ0);
                ctx.Mesh(ctx.CeilingKey).SolidBox(capCenter, capSize, 0f, 1f, false, true);
                ctx.Collider(capCenter, capSize);
                ctx.NoPanelZones.Add(new Rect(5f, -ctx.HalfD, ctx.HalfW - 5f, 2f * ctx.HalfD));

                // Staircases into the passage.
                foreach (float sz in new[] { passZ0 + 2.7f, passZ1 - 2.7f })
                {
                    // Stairs stand 2.7 in from each end of the passage and rise to the lowered
                    // ceiling height capH.
                    TileFactory.StairFixture(ctx, (eastX0 + eastX1) / 2f, sz, capH, false, false);
                }

                // Trim frame around the passage mouth.
                float frameX = 4.9125f;
                float frameH = 3.92f;
                // Posts 3.92 tall stand 0.06 outside each end of the passage. A header at 3.86,
                // RiseH longer than the passage, ties them together at x 4.9125.
                foreach (float fz in new[] { passZ0 - 0.06f, passZ1 + 0.06f })
                {
                    trim.SolidBox(new Vector3(frameX, frameH / 2f, fz),
                        new Vector3(0.025f, frameH, 0.12f), 0f, 1f);
                }
                trim.SolidBox(new Vector3(frameX, 3.86f, (passZ0 + passZ1) / 2f),
                    new Vector3(0.025f, 0.12f, passZ1 - passZ0 + RiseH), 0f, 1f);

                foreach (WallFace face in plan.Faces)
                {
                    Vector3 far = face.O + face.A * face.Len;
                    // South perimeter faces, whose normal points -z, give up the span 0.6 beyond
                    // the 3 m breast on each side (cx ± 2.1) over the full height. The fireplace
                    // replaces the wall there.
                    if (face.Perimeter && face.N.z < -0.9f)
                    {
                        float al = face.Lateral(new Vector3(cx - 1.5f - 0.6f, 0f, southZ));
                        float bl2 = face.Lateral(new Vector3(cx + 1.5f + 0.6f, 0f, southZ));
                        plan.ClaimWall(face, Mathf.Min(al, bl2), Mathf.Max(al, bl2), 0f, H);
                    }
                    // Faces running along z are claimed whole once their origin is east of x 4.8.
                    // Faces running along x that reach past 4.8 are claimed only east of it.
                    // Lateral at x 4.8 marks the split point along the face, and the face
                    // direction decides whether the claimed part is the end or the start.
                    if (Mathf.Abs(face.A.z) > 0.9f)
                    {
                        if (face.O.x > 4.8f)
                        {
                            plan.ClaimWall(face, 0f, face.Len, 0f, H);
                        }
                    }
                    else if (Mathf.Max(face.O.x, far.x) > 4.8f)
                    {
                        float lateral = face.Lateral(new Vector3(4.8f, 0f, face.O.z));
                        if (face.A.x > 0f)
                        {
                            plan.ClaimWall(face, Mathf.Max(0f, lateral), face.Len, 0f, H);
                        }
                        else
                        {
                            plan.ClaimWall(face, 0f, Mathf.Min(face.Len, lateral), 0f, H);
                        }
                    }
                }
                // The lounge set is placed at (cx, 3), in front of the fireplace.
                FurnitureFactory.PlaceFixed(ctx, LoungePieces.FireSet(ctx), new Vector2(cx, 3f), 0f, 0f);
                Vector2 chair = new Vector2(
                    ctx.Range(eastX0 + 1.5f, eastX1 - BrickUv), ctx.Range(passZ0 + 1.5f, passZ1 - 1.5f));
                // A chair may be placed at a random spot and angle in the east wing, at least 1.5
                // from each end of the passage. The chance is ColumnW.
                if (ctx.Range(0f, 1f) < ColumnW)
                {
                    FurnitureFactory.PlaceFixed(ctx, OfficePieces.Chair(ctx), chair,
                        ctx.Range(0f, 360f), 0.52f);
                }
            }
        }

        // ------------------------------------------------- ceiling grime ---
        private static void CeilingGrime(TileBuildContext ctx)
        {
            // 85% of tiles get ceiling stains.
            if (!ctx.Chance(0.85f))
            {
                return;
            }
            int count = ctx.RangeInt(2, 7);
            int[] weights = { 0, 3, 5, 2, 0 };
            for (int i = 0; i < count; i++)
            {
                // The index is drawn across all five entries, so kind 0 appears twice as often as
                // 2, 3 or 5. Adding 6 half the time picks the second set of the same kinds (6, 8,
                // 9, 11). Kind 0 stains are larger, 1 to 3 m along.
                int pick = weights[ctx.RangeInt(0, weights.Length)];
                int kind = pick + (ctx.Chance(0.5f) ? 6 : 0);
                float along = pick == 0 ? ctx.Range(1f, 3f) : ctx.Range(0.6f, 1.6f);
                float across = along * ctx.Range(0.6f, 1.1f);
                // The centre ranges keep the whole stain at least 0.6 inside the room edges. For
                // example, with along = 2 the centre stays at least 1.6 from each side wall.
                float x = ctx.Range(-ctx.HalfW + 0.6f + along / 2f, ctx.HalfW - 0.6f - along / 2f);
                float z = ctx.Range(-ctx.HalfD + 0.6f + across / 2f, ctx.HalfD - 0.6f - across / 2f);
                GameObject decal = ctx.Child(GrimePrefix + kind, new Vector3(x, ctx.H - SlabD, z));
                // LookRotation(up, forward) turns the decal to face up into the ceiling. A random
                // spin about that axis follows, and random sign flips on X and Y mirror the stain.
                decal.transform.localRotation = Quaternion.LookRotation(Vector3.up, Vector3.forward)
                    * Quaternion.Euler(0f, 0f, ctx.Range(0f, 360f));
                decal.transform.localScale = new Vector3((ctx.Chance(0.5f) ? 1f : -1f) * along,
                    (ctx.Chance(0.5f) ? 1f : -1f) * across, ctx.Range(0.55f, 0.9f));
            }
        }

        private static void WallGrime(TileBuildContext ctx, WallPlan plan)
        {
            int count = ctx.RangeInt(6, 12);
            // i counts only decals actually placed, and placed counts every attempt. The loop ends
            // after count successes or 50 attempts, whichever comes first. A null face means no
            // candidate wall is left, and the method stops.
            for (int i = 0, placed = 0; i < count && placed < 50; placed++)
            {
                WallFace face = PickFace(ctx, plan, BrickUv);
                if (face == null)
                {
                    return;
                }
                int kind = ctx.RangeInt(0, 12);
                // Each of the twelve texture kinds maps to a template, and the template sets the
                // size, height, tilt and mirroring.
                int templateKind = GrimeTextures.Kind(kind);
                float along;
                float across;
                float height;
                float angle = 0f;
                bool flipUv = false;
                switch (templateKind)
                {
                    case 1:
                    {
                        across = ctx.Range(0.8f, 2.6f);
                        along = ctx.Range(1f, 2.6f);
                        // Template 1 stains hang from the top. The centre sits along/2 below H
                        // minus SunPaintingChance.
                        height = ctx.H - SunPaintingChance - along / 2f;
                        break;
                    }
                    case 2:
                    {
                        across = ctx.Range(0.5f, 1.4f);
                        along = across * ctx.Range(0.5f, 0.9f);
                        height = ctx.Range(0.9f, 1.9f);
                        angle = ctx.Range(-30f, 30f);
                        flipUv = ctx.Chance(0.5f);
                        break;
                    }
                    case 3:
                    {
                        across = ctx.Range(0.5f, 1.5f);
                        along = across * ctx.Range(0.7f, 1.3f);
                        height = ctx.Chance(0.6f) ? ctx.Range(WallBand, 0.9f) : ctx.H - ctx.Range(Tread, 1f);
                        angle = ctx.Range(0f, 360f);
                        flipUv = ctx.Chance(0.5f);
                        break;
                    }
                    case 4:
                    {
                        across = ctx.Range(2f, 4.5f);
                        along = ctx.Range(0.3f, 0.7f);
                        // Template 4 is a long low band whose bottom edge sits 0.1 to 0.35 above
                        // the floor.
                        height = ctx.Range(0.1f, 0.35f) + along / 2f;
                        break;
                    }
                    case 5:
                    {
                        across = ctx.Range(0.6f, 1.4f);
                        along = across * ctx.Range(0.9f, 1.3f);
                        height = ctx.Range(0.5f, 1.7f);
                        angle = ctx.Range(-15f, 15f);
                        break;
                    }
                    default:
                    {
                        across = ctx.Range(0.9f, 2.8f);
                        along = across * ctx.Range(0.55f, 0.95f);
                        // Setting height to along/2 puts the default stain's bottom edge on the
                        // floor.
                        height = along / 2f;
                        angle = ctx.Range(-6f, 6f);
                        break;
                    }
                }
                // Faces too short for the stain plus 0.3 are skipped, which uses up an attempt.
                if (face.Len < across + 0.3f)
                {
                    continue;
                }
                // The start position keeps CurbH clear at both ends. The stain then covers lateral
                // to lateral + across along the face.
                float lateral = ctx.Range(CurbH, face.Len - across - CurbH);
                bool blocked = false;
                foreach (OpeningRecord record in face.Openings)
                {
                    float center = face.Lateral(record.Center);
                    // This is an interval overlap test. The stain is rejected if its span overlaps
                    // any opening's width widened by CurbH on each side.
                    if (lateral + across > center - record.Width * 0.5f - CurbH
                        && lateral < center + record.Width * 0.5f + CurbH)
                    {
                        blocked = true;
                        break;
                    }
                }
                if (blocked)
                {
                    continue;
                }
                GameObject decal = ctx.Child(GrimePrefix + kind,
                    face.Point(lateral + across / 2f, SlabD, height));
                // The decal sits SlabD off the wall at the stain's centre. It faces into the wall
                // (-N) and is tilted by the template angle.
                decal.transform.localRotation = Quaternion.LookRotation(-face.N, Vector3.up)
                    * Quaternion.Euler(0f, 0f, angle);
                decal.transform.localScale = new Vector3((ctx.Chance(0.5f) ? 1f : -1f) * across,
                    (flipUv ? -1f : 1f) * along, ctx.Range(0.75f, 1f));
                i++;
            }
        }

        private static void WallTears(TileBuildContext ctx, WallPlan plan)
        {
            // 70% of tiles get tear stains: up to count successes, within at most 30 attempts.
            if (!ctx.Chance(0.7f))
            {
                return;
            }
            int count = ctx.RangeInt(1, 5);
            for (int i = 0, placed = 0; i < count && placed < 30; placed++)
            {
                WallFace face = PickFace(ctx, plan, BrickUv);
                if (face == null)
                {
                    return;
                }
                float across = ctx.Range(0.5f, 2.4f);
                float along = across * ctx.Range(0.45f, 0.9f);
                // The Max stops the upper bound on the centre height from dropping below 0.5 +
                // along/2 when the ceiling is low.
                float height = ctx.Range(Tread + along / 2f, Mathf.Max(0.5f + along / 2f, ctx.H - 0.5f - along / 2f));
                if (face.Len < across + 0.3f)
                {
                    continue;
                }
                float lateral = ctx.Range(CurbH, face.Len - across - CurbH);
                bool blocked = false;
                foreach (OpeningRecord record in face.Openings)
                {
                    float center = face.Lateral(record.Center);
                    // Openings are avoided with a fixed 0.2 margin here, not CurbH.
                    if (lateral + across > center - record.Width * 0.5f - 0.2f
                        && lateral < center + record.Width * 0.5f + 0.2f)
                    {
                        blocked = true;
                        break;
                    }
                }
                if (blocked)
                {
                    continue;
                }
                // Tear stains use kinds 12 to 15, above the twelve plain grime kinds.
                int kind = 12 + ctx.RangeInt(0, 4);
                GameObject decal = ctx.Child(GrimePrefix + kind,
                    face.Point(lateral + across / 2f, SlabD, height));
                decal.transform.localRotation = Quaternion.LookRotation(-face.N, Vector3.up)
                    * Quaternion.Euler(0f, 0f, ctx.Range(-25f, 25f));
                decal.transform.localScale = new Vector3((ctx.Chance(0.5f) ? 1f : -1f) * across,
                    (ctx.Chance(0.5f) ? 1f : -1f) * along, 1f);
                i++;
            }
        }

        // ---------------------------------------------------------- L0 home --
        private static void ApplyHome(TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // ---- Closet doors ----------------------------------------------
            int closets = ctx.Spec.Tags.Contains("closets")
                ? (ctx.Chance(0.6f) ? 1 : 0) + (ctx.Chance(0.1f) ? 1 : 0)
                : ctx.Chance(0.15f) ? 1 : 0;
            // Tiles tagged "closets" get a first door with a 60% chance and a second with a 10%
            // chance, so zero to two doors. Other tiles get one door 15% of the time.
            for (int i = 0; i < closets; i++)
            {
                ClosetDoor(ctx, plan);
            }

            // ---- Hall niches -----------------------------------------------
            HallNiches(ctx, plan);

            // ---- Cupboards -------------------------------------------------
            Cupboards(ctx, plan, size);

            // ---- Stairs ----------------------------------------------------
            if (ctx.Spec.Tags.Contains("stairs") || (size == TileSize.Large
                && !ctx.HomeCeiling && ctx.Chance(OutpostWall)))
            {
                CarpetStairs(ctx, plan);
            }

            // ---- Basement window -------------------------------------------
            if (size != TileSize.Small && ctx.Chance(0.6f))
            {
                BasementWindow(ctx, plan);
            }

            // ---- Electrical outlets / switch plates -------------------------
            WallOutlets(ctx, plan, size);
            if (ctx.Chance(0.6f))
            {
                SwitchPlate(ctx, plan, size);
            }

            // ---- Ceiling details -------------------------------------------
            CeilingDetails(ctx);

            // ---- Wall details on their own random stream ------------------
            ctx.OwnStream(4251259, () =>
            {
                HomeWallDetails(ctx, plan, size);
            });

            // ---- Extra closet variant ---------------------------------------
            if (ctx.Chance(OutpostWall))
            {
                ClosetDoor(ctx, plan, true, ctx.RangeInt(1, 3));
            }

            // Shift groups are checked last, after every other home fixture has been placed.
            EnsureShiftGroups(ctx);
        }

        // ---- L0 balcony rooms ---------------------------------------------
        internal static void ApplyL0BalconyRoom(TileBuildContext ctx, WallPlan plan)
        {
            // L0 balcony rooms get a speaker, a possible sun painting at 1.75, and outlets placed
            // as if the room were large. There is no switch plate or ceiling detail.
            WallSpeaker(ctx, plan);
            if (ctx.Chance(SunPaintingChance))
            {
                SunPainting(ctx, plan, 1.75f);
            }
            WallOutlets(ctx, plan, TileSize.Large);
        }

        // ------------------------------------------------- balcony rooms ---
        internal static void ApplyBalconyRoom(TileBuildContext ctx, WallPlan plan)
        {
            // Other balcony rooms get the same speaker, painting and outlets as L0 balconies. They
            // add a possible switch plate, ceiling details and balcony-specific home details, the
            // last two after the wall fixtures.
            WallSpeaker(ctx, plan);
            if (ctx.Chance(SunPaintingChance))
            {
                SunPainting(ctx, plan, 1.75f);
            }
            WallOutlets(ctx, plan, TileSize.Large);
            if (ctx.Chance(0.6f))
            {
                SwitchPlate(ctx, plan, TileSize.Large);
            }
            CeilingDetails(ctx);

            HomeBalconyDetails(ctx, plan);
        }
    }
}
