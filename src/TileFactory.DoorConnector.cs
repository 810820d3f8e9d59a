/*
 * Builds door connector templates for a home-style level, plus helpers that add floor, wall, step
 * and skirting geometry to home-level tiles. BuildDoorConnector fills several MeshBuilders: wall
 * infill around the opening, trim, and a hinged slab with windows, hardware and an interact
 * trigger, or it hands the leaves to BifoldLeaves. GateLeaf and Bar supply picket-gate geometry,
 * and AddConnectorMesh turns each non-empty builder into a child mesh object. The finished root
 * gets a HomeDoor component and is appended to ConnectorTemplates. Door geometry uses x across the
 * opening centred on zero, y up from the floor and z through the wall, whose faces sit at ±Inset.
 * The tile helpers append to the context's meshes and add floor-tagged colliders; LvBase cuts a
 * 1.7 half-width gap around each door, the same half-width as the connector's wall section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class TileFactory
    {
        // === Home door connector builder ============================
        // Builds a door connector template: wall infill around the
        // opening, optional casing / house trim, and a hinged slab (or
        // bifold leaves) carrying windows, handles and the interact
        // trigger.
        static GameObject BuildDoorConnector(string name, string wallKey, string trimKey,
            string faceKey, string edgeKey, float doorW, float doorH,
            bool lever = false, string hardwareKey = "home_brass", bool visionLite = false,
            bool squareWindow = false, bool casing = false, float infillUv = 1f,
            float slabThick = 0.09f, string stripeKey = null, bool houseTrim = false,
            bool topLite = false, bool bifold = false, bool glassSurround = false,
            bool woodHandle = false, bool backplate = false, bool gate = false)
        {
            var root = new GameObject(name);
            root.layer = roomLayer;
            root.transform.SetParent(Root.transform, false);
            // half is the half-width of the whole connector wall section and top its height. The
            // opening x0..x1, 0..y1 is cut out of -half..half by 0..top; t is half the wall depth,
            // so infill is 2t thick.
            const float half = 1.70f;
            const float top = 3.60f;   // floor -> top of the wall
            const float t = Inset;
            float x0 = -doorW / 2f;
            float x1 = doorW / 2f;
            float y1 = doorH; // floor -> jamb top
            // These builders must be assigned before the SolidAlong calls below, because those
            // local functions capture them. frame and glass only receive geometry when
            // glassSurround routes SolidAlong into Casing.
            MeshBuilder wall = new MeshBuilder();
            MeshBuilder trim = new MeshBuilder();
            MeshBuilder frame = new MeshBuilder(), glass = new MeshBuilder();
            // The three calls cover the section around the opening, and each also adds an Infill
            // collider. With doorW 0.9 the far jamb spans -1.70..-0.45 and the near jamb spans
            // 0.45..1.70, both full height; the lintel spans -0.45..0.45 from y1 to 3.60.
            SolidAlong(-half, x0, 0f, top);       // far jamb
            SolidAlong(x1, half, 0f, top);        // near jamb
            SolidAlong(x0, x1, y1, top);          // lintel
            // Opening faces across the wall depth
            trim.Quad(new Vector3(x0, 0f, -t), new Vector3(x0, y1, -t), new Vector3(x0, y1, t), new Vector3(x0, 0f, t), Vector3.right, Vector2.zero, new Vector2(0f, 1f), new Vector2(Inset, 1f), new Vector2(Inset, 0f));
            // The x1 reveal lists its vertices in reverse order from the x0 one so its normal
            // points left, into the opening. Both reveals map u 0..Inset across the wall depth and
            // v 0..1 up the height.
            trim.Quad(new Vector3(x1, 0f, t), new Vector3(x1, y1, t), new Vector3(x1, y1, -t), new Vector3(x1, 0f, -t), Vector3.left, Vector2.zero, new Vector2(0f, 1f), new Vector2(Inset, 1f), new Vector2(Inset, 0f));
            trim.Quad(new Vector3(x0, y1, -t), new Vector3(x0, y1, t), new Vector3(x1, y1, t), new Vector3(x1, y1, -t), Vector3.down, Vector2.zero, new Vector2(0f, Inset), new Vector2(1f, Inset), new Vector2(1f, 0f));
            // Casing adds thin 0.03-deep boards that stand 0.015 proud of each wall face, i.e.
            // from t to t+0.03.
            if (casing)
            { // casing boxes around the opening on both faces
                foreach (float sd in new float[] { 1, -1 })
                {
                    float pz = sd * (t + 0.015f);
                    // Each stile runs from the floor to y1+Inset and is centred 0.05 outside its
                    // opening edge. The head board spans the opening width centred 0.05 above y1.
                    trim.SolidBox(new Vector3(x0 - 0.05f, (y1 + Inset) / 2f, pz), new Vector3(Inset, y1 + Inset, 0.03f), 0f, 1f, true, false);
                    trim.SolidBox(new Vector3(x1 + 0.05f, (y1 + Inset) / 2f, pz), new Vector3(Inset, y1 + Inset, 0.03f), 0f, 1f, true, false);
                    trim.SolidBox(new Vector3(0f, y1 + 0.05f, pz), new Vector3(x1 - x0, Inset, 0.03f), 0f, 1f, true, false);
                }
            }
            // house trim: jamb stiles, head moulding and skirting on both faces
            if (houseTrim)
            {
                // These skirting height and depth values equal LvBase's BaseH and BaseT, so
                // connector skirting matches the room skirting.
                const float tH = 0.135f, tD = 0.020f;
                foreach (float sd in new float[] { 1, -1 })
                {
                    // The stiles and head sit 1mm further out than the skirting (pw), so the
                    // overlapping trim pieces do not share a face plane.
                    float pz = sd * (t + tD / 2f + 0.001f);
                    float pw = sd * (t + tD / 2f);

                    // The stiles are 0.09 wide and end flush at the opening edges, running from
                    // the floor to y1+0.09. The head moulding below is widened by 0.18 so it caps
                    // both stiles.
                    trim.SolidBox(new Vector3(x0 - 0.045f, (y1 + 0.09f) / 2f, pz), new Vector3(0.09f, y1 + 0.09f, 0.022f), 0f, 1f, true, false); // jamb stile left
                    trim.SolidBox(new Vector3(x1 + 0.045f, (y1 + 0.09f) / 2f, pz), new Vector3(0.09f, y1 + 0.09f, 0.022f), 0f, 1f, true, false); // jamb stile right
                    trim.SolidBox(new Vector3(0f, y1 + 0.045f, pz), new Vector3(x1 - x0 + 0.09f * 2f, 0.09f, 0.022f), 0f, 1f, true, true); // head moulding
                    // skirting at the floor
                    trim.SolidBox(new Vector3((-half + x0 - 0.09f) / 2f, tH / 2f, pw), new Vector3((x0 - 0.09f) + half, tH, tD), 0f, 1f, true, false); // skirting far
                    // The skirting runs from the section edge to the outer edge of each stile,
                    // e.g. -1.70..-0.54 and 0.54..1.70 for doorW 0.9.
                    trim.SolidBox(new Vector3((half + x1 + 0.09f) / 2f, tH / 2f, pw), new Vector3((half - x1) - 0.09f, tH, tD), 0f, 1f, true, false); // skirting near
                }
            }
            // The wall infill mesh goes on its own child named InfillVisualName on the room layer,
            // separate from the root's trim meshes and the Infill collider children.
            var iv = new GameObject(InfillVisualName) { layer = roomLayer };
            iv.transform.SetParent(root.transform, false);
            AddConnectorMesh(iv, wallKey, wall);
            // Only the glassSurround path fills frame and glass; otherwise both stay empty.
            if (glassSurround)
            { // metal frame + glass
                AddConnectorMesh(root, "furn_metal", frame);
                AddConnectorMesh(root, "feat_glass", glass);
            }
            AddConnectorMesh(root, trimKey, trim);
            trim.SolidBox(new Vector3(x0 + 0.02f, doorH / 2f, -0.02f - 0.05f), new Vector3(SoftEdgeR, doorH, 0.03f), 0f, 1f, true, false);
            trim.SolidBox(new Vector3(x1 - 0.02f, doorH / 2f, -0.02f - 0.05f), new Vector3(SoftEdgeR, doorH, 0.03f), 0f, 1f, true, false);
            trim.SolidBox(new Vector3(0f, doorH - 0.02f, -0.02f - 0.05f), new Vector3(x1 - x0, SoftEdgeR, 0.03f), 0f, 1f, true, false);
            // Hinge is the pivot object. For a normal door the Slab hangs under it, and for bifold
            // doors Leaf1 does.
            var Hinge = new GameObject("Hinge");
            Hinge.layer = 0;
            Hinge.transform.SetParent(root.transform, false);
            // Bifold doors return early without a Slab, slab collider or single trigger; each leaf
            // builds its own collider and trigger. HomeDoor and template registration are repeated
            // here because the tail of the method is skipped.
            if (bifold) { BifoldLeaves(Hinge, x0, doorW, doorH, edgeKey, hardwareKey); root.AddComponent<HomeDoor>(); ConnectorTemplates.Add(root); return root; }
            var Slab = new GameObject("Slab");
            Slab.layer = 0;
            Slab.transform.SetParent(Hinge.transform, false);
            // The slab sits 6mm above the floor and 4mm below the jamb top, so sh = doorH - 0.010.
            // For example, doorW 0.9 and doorH 2.1 give sw 0.892 and sh 2.09.
            float sw = doorW - 0.008f;      // 4mm clearance each side
            float sh = doorH - 0.004f - 0.006f;
            float slabH = slabThick;
            // The hinge sits 4mm inside the far jamb on the slab's +z face. Offsetting the slab by
            // -slabH/2 keeps the slab centred on the wall plane while it swings about that face
            // edge.
            Hinge.transform.localPosition = new Vector3(x0 + 0.004f, 0f, slabH / 2f);
            Slab.transform.localPosition = new Vector3(0f, 0f, -slabH / 2f);
            // Centre of the slab in slab space, with x running 0..sw from the hinge and y running
            // 0.006..0.006+sh. The solid collider and the trigger both use it.
            Vector3 sc = new Vector3(sw / 2f, 0.006f + sh / 2f, 0f);
            // mbE receives the solid slab pieces (edgeKey), mbS the face quads (faceKey) and
            // mbPanel the metal parts (furn_metal).
            var mbE = new MeshBuilder();
            var mbS = new MeshBuilder();
            float sFront = slabH / 2f;
            var mbPanel = new MeshBuilder();
            // By default the vision lite is a 0.28-wide strip near the latch side. Its top is
            // capped at 2.856 or 0.35 below the slab top, whichever is lower; with sw 0.892 it
            // spans x 0.472..0.752.
            float wx0 = sw - 0.42f, wx1 = sw - 0.14f, wy0 = 1.756f, wy1 = Mathf.Min(0.006f + sh - 0.35f, 2.856f);
            // A square window is 0.51 wide, centred on the slab, from 1.356 to 2.756. A top lite
            // overrides both: it spans the width less 0.2 per side, sits 0.2 below the top and is
            // 0.55 tall. topLite is checked last, so it wins over squareWindow.
            if (squareWindow) { wx0 = sw / 2f - 0.255f; wx1 = sw / 2f + 0.255f; wy0 = 1.356f; wy1 = 2.756f; }
            if (topLite) { wx0 = 0.2f; wx1 = sw - 0.2f; wy1 = 0.006f + sh - 0.2f; wy0 = wy1 - 0.55f; }
            bool lite = visionLite || squareWindow || topLite;
            // With a window, the slab is built as four rectangles around the opening: left and
            // right full-height strips plus the pieces below and above the window. Without one, a
            // single rectangle covers the whole slab.
            foreach (var win in lite ? new[] { (0f, wx0, 0.006f, 0.006f + sh), (wx1, sw, 0.006f, 0.006f + sh), (wx0, wx1, 0.006f, wy0), (wx0, wx1, wy1, 0.006f + sh) } : new[] { (0f, sw, 0.006f, 0.006f + sh) })
            {
                float wx0i = win.Item1, wx1i = win.Item2, wy0i = win.Item3, wy1i = win.Item4;
                // The box is 4mm thinner than the slab, so the face quads at ±sFront stand 2mm
                // proud of its front and back.
                mbE.SolidBox(new Vector3((wx0i + wx1i) / 2f, (wy0i + wy1i) / 2f, 0f), new Vector3(wx1i - wx0i, wy1i - wy0i, slabH - 0.004f), 0f, 1f, true, true);
                // The UVs come from p, which normalises slab coordinates to 0..1. The face texture
                // therefore lines up across the separate pieces.
                mbS.Quad(new Vector3(wx1i, wy0i, sFront), new Vector3(wx1i, wy1i, sFront), new Vector3(wx0i, wy1i, sFront), new Vector3(wx0i, wy0i, sFront), Vector3.forward, p(wx1i, wy0i), p(wx1i, wy1i), p(wx0i, wy1i), p(wx0i, wy0i));
                mbS.Quad(new Vector3(wx0i, wy0i, -sFront), new Vector3(wx0i, wy1i, -sFront), new Vector3(wx1i, wy1i, -sFront), new Vector3(wx1i, wy0i, -sFront), Vector3.back, p(wx0i, wy0i), p(wx0i, wy1i), p(wx1i, wy1i), p(wx1i, wy0i));
            }
            // A gate discards the slab pieces and face quads built above and puts only GateLeaf
            // geometry into a fresh mbE, so no faceKey mesh is produced.
            if (gate)
            { // full-height picket gate leaf
                mbE = new MeshBuilder();
                mbS = new MeshBuilder();
                GateLeaf(mbE, sw, sh, 0.006f, slabH);
            }
            if (lite)
            { // clear vision panel(s) with frame
                // Two glass panes sit 4mm either side of the slab centre, one facing each way.
                var glassM = new MeshBuilder();
                foreach (float fz in new float[] { 1, -1 })
                {
                    glassM.Quad(new Vector3(wx0, wy0, fz * 0.004f), new Vector3(wx0, wy1, fz * 0.004f), new Vector3(wx1, wy1, fz * 0.004f), new Vector3(wx1, wy0, fz * 0.004f), new Vector3(0f, 0f, fz), Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
                }
                AddConnectorMesh(Slab, "feat_glass", glassM);
                // Top-lite frames and mullions go into the edge-material mesh; other windows are
                // framed in metal via mbPanel.
                var sio2 = topLite ? mbE : mbPanel;
                if (topLite)
                {
                    // Two vertical mullions at one and two thirds of the width, plus one
                    // horizontal bar at mid height, divide the top lite into six panes.
                    for (int i = 1; i < 3; i++) { sio2.SolidBox(new Vector3(wx0 + (wx1 - wx0) * i / 3f, (wy0 + wy1) / 2f, 0f), new Vector3(0.035f, wy1 - wy0, 0.03f), 0f, 1f, true, true); }
                    sio2.SolidBox(new Vector3((wx0 + wx1) / 2f, (wy0 + wy1) / 2f, 0f), new Vector3(wx1 - wx0, 0.035f, 0.03f), 0f, 1f, true, true);
                }
                // A 12mm lining runs the full slab depth along each inside edge of the window
                // opening.
                sio2.SolidBox(new Vector3(wx0 + 0.006f, (wy0 + wy1) / 2f, 0f), new Vector3(0.012f, wy1 - wy0, slabH), 0f, 1f, true, true);
                sio2.SolidBox(new Vector3(wx1 - 0.006f, (wy0 + wy1) / 2f, 0f), new Vector3(0.012f, wy1 - wy0, slabH), 0f, 1f, true, true);
                sio2.SolidBox(new Vector3((wx0 + wx1) / 2f, wy0 + 0.006f, 0f), new Vector3(wx1 - wx0, 0.012f, slabH), 0f, 1f, true, true);
                sio2.SolidBox(new Vector3((wx0 + wx1) / 2f, wy1 - 0.006f, 0f), new Vector3(wx1 - wx0, 0.012f, slabH), 0f, 1f, true, true);
                foreach (float fz2 in new float[] { 1, -1 })
                {
                    // The face beads sit 4mm proud of each face and lie just outside the opening.
                    // The vertical beads are 0.06 taller than the opening so they cover the
                    // corners.
                    float pz = fz2 * (slabH / 2f + 0.004f);

                    sio2.SolidBox(new Vector3(wx0 - 0.015f, (wy0 + wy1) / 2f, pz), new Vector3(0.03f, wy1 - wy0 + 0.06f, 0.008f), 0f, 1f, true, false);
                    sio2.SolidBox(new Vector3(wx1 + 0.015f, (wy0 + wy1) / 2f, pz), new Vector3(0.03f, wy1 - wy0 + 0.06f, 0.008f), 0f, 1f, true, false);
                    sio2.SolidBox(new Vector3((wx0 + wx1) / 2f, wy0 - 0.015f, pz), new Vector3((wx1 - wx0), 0.03f, 0.008f), 0f, 1f, true, false);
                    sio2.SolidBox(new Vector3((wx0 + wx1) / 2f, wy1 + 0.015f, pz), new Vector3((wx1 - wx0), 0.03f, 0.008f), 0f, 1f, true, false);
                }
            }
            // Three hinge knuckles, 0.16 long, at 0.35 from the bottom, at mid height and at 0.35
            // from the top. They sit at slab x 0 and z slabH/2, which is the Hinge pivot axis.
            foreach (float sy in new[] { 0.35f, sh * 0.5f, sh - 0.35f }) { mbPanel.Tube(new Vector3(0f, sy - 0.08f, slabH / 2f), new Vector3(0f, sy + 0.08f, slabH / 2f), 0.011f, 8); }
            var mb0 = new MeshBuilder();
            foreach (float fz in new float[] { 1, -1 })
            {
                // The handle sits 0.15 from the latch edge, or 0.12 for a wood handle. Its height
                // is 1.42 for square windows, 1.34 for wood handles and 1.27 otherwise; a
                // backplate overrides it to 0.445*doorH, e.g. 0.9345 for doorH 2.1.
                var plate = new Vector3(sw - (woodHandle ? 0.12f : 0.15f), squareWindow ? 1.42f : (woodHandle ? 1.34f : 1.27f), fz * sFront);
                if (backplate) { plate.y = 0.445f * doorH; }
                var fwd = new Vector3(0f, 0f, fz);
                // hs scales the rose and lever: 1.5 for square windows or backplates, 1.2 for wood
                // handles or any lite, and 1 otherwise.
                float hs = squareWindow ? 1.5f : ((woodHandle || lite) ? 1.2f : 1f);
                if (backplate) hs = 1.5f;
                // A backplate is a tall box set 0.03 low and pushed out 0.011. Without one, a
                // round rose runs from 2mm inside the face to 12mm out.
                if (backplate) { mb0.SolidBox(plate + fwd * 0.011f + Vector3.down * 0.03f, new Vector3(0.092f, 0.29f, 0.024f), 0f, 1f, true, true); } else { mb0.Tube(plate - fwd * 0.002f, plate + fwd * 0.012f, 0.05f * hs, 14); }
                // Each face's lever is its own child object of Slab, placed at the rose front. It
                // carries its own hardware mesh rather than joining mb0.
                if (lever)
                {
                    var lm = new MeshBuilder();
                    lm.Lever(fwd, 0.038f * hs, 0.15f * hs, 0.008f * hs, 0.0135f * hs);
                    var le = new GameObject("Lever");
                    le.layer = 0;
                    le.transform.SetParent(Slab.transform, false);
                    le.transform.localPosition = plate + fwd * 0.012f;
                    AddConnectorMesh(le, hardwareKey, lm);
                }
                else
                {
                    // The knob is a thin neck 0.012..0.05 out from the face, then a 0.038-radius
                    // knob to 0.095.
                    mb0.Tube(plate + fwd * 0.012f, plate + fwd * 0.05f, 0.013f, 10, false);
                    mb0.Tube(plate + fwd * 0.05f, plate + fwd * 0.095f, 0.038f, 14);
                }
            }
            if (squareWindow)
            { // handle plates with button grid and indicator dot on both faces
                var railM = new MeshBuilder();
                var postS = new MeshBuilder();
                var dotM = new MeshBuilder();
                foreach (float fz in new float[] { 1, -1 })
                {
                    // The keypad plate stands 0.016 off each face below the handle. Every keypad
                    // part is scaled by 1.25, so the plate measures 0.1375 x 0.2125 x 0.04.
                    var anchor = new Vector3(sw - 0.15f, 1.22f, fz * (sFront + 0.016f));
                    railM.SolidBox(anchor, new Vector3(0.11f, 0.17f, 0.032f) * 1.25f, 0f, 1f, true, true);
                    // Four rows of three buttons sit 0.035 apart across. Their row offsets run
                    // from +0.02 (r=0) to -0.07 (r=3), and they stand just past the plate's face
                    // at 0.02.
                    for (int r = 0; r < 4; r++)
                        for (int pi = 0; pi < 3; pi++)
                        { postS.SolidBox(anchor + new Vector3((pi - 1) * 0.028f * 1.25f, ((1.5f - r) * 0.024f - 0.020f) * 1.25f, fz * 0.022f), new Vector3(0.020f, 0.016f, 0.006f) * 1.25f, 0f, 1f, true, true); }
                    // The indicator dot sits near the plate's top-right corner (+0.0375, +0.0775)
                    // and gets the red LED material below.
                    dotM.SolidBox(anchor + new Vector3(0.0375f, 0.0775f, fz * 0.021f), new Vector3(0.012f, 0.012f, 0.004f) * 1.25f, 0f, 1f, true, true);
                }
                AddConnectorMesh(Slab, "sync_white", railM);
                {
                    // bar grille over the whole window opening
                    var railb = new MeshBuilder();
                    // Bars sit every 0.06 inside the window at z=0, between the two glass panes.
                    // The 1.356..2.756 by 0.51 square window gets 8 vertical and 23 horizontal
                    // bars.
                    for (float gx = wx0 + 0.06f; gx < wx1 - 0.01f; gx += 0.06f) { railb.SolidBox(new Vector3(gx, (wy0 + wy1) / 2f, 0f), new Vector3(0.004f, wy1 - wy0, 0.004f), 0f, 1f, true, true); }
                    for (float gy = wy0 + 0.06f; gy < wy1 - 0.01f; gy += 0.06f) { railb.SolidBox(new Vector3((wx0 + wx1) / 2f, gy, 0f), new Vector3(wx1 - wx0, 0.004f, 0.004f), 0f, 1f, true, true); }
                    AddConnectorMesh(Slab, "furn_metal", railb);
                    AddConnectorMesh(Slab, "furn_metal", postS);
                    AddConnectorMesh(Slab, "async_led_red", dotM);
                }
            }
            if (stripeKey != null)
            { // stripe along the bottom of both faces
                var ls = new MeshBuilder();
                foreach (float fz in new float[] { 1, -1 })
                {
                    // The stripe is 0.42 tall, starts 0.026 above the slab bottom and floats 2mm
                    // off each face.
                    float pz = fz * (sFront + 0.002f);
                    float lx0 = 0.02f, lx1 = sw - 0.02f; // 20mm inset
                    var a = new Vector3(lx0, 0.026f, pz);
                    var b = new Vector3(lx1, 0.026f, pz);
                    // u spans the stripe length in 0.5 units, so the texture repeats every 0.5; sw
                    // 0.892 gives un 1.704.
                    float un = (sw - 0.04f) / 0.5f;
                    // The vertex order flips between the faces so each quad faces outward with the
                    // matching normal.
                    if (fz > 0)
                        ls.Quad(b, b + Vector3.up * 0.42f, a + Vector3.up * 0.42f, a, Vector3.forward, new Vector2(un, 0f), new Vector2(un, 1f), new Vector2(0f, 1f), Vector2.zero);
                    else
                        ls.Quad(a, a + Vector3.up * 0.42f, b + Vector3.up * 0.42f, b, Vector3.back, Vector2.zero, new Vector2(0f, 1f), new Vector2(un, 1f), new Vector2(un, 0f));
                }
                AddConnectorMesh(Slab, stripeKey, ls);
            }
            // Builders left empty, such as mbS for a gate, produce no child because
            // AddConnectorMesh skips them.
            AddConnectorMesh(Slab, edgeKey, mbE);
            AddConnectorMesh(Slab, faceKey, mbS);
            AddConnectorMesh(Slab, hardwareKey, mb0);
            AddConnectorMesh(Slab, "furn_metal", mbPanel);
            // A solid box collider matches the slab's full size.
            var col = Slab.AddComponent<BoxCollider>();
            col.center = sc; col.size = new Vector3(sw, sh, slabH);
            // NameToLayer returns -1 for an undefined layer, in which case the trigger falls back
            // to layer 9.
            int interactLayer = LayerMask.NameToLayer("InteractableObject");
            var trig = new GameObject("DoorInteract");
            trig.layer = interactLayer >= 0 ? interactLayer : 9;
            trig.transform.SetParent(Slab.transform, false);
            trig.transform.localPosition = sc;
            SafeTag(trig, "InteractTrigger");
            var tcol = trig.AddComponent<BoxCollider>();
            // The trigger is 0.30 deeper than the slab, reaching 0.15 past each face, so it can be
            // reached from either side.
            tcol.isTrigger = true; tcol.size = new Vector3(sw, sh, slabH + 0.30f);
            root.AddComponent<HomeDoor>();
            ConnectorTemplates.Add(root);
            return root;

            // Framed glass surround for an infill opening.
            void Casing(float a, float b, float c, float d)
            {
                // Edges at the section border grow 10mm outward. Edges meeting the opening move
                // 3mm toward it, so the frame overlaps the opening edge slightly.
                if (a <= -half + 0.001f) a -= 0.010f;
                else if (MathF.Abs(a - x1) < 0.001f) a -= 0.003f;
                if (b >= half - 0.001f) b += 0.010f;
                else if (MathF.Abs(b - x0) < 0.001f) b += 0.003f;
                if (MathF.Abs(c - y1) < 0.001f) c -= 0.003f;
                if (d >= top - 0.001f) d += 0.010f;

                const float FrameT = 0.035f;
                float ft = 2f * t * 0.7f;                                 // frame depth: 70% of the wall thickness
                frame.SolidBox(new Vector3(a + FrameT / 2, (c + d) / 2, 0), new Vector3(FrameT, d - c, ft));    // left/right jambs
                frame.SolidBox(new Vector3(b - FrameT / 2, (c + d) / 2, 0), new Vector3(FrameT, d - c, ft));
                frame.SolidBox(new Vector3((a + b) / 2, c + FrameT / 2, 0), new Vector3(b - a, FrameT, ft));    // sill
                frame.SolidBox(new Vector3((a + b) / 2, d - FrameT / 2, 0), new Vector3(b - a, FrameT, ft));
                // Tall pieces get a transom at 1.05 and a thin lower panel. For example, a
                // full-height jamb (about 3.6 tall) gets them, while a 1.5-tall lintel above a 2.1
                // door does not.
                bool hole = d - c > 2.0f;
                if (hole)
                {
                    frame.SolidBox(new Vector3((a + b) / 2, 1.05f, 0), new Vector3(b - a, FrameT, ft));   // transom
                    frame.SolidBox(new Vector3((a + b) / 2, (c + 1.05f) / 2, 0), new Vector3(b - a - ShaftLip, 1.05f - c, 0.02f)); // lower panel
                }

                // With a transom the glass starts at its top edge (1.05 + FrameT/2); otherwise it
                // starts above the sill.
                float gt = hole ? 1.0675f : c + FrameT;                     // bottom edge of the glass
                // The same rectangle is emitted twice with opposite winding and normals, so the
                // glass renders from both sides.
                glass.Quad(new Vector3(a + FrameT, gt, 0), new Vector3(a + FrameT, d - FrameT, 0),
                             new Vector3(b - FrameT, d - FrameT, 0), new Vector3(b - FrameT, gt, 0),
                             Vector3.back, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
                glass.Quad(new Vector3(b - FrameT, gt, 0), new Vector3(b - FrameT, d - FrameT, 0),
                             new Vector3(a + FrameT, d - FrameT, 0), new Vector3(a + FrameT, gt, 0),
                             Vector3.forward, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
            }

            // Fills one rectangle a..b by c..d of the wall around the opening. It also always adds
            // an Infill child whose box collider covers the full rectangle at full 2t depth.
            void SolidAlong(float a, float b, float c, float d)
            {
                var pc = new Vector3((a + b) / 2, (c + d) / 2, 0);
                var ps = new Vector3(b - a, d - c, 2f * t);
                // glassSurround takes priority over casing. Casing mode builds only the two face
                // quads, 4mm inside each wall face; otherwise a solid box is built.
                if (glassSurround) Casing(a, b, c, d);
                else if (casing)
                {
                    // The front face maps u from -x so its texture runs the same way as the back
                    // face when viewed from the front.
                    wall.Quad(new Vector3(b, c, t - 0.004f), new Vector3(b, d, t - 0.004f),
                                new Vector3(a, d, t - 0.004f), new Vector3(a, c, t - 0.004f),
                                Vector3.forward, InfillUv(-b, c), InfillUv(-b, d), InfillUv(-a, d), InfillUv(-a, c));
                    wall.Quad(new Vector3(a, c, 0.004f - t), new Vector3(a, d, 0.004f - t),
                                new Vector3(b, d, 0.004f - t), new Vector3(b, c, 0.004f - t),
                                Vector3.back, InfillUv(a, c), InfillUv(a, d), InfillUv(b, d), InfillUv(b, c));
                }
                else
                {
                    // Edges that touch the opening are pulled back 3mm, behind the reveal quads on
                    // x0, x1 and y1. The other edges stay exact.
                    float ia = a == x1 ? a + 0.003f : a, ib = b == x0 ? b - 0.003f : b;
                    float ic = c == y1 ? c + 0.003f : c;
                    wall.SolidBox(new Vector3((ia + ib) / 2, (ic + d) / 2, 0), new Vector3(ib - ia, d - ic, 2f * t),
                         0f, infillUv, false, false);
                }

                var n = new GameObject("Infill") { layer = roomLayer };
                n.transform.SetParent(root.transform, false);
                n.transform.localPosition = pc;
                n.AddComponent<BoxCollider>().size = ps;
            }

            // Divides positions by infillUv, so a larger infillUv stretches the wall texture.
            Vector2 InfillUv(float x, float y) => new(x / infillUv, y / infillUv);
            // Maps slab x 0..sw and y 0.006..0.006+sh to 0..1.
            Vector2 p(float x, float y) => new(x / sw, (y - 0.006f) / sh);
        }
        // Bifold door: Leaf1 hangs on the hinge at the jamb, Leaf2 on a
        // pivot at Leaf1's far edge.
        static void BifoldLeaves(GameObject hinge, float x0, float doorW, float doorH,
            string key, string hardwareKey)
        {
            // The leaves use the same clearances as the slab, and a 6mm gap between them gives
            // each leaf width lw; sw 0.892 gives lw 0.443.
            float sw = doorW - 0.008f, sh = doorH - 0.004f - 0.006f;
            float gap = 0.006f;
            float lw = (sw - gap) / 2f;
            // Unlike the slab, the hinge stays at z 0 because the leaves are centred on the wall
            // plane.
            hinge.transform.localPosition = new Vector3(x0 + 0.004f, 0f, 0f);
            int interactLayer = UnityEngine.LayerMask.NameToLayer("InteractableObject");
            // Leaf2's pivot is a child of Leaf1 at Leaf1's far edge plus the gap, so it moves with
            // Leaf1 when Leaf1 rotates on the hinge.
            var leaf1 = MakeLeaf("Leaf1", hinge.transform, Vector3.zero, true);
            var pivot2 = new GameObject("Leaf2Pivot");
            pivot2.layer = 0;
            pivot2.transform.SetParent(leaf1.transform, false);
            pivot2.transform.localPosition = new Vector3(lw + gap, 0f, 0f);
            MakeLeaf("Leaf2", pivot2.transform, Vector3.zero, false);

            // Builds one louvred leaf: 0.055 stiles, bottom, middle and top rails, two louvre
            // banks, an optional handle pair, a solid collider and an interact trigger.
            GameObject MakeLeaf(string name, Transform parent, Vector3 at, bool knob)
            {
                float sa, sb;
                var root = new GameObject(name) { layer = 0 };
                root.transform.SetParent(parent, false);
                root.transform.localPosition = at;
                var mb = new MeshBuilder();
                mb.SolidBox(new Vector3(0.0275f, 0.006f + sh / 2, 0), new Vector3(0.055f, sh, 0.032f));
                mb.SolidBox(new Vector3(lw - 0.0275f, 0.006f + sh / 2, 0), new Vector3(0.055f, sh, 0.032f));

                // The bottom rail fills 0.006..0.146 (yB), and the top rail fills y4 up to the
                // leaf top. The middle rail sits at the midpoint shifted by PlanTh.
                float yB = 0.146f;
                float y4 = 0.006f + sh - 0.11f;
                float yT = (yB + y4) / 2 + PlanTh;                  // middle rail

                mb.SolidBox(new Vector3(lw / 2, 0.076f, 0), new Vector3(lw - 2 * 0.055f, 2 * 0.07f, 0.032f));
                mb.SolidBox(new Vector3(lw / 2, y4 + 0.055f, 0), new Vector3(lw - 2 * 0.055f, 2 * 0.055f, 0.032f));
                mb.SolidBox(new Vector3(lw / 2, yT, 0), new Vector3(lw - 2 * 0.055f, 2 * 0.04f, 0.032f));

                // sa and sb must be assigned before Louvres is called because the local function
                // captures them. The slats reach 4mm into each stile.
                sa = 0.051f;
                sb = lw - 0.055f + 0.004f;
                Louvres(yB, yT - SoftEdgeR);
                Louvres(yT + SoftEdgeR, y4);
                AddConnectorMesh(root, key, mb);

                if (knob)                                           // handle pair on the passage edge
                {
                    var hw = new MeshBuilder();
                    foreach (float s in new[] { 1f, -1f })
                    {
                        // Both handles sit on Leaf1's stile next to the fold, at 42% of the slab
                        // height, one on each face.
                        var c = new Vector3(lw - 0.0275f, 0.006f + sh * 0.42f, s * 0.032f / 2f);
                        var dir = new Vector3(0, 0, s);
                        hw.Tube(c - dir * 0.002f, c + dir * 0.010f, 0.030f, 12);
                        hw.Tube(c + dir * 0.010f, c + dir * 0.035f, 0.010f, 8, false);
                        hw.Tube(c + dir * 0.035f, c + dir * 0.06f, 0.027f, 12);
                    }
                    AddConnectorMesh(root, hardwareKey, hw);
                }

                // The collider covers the leaf's full width and height at the 0.032 frame depth.
                var col = root.AddComponent<BoxCollider>(); col.center = new Vector3(lw / 2, 0.006f + sh / 2, 0);
                col.size = new Vector3(lw, sh, 0.032f);
                var it = new GameObject("DoorInteract") { layer = interactLayer >= 0 ? interactLayer : 9 };
                it.transform.SetParent(root.transform, false); it.transform.localPosition = col.center;
                SafeTag(it, "InteractTrigger");
                var ic = it.AddComponent<BoxCollider>(); ic.isTrigger = true;
                // Like the slab's trigger, it extends 0.15 beyond each face.
                ic.size = new Vector3(lw, sh, 0.332f);
                return root;

                // Angled louvre slats stacked between y0 and y1.
                void Louvres(float y0, float y1)
                {
                    // nv is the slat's tilt direction in the y-z plane and up is perpendicular to
                    // it. Slats are 0.052 wide along nv and 0.016 thick along up.
                    var nv = new Vector3(0, Mathf.Sin(0.6981317f), Mathf.Cos(0.6981317f));
                    var up = new Vector3(0, Mathf.Cos(0.6981317f), -Mathf.Sin(0.6981317f));
                    // Slats are spaced 0.062 apart, starting 0.031 above y0 and stopping 0.02
                    // short of y1; for the lower bank the first slat is at 0.177.
                    for (float y = y0 + 0.031f; y < y1 - 0.02f; y += 0.062f)
                    {
                        var c = new Vector3(0, y, 0);
                        foreach (float sign in new[] { 1f, -1f })
                        {
                            // Each slat gets only its two broad faces, offset ±0.008 along up,
                            // with no end or edge faces.
                            var b = up * (sign * 0.016f / 2f);
                            var p0 = c - nv * 0.026f + b;
                            var p1 = c + nv * 0.026f + b;
                            mb.Quad(new Vector3(sa, p0.y, p0.z), new Vector3(sa, p1.y, p1.z),
                                      new Vector3(sb, p1.y, p1.z), new Vector3(sb, p0.y, p0.z),
                                      up * sign, Vector2.zero, new Vector2(0, 0.05f),
                                      new Vector2(1, 0.05f), new Vector2(1, 0));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Builds a picket gate leaf into mb: 0.075 stiles, three 0.08 rails (bottom, at 72%
        /// height, top), pickets below the middle rail and diagonal lattice above it.
        /// </summary>
        static void GateLeaf(MeshBuilder mb, float sw, float sh, float sill, float st)
        {
            float y0 = sill, y1 = sill + sh, yr = sill + sh * 0.72f;
            mb.SolidBox(new Vector3(0.0375f, (y0 + y1) / 2f, 0f), new Vector3(0.075f, sh, st), 0f, 1f, true, true);
            mb.SolidBox(new Vector3(sw - 0.0375f, (y0 + y1) / 2f, 0f), new Vector3(0.075f, sh, st), 0f, 1f, true, true);
            foreach (float sy in new[] { y0 + 0.04f, yr, y1 - 0.04f })
                mb.SolidBox(new Vector3(sw / 2f, sy, 0f), new Vector3(sw - 0.15f, 0.08f, st * 0.9f), 0f, 1f, true, true);
            float iw = sw - 0.15f;
            // Pickets share the inner width equally with 22mm gaps, with at least four. For
            // example, sw 0.892 gives iw 0.742 and round(6.45) = 6 pickets about 0.102 wide.
            int pc = Mathf.Max(4, Mathf.RoundToInt(iw / 0.115f));
            for (int p = 0; p < pc; p++)
            {
                float px = 0.075f + (p + 0.5f) * iw / pc;
                mb.SolidBox(new Vector3(px, (y0 + 0.08f + yr - 0.04f) / 2f, 0f), new Vector3(iw / pc - 0.022f, yr - 0.04f - (y0 + 0.08f), st * 0.55f), 0f, 1f, true, true);
            }
            // The lattice fills between the stiles, from the top of the middle rail to the bottom
            // of the top rail.
            float px0 = 0.075f, px1 = sw - 0.075f, ty0 = yr + 0.04f, ty1 = y1 - 0.08f;
            foreach (float dr in new[] { 1f, -1f })
            {
                // Each pass traces the line y = dr*x + off for offsets stepping 0.1 from -3 to 3
                // and collects where it meets the panel border.
                for (float off = -3f; off <= 3f; off += 0.1f)
                {
                    var pts = new List<Vector2>();
                    foreach (float ex in new[] { px0, px1 })
                    {
                        float cy = dr * ex + off;
                        if (cy >= ty0 && cy <= ty1) pts.Add(new Vector2(ex, cy));
                    }
                    foreach (float ey in new[] { ty0, ty1 })
                    {
                        float cx = (ey - off) * dr;
                        // Crossings on the top and bottom edges must be strictly inside, so a
                        // corner already found on a side edge is not counted twice.
                        if (cx > px0 && cx < px1) pts.Add(new Vector2(cx, ey));
                    }
                    // The first two crossings form the bar. Lines that miss the panel, or clip a
                    // corner by less than 30mm, are skipped.
                    if (pts.Count < 2) continue;
                    var a = pts[0];
                    var b = pts[1];
                    if ((b - a).magnitude < 0.030f) continue;
                    // The two diagonal directions sit on opposite sides of the leaf's centre
                    // plane, so crossing bars do not intersect.
                    Bar(mb, new Vector3(a.x, a.y, dr * st * 0.18f), new Vector3(b.x, b.y, dr * st * 0.18f), 0.022f, st * 0.32f);
                }
            }
        }
        /// <summary>
        /// Builds an oriented box from a to b that is w wide in the x-y plane and d deep along z. a
        /// and b must differ in x or y for the direction to normalise.
        /// </summary>
        static void Bar(MeshBuilder mb, Vector3 a, Vector3 b, float w, float d)
        {
            Vector3 ax = (b - a).normalized;
            Vector3 sd = Vector3.Cross(Vector3.forward, ax).normalized * (w / 2f);
            Vector3 th = Vector3.forward * (d / 2f);
            var v = new Vector3[] { a - sd - th, a + sd - th, a + sd + th, a - sd + th, b - sd - th, b + sd - th, b + sd + th, b - sd + th };
            // The six faces are the four long sides followed by the a-end and b-end caps, with
            // vertices 0-3 at a and 4-7 at b.
            int[][] fc = { new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 }, new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 } };
            foreach (var f in fc)
            {
                var n = Vector3.Cross(v[f[1]] - v[f[0]], v[f[2]] - v[f[0]]).normalized;
                mb.Quad(v[f[0]], v[f[1]], v[f[2]], v[f[3]], n, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
                // Each face is added again with reversed winding and negated normal, making every
                // face double-sided.
                mb.Quad(v[f[0]], v[f[3]], v[f[2]], v[f[1]], -n, Vector2.zero, Vector2.right, Vector2.one, Vector2.up);
            }
        }
        /// <summary>
        /// Turns a builder into a child named "Mesh_"+key with the parent's layer and a MeshFilter
        /// holding the built mesh.
        /// </summary>
        static void AddConnectorMesh(GameObject parent, string key, MeshBuilder mb)
        {
            // Empty builders create no child, so optional parts that received no geometry leave
            // nothing behind.
            if (mb.IsEmpty) return;
            var go = new GameObject("Mesh_" + key);
            go.layer = parent.layer;
            go.transform.SetParent(parent.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(mb.ToMesh("BR_HomeDoor_" + key));

            // No material is assigned here; the key survives only in the object and mesh names.
            go.AddComponent<MeshRenderer>();
        }
        // === home levels ================================================
        // Home level tiles pick their layout by tag: split level, pit
        // corridor, otherwise a dead-end balcony.
        static void BuildHomeLevelsTile(TileBuildContext ctx)
        {
            // lvWindows is shared static state and is emptied before each home-level tile is
            // built.
            lvWindows.Clear();
            // The split-level tag is checked first, so a tile carrying both tags is built as a
            // split level.
            if (ctx.Spec.Tags.Contains(SplitLevelTag)) { BuildSplitLevel(ctx); return; }
            if (ctx.Spec.Tags.Contains(PitCorridorTag)) { BuildPitCorridor(ctx); return; }
            BuildDeadBalcony(ctx);
        }
        /// <summary>
        /// Adds a flat floor at height y with a collider slab `below` thick whose top is at y.
        /// ctx.Collider's result is null-checked with ?., so go may be null when it reaches
        /// SafeTag.
        /// </summary>
        static void LvFloor(TileBuildContext ctx, float x0, float z0, float x1, float z1, float y, float below = 0.5f)
        {
            ctx.Mesh(ctx.FloorKey).FlatRect(x0, z0, x1, z1, y, true, FloorUv(ctx));
            var go = ctx.Collider(new Vector3((x0 + x1) / 2f, y - below / 2f, (z0 + z1) / 2f),
                new Vector3(x1 - x0, below, z1 - z0))?.gameObject;
            SafeTag(go, ctx.Biome.FloorTag);
        }
        static void LvFace(TileBuildContext ctx, bool alongZ, float at, float a, float b,
            float y0, float y1, Vector3 n)
        {
            // Faces under 5mm in width or height are dropped.
            if (y1 - y0 < 0.005f || b - a < 0.005f) return;
            var m = (a + b) / 2f;
            // alongZ places the wall in the plane x = at running along z; otherwise it lies in z =
            // at running along x. The origin is the span's midpoint.
            var origin = alongZ ? new Vector3(at, 0f, m) : new Vector3(m, 0f, at);
            ctx.Mesh(ctx.WallKey).WallRect(origin, n, -(b - a) / 2f, (b - a) / 2f, y0, y1, alongZ ? m : m, 2f, ctx.WallV, 0f);
        }
        // convex carpet step with rounded edges on the chosen sides, plus
        // a tagged floor collider.
        internal static void SoftStep(TileBuildContext ctx,
            float x0, float z0, float x1, float z1, float yBot, float yTop,
            bool rW, bool rE, bool rS, bool rN)
        {
            // The box is built from y 0 to its height and moved up by yBot when appended. Rounded
            // edges apply only where the corresponding flag is set.
            var mb = new MeshBuilder();
            mb.RoundedCarpetBox(x0, z0, x1, z1, yTop - yBot, SoftEdgeR,
                rW, rE, rS, rN, FloorUv(ctx), 6);
            ctx.Mesh(ctx.FloorKey).Append(mb, Matrix4x4.Translate(new Vector3(0f, yBot, 0f)));
            var pc = new Vector3((x0 + x1) / 2f, (yBot + yTop) / 2f, (z0 + z1) / 2f);
            var go = ctx.Collider(pc, new Vector3(x1 - x0, yTop - yBot, z1 - z0))?.gameObject;
            SafeTag(go, ctx.Biome.FloorTag);
        }
        // climbs from yLo to yHi along edge a, walking towards `dir`
        static void LvFlight(TileBuildContext ctx, bool alongX, float a0, float a1,
            float edge, float dir, float yHi, float yLo, int n, float tread,
            bool freeSides)
        {
            // Builds n-1 stacked blocks, each from yLo up to its own level; none reaches yHi. Each
            // block starts at edge and reaches (n-i) treads along dir, so the highest block is
            // nearest edge. For example, n 4, yLo 0, yHi 0.8 and tread 0.3 give blocks 0.2/0.9,
            // 0.4/0.6 and 0.6/0.3 (height/length).
            float rise = (yHi - yLo) / n;
            for (int i = 1; i < n; i++)
            {
                float yThis = yLo + i * rise;
                float off = (n - i) * tread;
                // Sorting the two ends keeps the box extents ordered whether dir is positive or
                // negative.
                float e0 = Mathf.Min(edge, edge + dir * off);
                float e1 = Mathf.Max(edge, edge + dir * off);
                // Only the block's far end away from edge is rounded, on the side dir points to;
                // freeSides rounds both lateral edges.
                bool tiltF = dir > 0f;
                if (alongX) SoftStep(ctx, a0, e0, a1, e1, yLo, yThis, freeSides, freeSides, !tiltF, tiltF);
                else SoftStep(ctx, e0, a0, e1, a1, yLo, yThis, !tiltF, tiltF, freeSides, freeSides);
            }
        }
        // skirting board: a low bar against the room-side face,
        // split around door sockets so trim never overlaps a door frame.
        static void LvBase(TileBuildContext ctx, Vector3 p0, Vector3 p1, Vector3 n, float y, Side? side = null)
        {
            // These dimensions match the connector's house-trim skirting.
            const float BaseH = 0.135f, BaseT = 0.020f;
            var v = (p1 - p0);
            float len = v.magnitude;
            if (len < 0.05f) return;
            v /= len;
            // The yaw turns the box's x axis onto the run direction; the sign is negated because
            // Unity's y rotation is clockwise viewed from above.
            float yaw = -Mathf.Atan2(v.z, v.x) * Mathf.Rad2Deg;
            var cuts = new List<Vector2>(); // opening intervals along the base
            if (side.HasValue)
                foreach (var slot in ctx.Spec.Doors)
                {
                    if (slot.Side != side.Value) continue;
                    // On north/south sides the door offset is an x position, and on east/west
                    // sides it is a z position. It is projected onto the run as a distance from
                    // p0, ignoring height.
                    var center = (side.Value == Side.North || side.Value == Side.South)
                        ? new Vector3(slot.Offset, 0f, p0.z) : new Vector3(p0.x, 0f, slot.Offset);
                    float t = Vector3.Dot(center - new Vector3(p0.x, 0f, p0.z), v);
                    // The cut equals the connector section's half-width, so the gap matches a full
                    // 3.4-wide connector.
                    const float half = 1.7f; // half-width of the cut around each door
                    cuts.Add(new Vector2(t - half, t + half));
                }
            // Cuts must be in start order for the walk below, which emits skirting between them.
            cuts.Sort((a, b) => a.x.CompareTo(b.x));
            var wM = ctx.Mesh(ctx.WallKey);
            void Piece(float s0, float s1)
            {
                // Pieces under 2cm, including negative spans produced by overlapping cuts, are
                // skipped.
                if (s1 - s0 < 0.02f) return;
                // The box is offset by half its thickness along n so its back sits on the wall
                // line, and its bottom sits at y.
                var c = p0 + v * ((s0 + s1) / 2f) + n * (BaseT / 2f) + Vector3.up * (y + BaseH / 2f);
                wM.SolidBox(c, new Vector3(s1 - s0, BaseH, BaseT), yaw, 2f, true, false);
            }
            float cur = 0f;
            // Advancing cur to the furthest cut end merges overlapping cuts. For example, len 6
            // with a door at 3 cuts 1.3..4.7, leaving pieces 0..1.3 and 4.7..6.
            foreach (var c in cuts)
            {
                Piece(cur, Mathf.Min(c.x, len)); // len cap keeps cuts from building past the far end
                cur = Mathf.Max(cur, c.y);
            }
            // The last piece runs from the final cut end to the far end; if a cut reached past
            // len, the span is negative and Piece skips it.
            Piece(cur, len);
        }
    }
}
