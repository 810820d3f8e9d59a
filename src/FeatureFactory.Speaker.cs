/*
 * Builds procedural props and room features for a tile: a folding chair as a furniture piece, a
 * wall-mounted speaker with its audio source and ceiling conduit, dropped soffit bands, and a
 * cross-shaped sunken lounge with steps, rim trim and furniture. The speaker and soffit code share
 * state on the tile context. SpecSoffits records each soffit's plan rectangle and underside height
 * in ctx.Soffits, and WallSpeaker reads that list to lower a panel that would hit a soffit, so
 * soffits only affect speakers built after them. Wall space is reserved through WallPlan claims,
 * so the speaker panel and its conduit keep later wall features off the same area. SunkenPool
 * yields the hole layout, and SunkenLounge's step and trim positions use the same ±3.5 m outer
 * edge that the pool's arms reach.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0 {
    internal static partial class FeatureFactory {
        /// <summary>
        /// Folding chair, 0.46 m seat: crossed steel legs, flat seat, backrest raked 18 deg. Folded, it leans 14 deg against a wall.
        /// </summary>
        static FurniturePiece FoldingChair(bool folded) {
            var p = new FurniturePiece(folded ? "ff3_chair_folded" : "ff3_chair");
            if (!folded) {
                // Each side gets a crossed pair of legs. One runs from the front foot up to 0.84 m
                // at the back and also serves as the back upright; the other runs from the rear
                // foot to just under the front of the seat.
                foreach (float sd in new[] { -0.21f, 0.21f }) {
                    p.Rod("ff3_chair_steel", new Vector3(sd, 0f, 0.2f), new Vector3(sd, 0.84f, -0.2f), 0.011f, 6, true);
                    p.Rod("ff3_chair_steel", new Vector3(sd, 0f, -0.22f), new Vector3(sd, 0.45f, 0.12f), 0.011f, 6, true);
                }
                // seat and raked backrest.
                p.Top("ff3_chair_steel", new Vector3(0f, 0.46f, 0.02f), new Vector3(0.44f, 0.025f, 0.4f), 0.01f, null);
                // The backrest panel is tilted −18° about X to give the rake.
                p.Top("ff3_chair_steel", new Vector3(0f, 0.72f, -0.11f), new Vector3(0.44f, 0.2f, 0.02f), 0.01f, Quaternion.Euler(-18, 0, 0));
                // Crossbar between the two front feet, 4 cm above the floor.
                p.Rod("ff3_chair_steel", new Vector3(-0.21f, 0.04f, 0.17f), new Vector3(0.21f, 0.04f, 0.17f), 0.0088f, 6, true);
                // The centre is at 0.42 m and the height is 0.84 m, so the box spans from the
                // floor to the top of the back.
                p.Collide(new Vector3(0f, 0.42f, 0f), new Vector3(0.46f, 0.84f, 0.46f), 0f);
            } else {
                var lean = Quaternion.Euler(-14f, 0, 0);
                // the folded chair is modelled upright and then leaned back.
                Vector3 L(Vector3 v) => lean * v;
                foreach (float s in new[] { -0.21f, 0.21f }) {
                    p.Rod("ff3_chair_steel", L(new Vector3(s, 0f, 0.02f)), L(new Vector3(s, 0.86f, 0.02f)), 0.011f, 6, true);
                    // The inner rods are set 2 cm in toward the middle (x = −0.19 and 0.19) and
                    // stop at 0.62 m.
                    p.Rod("ff3_chair_steel", L(new Vector3(s + (s < 0f ? 0.02f : -0.02f), 0f, 0.05f)), L(new Vector3(s + (s < 0f ? 0.02f : -0.02f), 0.62f, 0.05f)), 0.011f, 6, true);
                }
                p.Top("ff3_chair_steel", L(new Vector3(0f, 0.72f, 0f)), new Vector3(0.44f, 0.2f, 0.02f), 0.01f, lean);
                // Folded, the seat stands almost vertical: 0.36 m tall and 2.2 cm thick.
                p.Top("ff3_chair_steel", L(new Vector3(0f, 0.42f, 0.06f)), new Vector3(0.42f, 0.36f, 0.022f), 0.01f, lean);
                p.Collide(L(new Vector3(0f, 0.43f, 0.03f)), new Vector3(0.46f, 0.86f, 0.12f), 0f);
            }
            return p;
        }

        /// <summary>Wall speaker: a rounded panel with a grille, four screws and a conduit up to the ceiling, plus a spatial audio source. A looping unit stays active and returns true; otherwise the unit is built dormant and hidden.</summary>
        static bool WallSpeaker(TileBuildContext ctx, WallPlan plan, bool ignoreTags = false, string loopTrack = null, float centreY = -1f) {
            // ctx.SpeakerPlaced is set once a panel fits, so this method places at most one
            // speaker per tile context.
            if (ctx.Spec.W * ctx.Spec.D < SpeakerMinArea || ctx.SpeakerPlaced) {
                return false;
            }
            if (!ignoreTags) {
                foreach (string tag in new[] { "hall", "authored", "stairs", "ramp", "speakerroom", "async", FeatureFactory.DeliveryShipTag }) {
                    if (ctx.Spec.Tags.Contains(tag)) {
                        return false;
                    }
                }
            }
            bool hasFixed = !string.IsNullOrEmpty(ctx.Biome.FixedTrack);
            // An explicit loopTrack wins and switches the unit to loop mode. Otherwise the biome's
            // fixed track is used when non-empty, else DefaultTrack.
            string track = loopTrack ?? (hasFixed ? ctx.Biome.FixedTrack : DefaultTrack);
            bool loop = loopTrack != null;
            // centreMin and centreMax are the bottom and top of the 0.5 m panel, and they stay 0.5
            // m apart in every branch below. With H = 3 the default band is 1.95–2.45 m. Because
            // 1.95 < 2.2, the clamp below moves it to 2.2–2.7 m.
            float centreMin = ctx.H - 0.55f - 0.5f;
            float centreMax = ctx.H - 0.55f;
            // A caller-given centreY sets a ±0.25 m band, e.g. 2.5 → 2.25–2.75. The low-ceiling
            // clamp still applies afterwards.
            if (centreY > 0f) {
                centreMin = centreY - 0.25f;
                centreMax = centreY + 0.25f;
            }
            if (centreMin < 2.2f) {
                // low ceiling: the unit is held between 2.2 and 2.7 m.
                centreMax = 2.2f + 0.5f;
                centreMin = 2.2f;
            }
            // The soffit branch lowers the band for one face only, so each attempt restarts from
            // these saved values.
            float saveMin = centreMin;
            float saveMax = centreMax;
            // There are up to 8 tries. A null face ends the search early, and running out of tries
            // returns false.
            for (int attempt = 0; attempt < 8; attempt++) {
                centreMin = saveMin;
                centreMax = saveMax;
                WallFace face = PickFace(ctx, plan, 1.5f, false);
                if (face == null) {
                    break;
                }
                // The value returned here is used as the start of a 0.7 m span. The panel then
                // occupies from 0.1 m to 0.6 m along it.
                if (!FindSpan(ctx, plan, face, 0.7f, centreMin - 0.1f, centreMax + 0.1f, 0.3f, out float panelCentre)) {
                    continue;
                }
                // under a drop ceiling the panel is lowered below the soffit.
                Vector3 edge = face.Point(panelCentre + 0.1f + 0.25f, 0.3f, (centreMin + centreMax) / 2f);
                float soffitTop = float.MaxValue;
                // Keeps the lowest soffit underside whose rectangle contains that point in x/z.
                foreach ((Rect r, float f) in ctx.Soffits) {
                    if (r.Contains(new Vector2(edge.x, edge.z))) {
                        soffitTop = Mathf.Min(soffitTop, f);
                    }
                }
                // If the panel top plus a 0.1 m margin reaches the soffit, the top moves to 15 cm
                // below it. A soffit at 2.6 m gives 1.95–2.45, which is kept. One at 2.4 m gives a
                // bottom of 1.75 < 1.9, so this face is rejected. The moved band must then pass a
                // fresh free-wall check.
                if (centreMax + 0.1f > soffitTop) {
                    centreMax = soffitTop - 0.15f;
                    centreMin = centreMax - 0.5f;
                    if (centreMin < 1.9f
                        || !plan.WallFree(face, panelCentre, panelCentre + 0.5f + 0.2f, centreMin - 0.1f, centreMax + 0.1f, 0.05f, 0.12f)) {
                        continue;
                    }
                }
                ctx.SpeakerPlaced = true;
                float panelStart = panelCentre + 0.1f;
                float panelC = panelStart + 0.25f;
                float yc = (centreMin + centreMax) / 2f;
                // Reserves the same 0.7 m span found above, plus 0.1 m above and below the panel.
                plan.ClaimWall(face, panelCentre, panelStart + 0.5f + 0.1f, centreMin - 0.1f, centreMax + 0.1f);
                var unit = ctx.Child(loop ? SpeakerGroupName : DormantSpeakerName, Vector3.zero, null, 0);
                WallPlan.Yaw(face.A);
                var panel = new MeshBuilder();
                var screens = new MeshBuilder();
                var steel = new MeshBuilder();
                var conduit = new MeshBuilder();
                // Main body: 0.5 m square with 6 cm corner radius, running from 3 cm behind the
                // wall face to 10 cm in front of it.
                RoundedPrism(panel, face, panelC, yc, 0.5f, 0.5f, 0.06f, -0.03f, 0.1f);
                // grille frame proud of the panel, grille face just in front of it.
                float g0 = 0.1f;
                // Grille frame: 0.42 m square, sitting from 9.6 cm to 11.2 cm off the wall, so it
                // overlaps the body's front face slightly.
                RoundedPrism(panel, face, panelC, yc, 0.42f, 0.42f, 0.045f, g0 - 0.004f, g0 + 0.012f, 6);
                g0 += 0.012f;
                // The 0.33 m grille quad sits 3 mm in front of the frame face.
                FaceQuad(screens, face, panelC - 0.165f, panelC + 0.165f, yc - 0.165f, yc + 0.165f, g0 + 0.003f, true);
                // four corner screws.
                Vector3 fN = face.N;
                // Screws at ±0.17 m fall between the grille edge (±0.165) and the frame edge
                // (±0.21).
                foreach ((float su, float sv) in new[] { (-0.17f, -0.17f), (0.17f, -0.17f), (-0.17f, 0.17f), (0.17f, 0.17f) }) {
                    Vector3 mp = face.Point(panelC + su, g0, yc + sv);
                    steel.Tube(mp - fN * 0.004f, mp + fN * 0.007f, 0.012f, 12, true);
                }
                // The conduit starts 9 cm below the panel top. Passing the panel width lets the
                // sideways run begin just inside the panel edge.
                SpeakerConduit(ctx, plan, face, conduit, steel, panelC, centreMax - 0.09f, 0.5f);
                // Each material gets its own child mesh. Builders left empty, such as the conduit
                // when the ceiling is too close, are skipped.
                UnitMesh(ctx, unit, "wallspeaker_white", panel);
                UnitMesh(ctx, unit, "wallspeaker_grille", screens);
                UnitMesh(ctx, unit, MetalKey, steel);
                UnitMesh(ctx, unit, "wallspeaker_conduit", conduit);
                // The child's name carries the mode and the track after a colon. It is placed in
                // front of the panel centre at its mid height.
                var source = ctx.Child((loop ? "MusicSpeakerLoop:" : "MusicSpeakerFixed:") + track, face.Point(panelC, 0.45f - 0.22f, yc), unit, 0);
                var audio = source.AddComponent<AudioSource>();
                {
                    audio.playOnAwake = false;
                    audio.loop = false;
                    audio.spatialBlend = 1f;
                    if (loop) {
                        // Unity evaluates a custom rolloff curve over distance divided by
                        // maxDistance. Here volume stays full to 12 m (0.24 × 50), then drops to
                        // 0.55 at 20 m, 0.25 at 30 m and 0.08 at 40 m, and is silent at 50 m.
                        audio.rolloffMode = AudioRolloffMode.Custom;
                        audio.minDistance = 1f;
                        audio.maxDistance = 50f;
                        audio.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve(
                            new Keyframe(0f, 1f), new Keyframe(0.24f, 1f), new Keyframe(0.4f, 0.55f),
                            new Keyframe(0.6f, 0.25f), new Keyframe(0.8f, 0.08f), new Keyframe(1f, 0f)));
                    } else {
                        // Non-looping units play at full volume within 10 m and fall off
                        // logarithmically out to 80 m.
                        audio.rolloffMode = AudioRolloffMode.Logarithmic;
                        audio.minDistance = 10f;
                        audio.maxDistance = 80f;
                    }
                    // No Doppler pitch shift as the listener moves. On Unity's 0–256 scale, a
                    // priority of 170 is lower than the default of 128.
                    audio.dopplerLevel = 0f;
                    audio.priority = 170;
                    // small-horn tone: band-limited between 300 Hz and 4.2 kHz with slight distortion.
                    source.AddComponent<AudioLowPassFilter>().cutoffFrequency = 4200f;
                    source.AddComponent<AudioHighPassFilter>().cutoffFrequency = 300f;
                    source.AddComponent<AudioDistortionFilter>().distortionLevel = 0.12f;
                    source.AddComponent<MusicSpeaker>();
                    AudioOcclusion.Add(source, false, false);
                }
                // A non-looping unit is left built but inactive, and the method returns false.
                // SpeakerPlaced stays true, so no second speaker is tried on this tile.
                if (!loop) {
                    unit.SetActive(false);
                }
                return loop;
            }
            return false;
        }

        /// <summary>Rounded-rectangle prism between depths d0 and d1 off the wall, seg chords per corner.</summary>
        static void RoundedPrism(MeshBuilder mb, WallFace f, float sc, float yc, float w, float h, float r, float d0, float d1, int seg = 6) {
            // P maps a profile offset from the shape centre (x along the face, y up) and a depth
            // off the wall to a world point.
            Vector3 P(Vector2 y, float z) => f.Point(sc + y.x, z, yc + y.y);
            // Shifts offsets by 0.5, so a 1 m shape fills 0–1. For the 0.5 m panel the UVs span
            // 0.25–0.75.
            Vector2 Uv(Vector2 v) => new(v.x + 0.5f, v.y + 0.5f);
            // The radius is kept just under half the shorter side so opposite corner arcs never
            // meet. For example, r = 0.3 on a 0.42 m square becomes 0.209.
            r = Mathf.Min(r, Mathf.Min(w, h) / 2f - 0.001f);
            var prof = new List<Vector2>();
            // Corners go counter-clockwise from top-right, and each arc sweeps 90° from its base
            // angle. The gap between one arc's end and the next arc's start forms a straight side.
            // With seg = 6 the profile has 28 points.
            foreach ((float cx, float cy, float base_) in new[] { (w / 2f - r, h / 2f - r, 0f), (-w / 2f + r, h / 2f - r, 90f), (-w / 2f + r, -h / 2f + r, 180f), (w / 2f - r, -h / 2f + r, 270f) }) {
                for (int i = 0; i <= seg; i++) {
                    float a = (base_ + 90f * i / seg) * Mathf.Deg2Rad;
                    prof.Add(new Vector2(cx + Mathf.Cos(a) * r, cy + Mathf.Sin(a) * r));
                }
            }
            Vector3 o = P(Vector2.zero, d1), i0 = P(Vector2.zero, d0);
            for (int i = 0; i < prof.Count; i++) {
                Vector2 a = prof[i], b = prof[(i + 1) % prof.Count];
                // Quads with a repeated last vertex act as triangles. This fans the front cap from
                // its centre. The back cap uses reversed winding and the opposite normal.
                mb.Quad(o, P(a, d1), P(b, d1), P(b, d1), f.N, Uv(Vector2.zero), Uv(a), Uv(b), Uv(b));
                mb.Quad(i0, P(b, d0), P(a, d0), P(a, d0), -f.N, Uv(Vector2.zero), Uv(b), Uv(a), Uv(a));
                Vector2 m = (a + b) / 2f;
                // The side normal points from the shape centre toward the edge midpoint, which is
                // exact on the flat sides and approximate on the corner segments.
                Vector3 n = (f.A * m.x + Vector3.up * m.y).normalized;
                // Side U advances 0.02 per profile segment, and V runs over the prism's depth.
                float u0 = i * 0.02f, u1 = (i + 1) * 0.02f;
                mb.Quad(P(a, d0), P(a, d1), P(b, d1), P(b, d0), n, new Vector2(u0, 0), new Vector2(u0, d1 - d0), new Vector2(u1, d1 - d0), new Vector2(u1, 0));
            }
        }

        /// <summary>Conduit from the speaker to the ceiling: a sideways run and a rise with swept elbows (or a straight rise when there is no room), clamp blocks with screws along it, a stub at the start and a plate at the ceiling.</summary>
        static void SpeakerConduit(TileBuildContext ctx, WallPlan plan, WallFace f, MeshBuilder pipe, MeshBuilder screws, float sc, float yTop, float w) {
            // W places a path point (x along the face, y height) at the pipe centreline, 4.5 cm
            // off the wall.
            Vector3 W(Vector2 v) => f.Point(v.x, 0.045f, v.y);
            float yBase = ctx.H - 0.002f;
            // If there is less than 12 cm between the speaker and the ceiling, no conduit is
            // built.
            if (yBase - yTop < 0.12f) {
                return;
            }
            var path = new List<Vector2>();
            // The sideways leg reaches 0.5–1 m past the panel edge, on a random side first. The
            // other side is tried if the first is off the face or blocked. For sc = 2, w = 0.5,
            // corner = 0.7 on the + side, x0 = 2.22 and x1 = 2.95.
            float corner = ctx.Range(0.5f, 1f);
            float sign = ctx.Chance(0.5f) ? 1f : -1f;
            foreach (float s in new[] { sign, -sign }) {
                float x0 = sc + s * (w / 2f - 0.03f);
                float x1 = sc + s * (w / 2f + corner);
                if (x1 >= CurbH && x1 <= f.Len - CurbH && plan.WallFree(f, Mathf.Min(x0, x1) - 0.05f, Mathf.Max(x0, x1) + 0.05f, yTop - 0.05f, yBase, 0f, 0.12f)) {
                    path.Add(new Vector2(x0, yTop));
                    path.Add(new Vector2(x1, yTop));
                    path.Add(new Vector2(x1, yBase));
                    break;
                }
            }
            // If both sides fail, the conduit rises straight up from the panel centre.
            if (path.Count == 0) {
                path.Add(new Vector2(sc, yTop));
                path.Add(new Vector2(sc, yBase));
            }
            // Claims wall from the first to the last path x, with 5 cm extra on each side, from
            // the conduit top up to the ceiling.
            plan.ClaimWall(f, Mathf.Min(path[0].x, path[path.Count - 1].x) - 0.05f, Mathf.Max(path[0].x, path[path.Count - 1].x) + 0.05f, yTop, ctx.H);
            var beads = new List<(Vector2 P, Vector2 D)>();
            // straight legs trimmed 6 cm at each corner, quarter-circle elbows between them.
            for (int i = 0; i + 1 < path.Count; i++) {
                Vector2 a = path[i], b = path[i + 1];
                Vector2 d = (b - a).normalized;
                // Only the ends that meet an elbow are trimmed; the two ends of the whole path
                // stay untrimmed.
                Vector2 ia = i > 0 ? a + d * 0.06f : a;
                Vector2 ib = i + 2 < path.Count ? b - d * 0.06f : b;
                pipe.Tube(W(ia), W(ib), 0.014f, 12, i == 0);
                // Clamp points are spaced at 0.45 m and exclude the leg ends. A 1.0 m leg gets 2
                // clamps, at 1/3 and 2/3 of its length.
                int beadCount = Mathf.FloorToInt(Vector2.Distance(ia, ib) / 0.45f);
                for (int k = 1; k <= beadCount; k++) {
                    beads.Add((Vector2.Lerp(ia, ib, k / (beadCount + 1f)), d));
                }
                if (i + 2 < path.Count) {
                    Vector2 d2 = (path[i + 2] - b).normalized;
                    // At t = 0 the arc point is c − 0.06·d2, which equals b − 0.06·d (this leg's
                    // trimmed end). At t = π/2 it is c + 0.06·d, which equals b + 0.06·d2 (the
                    // next leg's trimmed start). So the elbow closes the 6 cm gaps exactly.
                    Vector2 c = b - d * 0.06f + d2 * 0.06f;
                    var q = new List<Vector3> { W(ib) };
                    for (int j = 1; j <= 6; j++) {
                        float t = j / 6f * Mathf.PI / 2f;
                        q.Add(W(c - d2 * 0.06f * Mathf.Cos(t) + d * 0.06f * Mathf.Sin(t)));
                    }
                    pipe.SweepTube(q, 0.014f, 12, false, false);
                }
            }
            // stub at the start of the run and a plate where it meets the ceiling.
            Vector2 head = path[0], e0 = path[1];
            Vector2 e1 = (e0 - head).normalized;
            Vector3 e1w = f.A * e1.x + Vector3.up * e1.y;
            // The start stub is a sleeve 1.5 times the pipe radius, 2–5 cm along the first leg.
            pipe.Tube(W(head) + e1w * 0.02f, W(head) + e1w * 0.05f, 0.014f * 1.5f, 12, true);
            Vector2 studR = path[path.Count - 1];
            // The ceiling plate is 9 cm square and 12 mm thick, centred 6 mm below the ceiling so
            // its top meets it.
            pipe.SolidBox(f.Point(studR.x, 0.045f, ctx.H - 0.006f), new Vector3(0.09f, 0.012f, 0.09f), WallPlan.Yaw(f.A), 1f, true, true);
            // a clamp block at each bead point with a screw either side.
            float pipeYaw = WallPlan.Yaw(f.A);
            foreach ((Vector2 v, Vector2 d) in beads) {
                // Vertical legs get blocks that are wide along the face, with screws offset
                // sideways. Horizontal legs get tall blocks, with screws offset up and down. The
                // screws sit ±2.8 cm from the clamp point.
                bool alongD = Mathf.Abs(d.y) > 0.5f;
                Vector2 s = alongD ? new Vector2(1f, 0f) : new Vector2(0f, 1f);
                pipe.SolidBox(f.Point(v.x, 0.0315f, v.y), alongD ? new Vector3(0.07f, 0.022f, 0.063f) : new Vector3(0.022f, 0.07f, 0.063f), pipeYaw, 1f, true, true);
                foreach (float lim in new[] { -1f, 1f }) {
                    Vector2 pt = v + s * lim * 0.028f;
                    Vector3 wp = f.Point(pt.x, 0.065f, pt.y);
                    screws.Tube(wp - f.N * 0.003f, wp + f.N * 0.003f, 0.006f, 8, true);
                }
            }
        }

        /// <summary>Box with rounded corners: two crossed boxes and four corner tubes.</summary>
        static void RoundedSlab(MeshBuilder mb, WallFace f, float sc, float yc, float w, float h, float d0, float d1, float r = 0.03f) {
            float yaw = WallPlan.Yaw(f.A);
            float dc = (d0 + d1) / 2f;
            float dr = d1 - d0;
            // The two crossed boxes are each shortened by 2r on one axis, leaving the four corners
            // to the corner tubes of radius r that run from d0 to d1.
            mb.SolidBox(f.Point(sc, dc, yc), new Vector3(w - 2f * r, h, dr), yaw, 1f, true, true);
            mb.SolidBox(f.Point(sc, dc, yc), new Vector3(w, h - 2f * r, dr), yaw, 1f, true, true);
            foreach (float sx in new[] { -1f, 1f }) {
                foreach (float sy in new[] { -1f, 1f }) {
                    mb.Tube(f.Point(sc + sx * (w / 2f - r), d0, yc + sy * (h / 2f - r)), f.Point(sc + sx * (w / 2f - r), d1, yc + sy * (h / 2f - r)), r, 10, true);
                }
            }
        }

        /// <summary>Adds a non-empty mesh as a child of the speaker unit, on the unit's layer, under the given material key.</summary>
        static void UnitMesh(TileBuildContext ctx, GameObject unit, string key, MeshBuilder mb) {
            // Skipping empty builders means no renderer is created without geometry.
            if (mb.IsEmpty) {
                return;
            }
            var part = ctx.Child($"Mesh_{key}", Vector3.zero, unit, unit.layer);
            part.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(mb.ToMesh(ctx.Root.name + "_Speaker_" + key));
            part.AddComponent<MeshRenderer>();
        }

        /// <summary>
        /// Each spec soffit's Vector4 holds two corners in either order and is normalised to a
        /// min/max rectangle. Its underside sits `drop` below the ceiling, closed by a vertical
        /// band and a downward-facing quad with UVs at half world scale. Panels are kept 0.3 m
        /// clear of it, and the (rectangle, underside height) pair is recorded for WallSpeaker.
        /// </summary>
        static void SpecSoffits(TileBuildContext ctx) {
            if (ctx.Spec.Soffits.Count == 0) {
                return;
            }
            float ceilH = ctx.H;
            var mb = new MeshBuilder();
            foreach ((Vector4 z, float drop) in ctx.Spec.Soffits) {
                Rect r = Rect.MinMaxRect(Mathf.Min(z.x, z.z), Mathf.Min(z.y, z.w), Mathf.Max(z.x, z.z), Mathf.Max(z.y, z.w));
                float y0 = ceilH - drop;
                TileFactory.CloseBand(mb, r, y0, ceilH, Vector3.zero, ctx.WallV);
                mb.Quad(new Vector3(r.xMin, y0, r.yMin), new Vector3(r.xMax, y0, r.yMin), new Vector3(r.xMax, y0, r.yMax), new Vector3(r.xMin, y0, r.yMax), Vector3.down, new Vector2(r.xMin / 2f, r.yMin / 2f), new Vector2(r.xMax / 2f, r.yMin / 2f), new Vector2(r.xMax / 2f, r.yMax / 2f), new Vector2(r.xMin / 2f, r.yMax / 2f));
                ctx.NoPanelZones.Add(Rect.MinMaxRect(r.xMin - 0.3f, r.yMin - 0.3f, r.xMax + 0.3f, r.yMax + 0.3f));
                ctx.Soffits.Add((r, y0));
            }
            var part = TileFactory.SpotGroup(ctx, "L0SoffitBand");
            TileFactory.SpotMesh(ctx, part, ctx.WallKey, mb);
        }

        internal static IEnumerable<FloorHole> SunkenPool() {
            // cross plan: a 9 x 3 m pit with 4 x 2 m arms north and south, 0.75 m deep, flagged Dry.
            const float arm = 2f;
            // With armZ = 2.5 and a 2 m depth, each arm spans 1.5–3.5 m from the centre, butting
            // onto the main pit's ±1.5 m edge. The outer edges at ±3.5 m are where SunkenLounge
            // puts the steps.
            float armZ = 1.5f + arm / 2f;
            yield return new FloorHole(0f, 0f, 9f, 3f, 0.75f) { Dry = true };
            yield return new FloorHole(0f, armZ, 4f, arm, 0.75f) { Dry = true };
            yield return new FloorHole(0f, -armZ, 4f, arm, 0.75f) { Dry = true };
        }

        static void SunkenLounge(TileBuildContext ctx, WallPlan plan) {
            const float low = -0.75f;
            // steps down on the north and south short sides.
            foreach (float sign in new[] { 1f, -1f }) {
                for (int i = 0; i < 2; i++) {
                    // Per side there are two 2.2 m wide, 0.4 m deep blocks, each filling from the
                    // pit floor up. The outer block (z 3.1–3.5) tops out at −0.25 and the inner
                    // one (z 2.7–3.1) at −0.5, so the steps descend inward toward the −0.75 floor.
                    float topY = low * (i + 1) / 3f;
                    float z0 = sign * (3.5f - 0.4f * i);
                    float z1 = sign * (3.5f - 0.4f * (i + 1));
                    Vector3 lc = new Vector3(0f, (low + topY) / 2f, (z1 + z0) / 2f);
                    Vector3 ls = new Vector3(2.2f, topY - low, 0.4f);
                    // The HOME biome uses soft steps over x from −1.1 to 1.1. Other biomes get
                    // carpeted boxes with colliders carrying the biome floor tag.
                    if (ctx.Biome.Id == "HOME") {
                        TileFactory.SoftStep(ctx, -1.1f, Mathf.Min(z1, z0), 1.1f, Mathf.Max(z1, z0), low, topY, true, true, sign > 0f, sign < 0f);
                    } else {
                        ctx.Mesh(ctx.FloorKey).CarpetBox(lc, ls, TileFactory.FloorUv(ctx));
                        TileFactory.SafeTag(ctx.Collider(lc, ls).gameObject, ctx.Biome.FloorTag);
                    }
                }
            }
            // rim trim on every exposed edge of the pit, left open where the steps meet it.
            var trim = ctx.Mesh(ctx.Biome.TrimKey);
            // The rim is 13.5 cm tall, stands on the pit floor, and is PanelLift thick.
            float rimH = 0.135f, tT = PanelLift, rimY = low + rimH / 2f;
            foreach (FloorHole h in ctx.Spec.Holes) {
                Rect r = TileFactory.HoleRect(ctx, h);
                // d is the outward sign of each edge. The trim centre is moved half a thickness
                // back toward the pit interior, so it lines the inside of the hole.
                foreach ((bool alongZ, float edge, float d) in new[] { (true, r.yMax, 1f), (true, r.yMin, -1f), (false, r.xMax, 1f), (false, r.xMin, -1f) }) {
                    foreach ((float a, float b) in TileFactory.Exposed(ctx, h, r, alongZ, edge, d)) {
                        var spans = new List<(float, float)> { (a, b) };
                        // On the ±3.5 m edges, the stretch from −1.1 to 1.1 where the steps land
                        // is cut out. A piece that ends up shorter than the trim thickness, or
                        // inverted, is skipped below.
                        if (alongZ && Mathf.Abs(Mathf.Abs(edge) - 3.5f) < 0.01f) {
                            spans = new List<(float, float)> { (a, -1.1f), (1.1f, b) };
                        }
                        foreach ((float a2, float b2) in spans) {
                            if (b2 - a2 < tT) { continue; }
                            float mid = (a2 + b2) / 2f, dd = edge - d * tT / 2f;
                            trim.SolidBox(alongZ ? new Vector3(mid, rimY, dd) : new Vector3(dd, rimY, mid),
                                        alongZ ? new Vector3(b2 - a2, rimH, tT) : new Vector3(tT, rimH, b2 - a2), 0f, 1f, true, false);
                        }
                    }
                }
            }
            // furniture in the pit, each piece by chance.
            if (ctx.Chance(0.6f)) {
                FurnitureFactory.PlaceFixed(ctx, LoungePieces.FloorLamp(ctx, false), new Vector2(-3.8f, 0.9f), 0f, low);
            }
            if (ctx.Chance(0.55f)) {
                FurnitureFactory.PlaceFixed(ctx, HomeSeating.Recliner(ctx, false), new Vector2(3.6f, 0f), 270f, low);
            }
            if (ctx.Chance(0.4f)) {
                FurnitureFactory.PlaceFixed(ctx, HomeSeating.Armchair(ctx), new Vector2(-3.2f, -0.5f), 90f, low);
            }
            if (ctx.Chance(0.5f)) {
                FurnitureFactory.PlaceFixed(ctx, LoungePieces.CoffeeTable(ctx), new Vector2(0f, 0f), 0f, low);
            }
            if (ctx.Chance(0.35f)) {
                FurnitureFactory.PlaceFixed(ctx, EntryPieces.PottedPlant(ctx), new Vector2(1.6f, 2.3f), ctx.Range(0f, 360f), low);
            }
        }
    }
}
