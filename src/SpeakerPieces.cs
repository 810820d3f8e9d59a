#nullable enable
using UnityEngine;
using Random = System.Random;

namespace BackroomsLevel0 {
    /// <summary>
    /// PA speakers: a floor cabinet on rubber feet, optionally with a pole carrying a second,
    /// turned cabinet and an audio marker in front of it.
    /// </summary>
    internal static class SpeakerPieces {
        const string Cab = "speaker_cab";
        const string Grille = "speaker_grille";
        const string Rubber = "furn_rubber";
        const string Metal = "furn_metal";

        public const string AudioMarker = "speaker_audio";

        /// <summary>PA speaker cabinet; withTop adds a pole with a second cabinet on it, tall
        /// makes the base cabinet narrower and higher.</summary>
        public static FurniturePiece PASpeaker(TileBuildContext ctx, bool withTop, bool tall = false) {
            var p = new FurniturePiece(withTop ? "pa_stack" : "pa_cabinet");
            var w = tall ? 0.46f : 0.50f;
            var h = tall ? 1.05f : 0.86f;
            var d = tall ? 0.42f : 0.48f;
            const float foot = 0.03f;
            // The feet sit 0.03 in from each cabinet edge, and the cabinet base starts at foot
            // height.
            Kit.Feet(p, Rubber, w - 0.06f, d - 0.06f, foot, 0.04f, 0.05f);
            Box(p, new Vector3(0f, foot, 0f), w, h, d, Quaternion.identity);
            // This is 0.03 + 0.86 = 0.89, or 1.08 when tall.
            var top = foot + h;
            // rubber pads on top
            foreach (var sx in new[] { -0.12f, 0.12f }) {
                p.Top(Rubber, new Vector3(sx, top + 0.002f, 0f), new Vector3(0.12f, 0.004f, 0.05f), 0.008f);
            }
            // pole socket at the top
            p.Cylinder(Metal, new Vector3(0f, top, 0.02f), 0.028f, 0.012f, 12, bottom: true, top: false);
            // jack panel on the side
            p.Top(Rubber, new Vector3(w / 2f + 0.003f, 0.20f, -d * 0.25f), new Vector3(0.006f, 0.12f, 0.08f), 0.008f);
            // The jacks stick 0.03 out from the side face and are 0.06 apart vertically.
            p.Rod("speaker_jack_red", new Vector3(w / 2f, 0.23f, -d * 0.25f), new Vector3(w / 2f + 0.03f, 0.23f, -d * 0.25f), 0.009f, segments: 8, caps: true);
            p.Rod("speaker_jack_yellow", new Vector3(w / 2f, 0.17f, -d * 0.25f), new Vector3(w / 2f + 0.03f, 0.17f, -d * 0.25f), 0.009f, segments: 8, caps: true);
            // One box runs from the floor to the cabinet top, feet included.
            p.Collide(new Vector3(0f, top / 2f, 0f), new Vector3(w, top, d), 0f);
            if (withTop) {
                // pole with a turned second cabinet on top
                var riserH = ctx.Range(0.55f, 0.75f);
                // The pole stands in the socket at z 0.02, the same z the upper cabinet uses.
                p.Rod(Metal, new Vector3(0f, top, 0.02f), new Vector3(0f, top + riserH, 0.02f), 0.018f, segments: 10, caps: true);
                var tilt = Quaternion.Euler(0f, ctx.Range(-18f, 18f), 0f);
                Box(p, new Vector3(0f, top + riserH, 0.02f), 0.42f, 0.48f, 0.36f, tilt);
                // audio anchor out in front of the grille
                p.AddMarker(AudioMarker, new Vector3(0f, top + riserH + 0.26f, 0.02f) + tilt * new Vector3(0f, 0f, 0.20f), Vector2.zero, 0f);
                p.Collide(new Vector3(0f, top + riserH / 2f, 0.02f), new Vector3(0.06f, riserH, 0.06f), 0f);
                // This is an axis-aligned box and does not turn with the cabinet.
                p.Collide(new Vector3(0f, top + riserH + 0.25f, 0.02f), new Vector3(0.45f, 0.50f, 0.45f), 0f);
            }
            return p;
        }

        // -- geometry --

        static void Box(FurniturePiece p, Vector3 baseCentre, float w, float h, float d, Quaternion turn) {
            // Offsets are turned about the base centre, so the face parts follow the yaw.
            Vector3 At(float x, float y, float z) => baseCentre + turn * new Vector3(x, y, z);
            // The edge radius is capped at 0.04: a 0.50 cabinet gets 0.04 and the 0.42 one gets
            // 0.0336.
            p.Top(Cab, At(0f, h / 2f, 0f), new Vector3(w, h, d), Mathf.Min(0.04f, w * 0.08f), turn);
            // front panel, grille and badge on the face
            p.Top(Cab, At(0f, h / 2f, d / 2f + 0.005f), new Vector3(w - 0.04f, h - 0.05f, 0.012f), 0.008f, turn);
            p.Top(Grille, At(0f, h / 2f + 0.005f, d / 2f + 0.012f), new Vector3(w - 0.09f, h - 0.12f, 0.012f), 0.004f, turn);
            p.Top("speaker_badge", At(w * 0.28f, 0.042f, d / 2f + 0.014f), new Vector3(0.07f, 0.016f, 0.006f), 0.002f, turn);
        }

        /// <summary>cable routing offset behind the cabinet.</summary>
        public static readonly Vector3 CableBack = new(0f, 0.04f, -0.26f);
    }
}
