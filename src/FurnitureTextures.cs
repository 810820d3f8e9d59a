/*
 * Bakes procedural material textures for props and loads a photo-scanned maple veneer. Each public
 * property of FurnitureTextureGen bakes its texture on first read, either through TexBake.Bake
 * with a per-texel function or, for the void, through TextureFactory.MakeSolid, and caches it in a
 * static field so later reads get the same instance. Each texel function receives integer texel
 * coordinates and normalized u,v, and layers seeded TextureFactory noise, fbm and hash terms into
 * a colour. Several of these return neutral grey so callers can tint them. GameWood
 * contrast-boosts the maple scan around its mean colour, falls back to the generated wood or
 * walnut when the scan is missing or unreadable, and rescales caller tints so the scan's average
 * colour lands on a target average.
 */
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// Procedural texture bakers for furnishings, each baked once on first use.
    /// </summary>
    static class FurnitureTextureGen
    {
        /// <summary>
        /// Backing caches for the lazy properties below; each stays null until its property is
        /// first read, and nothing here clears one once set.
        /// </summary>
        static Texture2D wood, metal, fabric, fabricWarm, plastic, cardboard, paper, screen, rubber, door, glassFrame, hole, upholstery, leather, leafVeins, clay, paintedPipe, worn, lapSiding, foliage, pegboard, walnut;
        public static Texture2D Upholstery => upholstery ?? (upholstery = TexBake.Bake("BR_furn_upholstery", 256, 256, UpholsteryPixel));
        public static Texture2D Leather => leather ?? (leather = TexBake.Bake("BR_furn_leather", 256, 256, LeatherPixel));
        /// <summary>
        /// Wood is baked at 512 by 512, twice the side of most others, and GameWood also returns it
        /// as the fallback when the maple scan is absent.
        /// </summary>
        public static Texture2D Wood => wood ?? (wood = TexBake.Bake("BR_furn_wood", 512, 512, WoodPixel));
        public static Texture2D Metal => metal ?? (metal = TexBake.Bake("BR_furn_metal", 256, 256, MetalPixel));
        public static Texture2D Fabric => fabric ?? (fabric = TexBake.Bake("BR_furn_fabric", 256, 256, FabricPixel));
        public static Texture2D FabricWarm => fabricWarm ?? (fabricWarm = TexBake.Bake("BR_furn_fabric_warm", 256, 256, FabricWarmPixel));
        public static Texture2D Plastic => plastic ?? (plastic = TexBake.Bake("BR_furn_plastic", 256, 256, PlasticPixel));
        public static Texture2D Cardboard => cardboard ?? (cardboard = TexBake.Bake("BR_furn_cardboard", 256, 256, CardboardPixel));
        public static Texture2D Paper => paper ?? (paper = TexBake.Bake("BR_furn_paper", 256, 256, PaperPixel));
        public static Texture2D Screen => screen ?? (screen = TexBake.Bake("BR_furn_screen", 256, 256, ScreenPixel));
        public static Texture2D Rubber => rubber ?? (rubber = TexBake.Bake("BR_furn_rubber", 256, 256, RubberPixel));
        public static Texture2D Door => door ?? (door = TexBake.Bake("BR_feat_door", 256, 256, DoorPixel));
        public static Texture2D GlassFrame => glassFrame ?? (glassFrame = TexBake.Bake("BR_feat_glass_frame", 256, 256, GlassFramePixel));
        /// <summary>
        /// Not baked per texel: a single near-black solid colour from TextureFactory.MakeSolid.
        /// </summary>
        public static Texture2D Hole => hole ?? (hole = TextureFactory.MakeSolid(new Color(0.012f, 0.012f, 0.014f), false, "BR_feat_void"));

        /// <summary>
        /// Flat-sawn grain: rings run across u and are bent by low-frequency noise, then mottle,
        /// dark patches and sparse flecks are layered on.
        /// </summary>
        static Color WoodPixel(int x, int y, float u, float v)
        {
            var c = new Color(0.68f, 0.5f, 0.32f);
            // Two noise layers shift u by up to about ±0.06 and ±0.125, so the rings wander
            // instead of forming straight stripes.
            float wobble = (TextureFactory.Noise(u, v, 4, 2, 183) - 0.5f) * 0.12f + (TextureFactory.Noise(u, v, 2, 1, 185) - 0.5f) * 0.25f;
            float g = u + wobble;
            // Seventy ring cycles across the texture; the fine grain below has nine cycles, offset
            // along v by |sin 2πv|.
            float rings = 0.5f + 0.5f * Mathf.Sin(g * 70f * 2f * Mathf.PI);
            float fineGrain = 0.5f + 0.5f * Mathf.Sin((g * 9f + Mathf.Abs(Mathf.Sin(v * Mathf.PI * 2f)) * 0.6f) * 2f * Mathf.PI);
            // Brightness factor spans 0.9 (both terms 0) to 1.08 (both 1); squaring sharpens each
            // band's bright crest.
            c = TexBake.Scale(c, (0.9f + 0.08f * rings * rings + 0.1f * fineGrain * fineGrain));
            c = TexBake.Scale(c, 1f + (TextureFactory.Noise(u, v, 24, 2, 187) - 0.5f) * 0.14f);
            // Zero until the noise passes 0.6, reaching 1 at noise 1.0; at noise 0.8 dark is 0.5,
            // giving a 17.5% blend toward the darker brown.
            float dark = Mathf.Clamp01((TextureFactory.Noise(u, v, 6, 1, 189) - 0.6f) * 2.5f);
            c = TexBake.Mix(c, new Color(0.52f, 0.34f, 0.2f), dark * 0.35f);
            // The hash uses y/3, so each hit darkens a one-texel-wide streak three texels tall.
            if (TextureFactory.Hash(x, y / 3, 191) > 0.97f) c = TexBake.Scale(c, 0.88f);
            return c;
        }
        /// <summary>
        /// Baked at 128 wide by 256 tall.
        /// </summary>
        public static Texture2D LeafVeins => leafVeins ?? (leafVeins = TexBake.Bake("BR_furn_leaf", 128, 256, LeafPixel));

        /// <summary>Weatherboard: five lapped courses with a dark shadow at each board edge.</summary>
        public static Texture2D LapSiding => lapSiding ?? (lapSiding = TexBake.Bake("BR_furn_lapsiding", 256, 256, LapSidingPixel));

        /// <summary>
        /// Grey weatherboard: Frac(v*5) rises from 0 to 1 five times down the face, and each course
        /// brightens from 0.86 to 0.96 along that ramp.
        /// </summary>
        static Color LapSidingPixel(int x, int y, float u, float v)
        {
            float f = TexBake.Frac(v * 5f); // five courses, repeating down the face
            float l = 0.86f + 0.1f * f;
            // Inside the edge band the factor grows from 0.55 at f=0 to about 0.83 at f=0.07, so
            // the shadow fades into the board.
            if (f < 0.07f) l *= 0.55f + f * 4f; // dark shadow at the board edge
            // Noise stretched 3 by 40 gives about ±2.5% streaking, finer along v than along u.
            l *= 0.97f + (TextureFactory.Noise(u, v, 3, 40, 451) - 0.5f) * 0.05f;
            return new Color(l, l, l);
        }

        /// <summary>Leafy canopy: bushy noise with sparse darker gaps.</summary>
        public static Texture2D Foliage => foliage ?? (foliage = TexBake.Bake("BR_furn_foliage", 256, 256, FoliagePixel));

        /// <summary>
        /// Grey canopy luminance about 0.62; the green channel is 2% higher than red and blue.
        /// </summary>
        static Color FoliagePixel(int x, int y, float u, float v)
        {
            float l = TextureFactory.Fbm(u, v, 4, 4, 3, 471);
            float fine = TextureFactory.Fbm(u, v, 32, 32, 2, 473);
            // The gap term starts where the fbm drops below 0.42 and saturates near 0.253.
            // SmoothStep softens its edge before up to 0.12 is subtracted.
            float gap = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((0.42f - TextureFactory.Fbm(u, v, 8, 8, 2, 479)) * 6f));
            float lum = 0.62f + (l - 0.5f) * 0.28f + (fine - 0.5f) * 0.14f - gap * 0.12f;
            return new Color(lum, lum * 1.02f, lum);
        }

        /// <summary>Leaf surface: bright midrib along one edge and a curved vein network.</summary>
        static Color LeafPixel(int x, int y, float u, float v)
        {
            float lum = 0.82f;
            // Midrib strip: luminance falls linearly from 1 at u=0 to 0.88 at u=0.06, still above
            // the 0.82 base.
            if (u < 0.06f) lum = 1f - u * 2f; // midrib, brightest at its centre
            float ring = TexBake.Frac(v * 9f - u * 1.3f); // curve with height so it reads as a vein, not a contour line
            // Veins add up to 0.09, shrinking linearly toward u=1 so they fade away from the
            // midrib.
            if (u > 0.06f && ring < 0.06f) lum += 0.09f * (1f - u);
            // Darkening starts at u=0.82. At u=1 the clamp gives 0.54, so the edge is about 6.5%
            // darker.
            lum *= 1f - Mathf.Clamp01((u - 0.82f) * 3f) * 0.12f; // leaf edges a touch darker
            lum *= 0.95f + TextureFactory.Noise(u, v, 32, 64, 301) * 0.1f;
            return new Color(lum, lum, lum);
        }

        /// <summary>
        /// Neutral grey clay.
        /// </summary>
        public static Texture2D Clay => clay ?? (clay = TexBake.Bake("BR_furn_clay", 256, 256, ClayPixel));

        static Color ClayPixel(int x, int y, float u, float v)
        {
            // Base 0.86 with ±0.08 fbm variation.
            float lum = 0.86f + (TextureFactory.Fbm(u, v, 4, 4, 4, 311) - 0.5f) * 0.16f;
            // Twenty-four sine rings along v, only ±0.015 in luminance.
            lum += Mathf.Sin(v * Mathf.PI * 2f * 24f) * 0.015f; // faint throwing rings
            // Isolated texels whose hash exceeds 0.985 drop to 82% as specks.
            if (TextureFactory.Hash(x, y, 313) > 0.985f) lum *= 0.82f;
            return new Color(lum, lum, lum);
        }

        /// <summary>Institutional pipe paint: uneven lighting bands and faint flow marks.</summary>
        public static Texture2D PaintedPipe => paintedPipe ?? (paintedPipe = TexBake.Bake("BR_furn_pipe", 256, 256, PipePixel));

        static Color PipePixel(int x, int y, float u, float v)
        {
            // Base 0.9 with ±0.05 broad variation.
            float shade = 0.9f + (TextureFactory.Fbm(u, v, 3, 3, 4, 321) - 0.5f) * 0.1f;
            // Fbm with frequency 2 across u and 6 along v, used as a mask for paint runs.
            float run = TextureFactory.Fbm(u, v, 2, 6, 4, 323);
            // Runs start where the mask passes 0.55 and reach full strength at 0.8, darkening by
            // up to 30%.
            shade *= 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((run - 0.55f) * 4f)) * 0.3f;
            // Noise peaks above 0.86 leave blotches at 78%.
            if (TextureFactory.Noise(u, v, 24, 24, 325) > 0.86f) shade *= 0.78f;
            return new Color(shade, shade, shade);
        }

        /// <summary>Brown hardboard with a regular grid of punched holes.</summary>
        public static Texture2D Pegboard => pegboard ?? (pegboard = TexBake.Bake("BR_furn_pegboard", 512, 512, PegPixel));

        /// <summary>
        /// Hole pitch is 40 per axis. At 512 texels that is 12.8 texels per cell, so a hole radius
        /// of 0.16 cell is about 2 texels.
        /// </summary>
        static Color PegPixel(int x, int y, float u, float v)
        {
            var c = new Color(0.47f, 0.34f, 0.22f);
            // Board mottle: fbm ±6% plus up to 5% per-texel hash.
            c = TexBake.Scale(c, 0.93f + (TextureFactory.Fbm(u, v, 6, 6, 3, 341) - 0.5f) * 0.12f + TextureFactory.Hash(x, y, 343) * 0.05f);
            // dx and dy are offsets from the cell centre in cell units, each in -0.5 to 0.5.
            float dx = TexBake.Frac(u * 40f) - 0.5f;
            float dy = TexBake.Frac(v * 40f) - 0.5f;
            float dist = Mathf.Sqrt(dx * dx + dy * dy);
            // Hole texels return a fixed near-black colour, discarding the board mottle.
            if (dist < 0.16f) return new Color(0.05f, 0.04f, 0.035f); // hole
            if (dist < 0.22f) c = TexBake.Scale(c, 0.75f); // darkened rim
            return c;
        }

        /// <summary>Near-white worn surface with faint mottling.</summary>
        public static Texture2D Worn => worn ?? (worn = TexBake.Bake("BR_furn_worn", 256, 256, WornPixel));

        /// <summary>
        /// Near-white worn surface.
        /// </summary>
        static Color WornPixel(int x, int y, float u, float v)
        {
            // Roughly 0.89 to 0.97 from fbm, times a per-texel factor of 0.98 to 1.01.
            float lum = (0.93f + (TextureFactory.Fbm(u, v, 4, 4, 3, 331) - 0.5f) * 0.08f) * (0.98f + TextureFactory.Hash(x, y, 335) * 0.03f);
            return new Color(lum, lum, lum);
        }

        /// <summary>
        /// Baked with WalnutPixel; GameWood returns it when no readable maple scan exists.
        /// </summary>
        public static Texture2D Walnut => walnut ?? (walnut = TexBake.Bake("BR_furn_walnut", 256, 256, WalnutPixel));

        /// <summary>Leatherette upholstery: fine grain and gentle sheen bands, neutral grey (tinted at use).</summary>
        static Color UpholsteryPixel(int x, int y, float u, float v)
        {
            // Per-texel grain of ±2.5% plus broad sheen of ±5%, both applied as one multiplier on
            // 0.76.
            float grain = (TextureFactory.Hash(x, y, 241) - 0.5f) * 0.05f;
            float sheen = (TextureFactory.Fbm(u, v, 6, 6, 3, 243) - 0.5f) * 0.1f;
            float lum = 0.76f * (1f + grain + sheen);
            return new Color(lum, lum, lum);
        }

        /// <summary>Leather: blob grain and a subtle top sheen, neutral grey (tinted at use).</summary>
        static Color LeatherPixel(int x, int y, float u, float v)
        {
            float grain = (TextureFactory.Fbm(u, v, 24, 24, 2, 247) - 0.5f) * 0.07f;
            // Sheen appears only where the broad fbm exceeds 0.62, reaching its full +12% at 0.87.
            float sheen = Mathf.Clamp01((TextureFactory.Fbm(u, v, 3, 3, 3, 249) - 0.62f) * 4f) * 0.12f;
            float lum = 0.74f * (1f + grain + sheen);
            return new Color(lum, lum, lum);
        }

        /// <summary>
        /// Grey metal: ±2.5% per-texel speckle, then ±4% broad fbm.
        /// </summary>
        static Color MetalPixel(int x, int y, float u, float v)
        {
            Color c = new Color(0.46f, 0.47f, 0.48f);
            c = TexBake.Scale(c, 1f + (TextureFactory.Hash(x, y, 191) - 0.5f) * 0.05f);
            return TexBake.Scale(c, 1f + (TextureFactory.Fbm(u, v, 4, 4, 3, 193) - 0.5f) * 0.08f);
        }

        /// <summary>
        /// Blocks of 4 by 4 texels alternate in a checkerboard. Weave blocks shade their threads
        /// along y, the others along x.
        /// </summary>
        static Color FabricPixel(int x, int y, float u, float v)
        {
            // Woven cloth: rounded thread shading, fibre mottle, low-frequency lobes and a weave stripe.
            bool weave = ((x / 4 + y / 4) & 1) == 0;
            // Thread position takes only 0, 0.25, 0.5 or 0.75, so round takes 0.9, about 1.041,
            // 1.1 and about 1.041.
            float thread = weave ? y % 4 / 4f : x % 4 / 4f;
            float round = 0.9f + 0.2f * Mathf.Sin(thread * Mathf.PI);
            Color c = new Color(0.34f, 0.39f, 0.46f);
            c = TexBake.Scale(c, round * (0.95f + TextureFactory.Hash(x, y, 211) * 0.1f));
            c = TexBake.Scale(c, 1f + (TextureFactory.Fbm(u, v, 4, 4, 3, 213) - 0.5f) * 0.08f);
            // The first texel row or column of each thread repeat drops to 70%, drawing the groove
            // between threads.
            if ((weave ? x % 4 : y % 4) == 0) c = TexBake.Scale(c, 0.7f);
            return c;
        }

        /// <summary>
        /// Six diagonal bands per unit of u+v blend between two browns.
        /// </summary>
        static Color FabricWarmPixel(int x, int y, float u, float v)
        {
            // Loose cotton rug: warm diagonal bands broken by a few pale streaks.
            float grad = 0.5f + 0.5f * Mathf.Sin((u + v) * 6f * Mathf.PI * 2f);
            Color c = TexBake.Mix(new Color(0.46f, 0.24f, 0.11f), new Color(0.64f, 0.37f, 0.17f), grad);
            c = TexBake.Scale(c, 0.9f + TextureFactory.Hash(x, y, 223) * 0.2f);
            // Pale streaks begin where fbm passes 0.6 and saturate near 0.767, blending at most
            // 60% toward the pale colour.
            float streak = Mathf.Clamp01((TextureFactory.Fbm(u, v, 4, 4, 3, 227) - 0.6f) * 6f);
            return TexBake.Mix(c, new Color(0.7f, 0.6f, 0.46f), streak * 0.6f);
        }

        /// <summary>
        /// Beige plastic.
        /// </summary>
        static Color PlasticPixel(int x, int y, float u, float v)
        {
            // Injection-moulded ABS: very little grain, a fine mould-flow micro-mottle.
            Color c = new Color(0.8f, 0.75f, 0.62f);
            // Per-texel variation is only ±1.5%.
            c = TexBake.Scale(c, 1f + (TextureFactory.Hash(x, y, 231) - 0.5f) * 0.03f);
            float caster = TextureFactory.Fbm(u, v, 3, 3, 3, 233);
            // One fbm both scales brightness by ±4% and, above 0.56, blends up to 50% toward a
            // yellower tone, full at 0.76.
            return TexBake.Mix(TexBake.Scale(c, 1f + (caster - 0.5f) * 0.08f), new Color(0.78f, 0.7f, 0.5f), Mathf.Clamp01((caster - 0.56f) * 5f) * 0.5f);
        }

        /// <summary>
        /// Corrugated brown board.
        /// </summary>
        static Color CardboardPixel(int x, int y, float u, float v)
        {
            // Corrugated board: brown with vertical flute bands; fine grain and caster mottle.
            Color c = new Color(0.62f, 0.46f, 0.28f);
            // Thirty-two flute bands across u; the next line maps them to a 0.82 to 1.07
            // brightness factor.
            float flute = 0.5f + 0.5f * Mathf.Sin(u * 32f * Mathf.PI * 2f);
            c = TexBake.Scale(c, 0.82f + flute * 0.25f);
            c = TexBake.Scale(c, 1f + (TextureFactory.Fbm(u, v, 8, 8, 3, 241) - 0.5f) * 0.2f);
            c = TexBake.Scale(c, 0.95f + TextureFactory.Hash(x, y, 243) * 0.08f);
            // Tape seam down the middle.
            if (u > 0.42f && u < 0.52f)
            {
                // Inside the tape strip, u from 0.42 to 0.52, the board colour is replaced
                // entirely by a tape colour.
                c = TexBake.Scale(new Color(0.82f, 0.76f, 0.6f), 0.95f + TextureFactory.Hash(x, y, 245) * 0.06f);
                // Thin margins at both sides of the strip are darkened to 80% as tape edges.
                if (u < 0.425f || u > 0.517f) c = TexBake.Scale(c, 0.8f);
            }
            return c;
        }

        /// <summary>Walnut veneer: dark chocolate ground with irregular grain ripples and a few pith flecks.</summary>
        static Color WalnutPixel(int x, int y, float u, float v)
        {
            // Walnut: 34 ripples along v, displaced by two noise layers so the grain lines waver.
            var c = new Color(0.3f, 0.19f, 0.12f);
            float wobble = TextureFactory.Noise(u, v, 2, 4, 211) - 0.5f;
            float rr = 0.5f + 0.5f * Mathf.Sin((v * 34f + wobble * 4f + (TextureFactory.Noise(u, v, 6, 3, 213) - 0.5f) * 1.2f) * 2f * Mathf.PI);
            // Squared ripple gives a factor from 0.86 to 1.06.
            c = TexBake.Scale(c, 0.86f + 0.2f * rr * rr);
            float pith = TextureFactory.Noise(u, v, 3, 24, 217);
            // Flecks darken in proportion above 0.72: pith 0.9 gives a factor of 1 − 0.18×0.9 ≈
            // 0.84.
            if (pith > 0.72f) c = TexBake.Scale(c, 1f - (pith - 0.72f) * 0.9f);
            // Very fine noise, 128 by 16, adds ±3% texture.
            c = TexBake.Scale(c, 1f + (TextureFactory.Noise(u, v, 128, 16, 219) - 0.5f) * 0.06f);
            return c;
        }

        /// <summary>
        /// Off-white paper.
        /// </summary>
        static Color PaperPixel(int x, int y, float u, float v)
        {
            var c = new Color(0.94f, 0.94f, 0.92f);
            // Brightness factor 0.98 to 1.02 per texel, then ±1% broad noise.
            c = TexBake.Scale(c, 0.98f + TextureFactory.Hash(x, y, 251) * 0.04f);
            c = TexBake.Scale(c, 1f + (TextureFactory.Noise(u, v, 8, 8, 253) - 0.5f) * 0.02f);
            // Ruled lines.
            if (y % 32 == 0) c = TexBake.Mix(c, new Color(0.62f, 0.7f, 0.84f), 0.5f);
            // Red margin near the left edge.
            if (x == 40) c = TexBake.Mix(c, new Color(0.8f, 0.45f, 0.45f), 0.5f);
            // Rules and margin use integer texel tests, so each stays one texel wide; at 256 rows,
            // y%32 draws eight rules.
            return c;
        }

        /// <summary>
        /// Dark green CRT screen.
        /// </summary>
        static Color ScreenPixel(int x, int y, float u, float v)
        {
            // CRT: dark blue-green with scanlines and a faint glow horizon.
            var c = new Color(0.05f, 0.08f, 0.065f);
            float static_ = TextureFactory.Fbm(u, v, 3, 3, 4, 261);
            // Glow patches appear where fbm passes 0.5, reaching a 50% blend at 0.9.
            c = TexBake.Mix(c, new Color(0.18f, 0.34f, 0.24f), Mathf.Clamp01((static_ - 0.5f) * 2.5f) * 0.5f);
            // Every even texel row drops to 85%, giving alternating scanlines.
            if (y % 2 == 0) c = TexBake.Scale(c, 0.85f);
            float glow = TexBake.Frac(u * 2f + v * 2f);
            // Frac(2u+2v) makes diagonal stripes. Brightening peaks at 8% where glow is 0.2 and
            // falls to zero 0.1 either side.
            c = TexBake.Scale(c, 1f + Mathf.Clamp01(1f - Mathf.Abs(glow - 0.2f) * 10f) * 0.08f);
            return c;
        }

        /// <summary>
        /// Near-black rubber.
        /// </summary>
        static Color RubberPixel(int x, int y, float u, float v)
        {
            var c = new Color(0.07f, 0.07f, 0.075f);
            // Per-texel factor 0.85 to 1.15, then ±10% fine noise.
            c = TexBake.Scale(c, 0.85f + TextureFactory.Hash(x, y, 271) * 0.3f);
            c = TexBake.Scale(c, 1f + (TextureFactory.Noise(u, v, 64, 64, 273) - 0.5f) * 0.2f);
            // Hashing x/3, y/3 makes 3 by 3 texel blocks; rare blocks become flat grey flecks,
            // replacing the colour outright.
            if (TextureFactory.Hash(x / 3, y / 3, 277) > 0.985f) return new Color(0.16f, 0.16f, 0.16f);
            return c;
        }

        /// <summary>
        /// Warm grey door.
        /// </summary>
        static Color DoorPixel(int x, int y, float u, float v)
        {
            // Office door: warm yellowish-grey with two panel outlines and a darker bottom strip.
            var c = new Color(0.66f, 0.61f, 0.5f);
            // Noise stretched 32 by 128 adds ±3% streaking.
            c = TexBake.Scale(c, 1f + (TextureFactory.Noise(u, v, 32, 128, 281) - 0.5f) * 0.06f);
            bool panel = TexBake.RectOutline(u, v, 0.12f, 0.88f, 0.56f, 0.9f, 0.008f) || TexBake.RectOutline(u, v, 0.12f, 0.88f, 0.08f, 0.44f, 0.008f);
            // Texels on either panel outline drop to 60%.
            if (panel) c = TexBake.Scale(c, 0.6f);
            // The strip below v=0.08 is darkened to 85%.
            if (v < 0.08f) c = TexBake.Scale(c, 0.85f);
            return c;
        }

        /// <summary>
        /// Light grey frame.
        /// </summary>
        static Color GlassFramePixel(int x, int y, float u, float v)
        {
            // Steel/aluminium framing glimpsed through glazing: mid-grey with streaking.
            var c = new Color(0.66f, 0.68f, 0.7f);
            // Noise 128 by 6 adds ±6% streaks running along v.
            c = TexBake.Scale(c, 1f + (TextureFactory.Noise(u, v, 128, 6, 291) - 0.5f) * 0.12f);
            // Rare single texels drop to 60%, and rare 5 by 5 blocks to 92%.
            if (TextureFactory.Hash(x, y, 293) > 0.994f) c = TexBake.Scale(c, 0.6f);
            if (TextureFactory.Hash(x / 5, y / 5, 295) > 0.97f) c = TexBake.Scale(c, 0.92f);
            return c;
        }
    }

    /// <summary>Furniture veneers for game props, made from the bundled maple photo scan
    /// (falling back to the generated wood when the scan is missing).</summary>
    static class GameWood
    {
        /// <summary>
        /// Cached result of Maple(); null until first requested.
        /// </summary>
        static Texture2D maple;

        /// <summary>Contrast boost around the scan's mean colour for the plain maple veneer.</summary>
        const float GrainBoost = 1.35f;

        /// <summary>Smoothness multiplier applied to the photo veneer.</summary>
        const float Satin = 0.82f;

        /// <summary>
        /// Scales a smoothness value by Satin, e.g. 0.5 becomes 0.41.
        /// </summary>
        internal static float Smooth(float s) => s * Satin;

        /// <summary>
        /// Loads and boosts the scan on first call; later calls reuse the cached texture.
        /// </summary>
        internal static Texture2D Maple() => maple ?? (maple = Load("BR_game_maple", GrainBoost));

        /// <summary>
        /// Stronger contrast than GrainBoost: a channel 20 above its mean ends 42 above it instead
        /// of 27.
        /// </summary>
        const float DarkGrainBoost = 2.1f;

        /// <summary>The same scan with a stronger contrast boost, used as the base for dark stains.</summary>
        static Texture2D mapleDark;

        /// <summary>
        /// Loaded from the same PNG, with the stronger boost and its own texture name.
        /// </summary>
        internal static Texture2D MapleDark() => mapleDark ?? (mapleDark = Load("BR_game_maple_dark", DarkGrainBoost));

        /// <summary>
        /// Returns either the contrast-boosted scan or, when the PNG bytes are absent, the shared
        /// generated wood texture. Wrap mode and anisotropy are set only on the scan.
        /// </summary>
        static Texture2D Load(string name, float boost)
        {
            // Pushes a channel away from its mean n by the boost factor, rounded and clamped. With
            // mean 140, value 160 and boost 1.35, the result is 140 + 20×1.35 = 167.
            byte Boost(byte v, float n) => (byte)Mathf.Clamp(Mathf.RoundToInt(n + (v - n) * boost), 0, 255);
            if (ModelLibrary.Bytes("maple_veneer.png") == null) return FurnitureTextureGen.Wood;
            var tex = ModelLibrary.Image("maple_veneer.png", name, false);
            // Pixels can only be read and rewritten when the texture is readable; otherwise the
            // scan is returned unboosted.
            if (tex.isReadable)
            {
                var px = tex.GetPixels32();
                double r = 0, g = 0, b = 0;
                // Per-channel sums are accumulated in double so a large texture's total keeps full
                // precision.
                foreach (var p in px) { r += p.r; g += p.g; b += p.b; }
                float mr = (float)(r / px.Length), mg = (float)(g / px.Length), mb = (float)(b / px.Length);
                for (int i = 0; i < px.Length; i++)
                    px[i] = new Color32(Boost(px[i].r, mr), Boost(px[i].g, mg), Boost(px[i].b, mb), px[i].a);
                tex.SetPixels32(px);
                // Apply uploads the rewritten pixels to the GPU.
                tex.Apply();
            }
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.anisoLevel = 4;
            return tex;
        }

        /// <summary>The dark scan rotated 90° so its grain runs the other way.</summary>
        static Texture2D mapleAcross;

        /// <summary>
        /// Builds a 90°-rotated copy of the dark scan once and caches it. In the fallback case
        /// nothing is cached, so each call repeats the check.
        /// </summary>
        internal static Texture2D MapleAcross()
        {
            if (mapleAcross != null) return mapleAcross;
            var src = MapleDark();
            // Without a readable scan, fall back to the generated walnut.
            if (src == FurnitureTextureGen.Wood || !src.isReadable) return FurnitureTextureGen.Walnut;
            int w = src.width, h = src.height;
            var px = src.GetPixels32();
            var rot = new Color32[px.Length];
            // Texel rotation by 90°.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    rot[x * h + (h - 1 - y)] = px[y * w + x];
            // Width and height are swapped to match the rotation, with mipmaps enabled.
            mapleAcross = new Texture2D(h, w, TextureFormat.RGBA32, true) { name = "BR_game_maple_across", wrapMode = TextureWrapMode.Repeat, anisoLevel = 4 };
            mapleAcross.SetPixels32(rot);
            // Apply(true) also rebuilds the mipmaps from the rotated pixels.
            mapleAcross.Apply(true);
            return Plugin.Keep(mapleAcross);
        }

        internal static Color WalnutTint(Color? tint = null)
        {
            var t = tint ?? Color.white;
            // Scales each channel by WalnutAvg/MapleAvg, about 0.451, 0.335 and 0.241, so the
            // scan's mean colour maps to the walnut mean. Alpha passes through, and a null tint
            // means white.
            return new Color(t.r * WalnutAvg.r / MapleAvg.r, t.g * WalnutAvg.g / MapleAvg.g, t.b * WalnutAvg.b / MapleAvg.b, t.a);
        }

        internal static Color Tint(Color? tint = null)
        {
            var t = tint ?? Color.white;
            // Same scheme with GeneratedAvg/MapleAvg, about 1.026, 0.868 and 0.628, so tinted
            // maple averages like the generated wood.
            return new Color(t.r * GeneratedAvg.r / MapleAvg.r, t.g * GeneratedAvg.g / MapleAvg.g, t.b * GeneratedAvg.b / MapleAvg.b, t.a);
        }

        /// <summary>Mean RGB of FurnitureTextureGen.Wood.</summary>
        static readonly Color GeneratedAvg = new Color(0.66f, 0.48f, 0.3f);
        /// <summary>Mean RGB of maple_veneer.png.</summary>
        static readonly Color MapleAvg = new Color(0.643f, 0.553f, 0.478f);
        /// <summary>Target mean RGB for the walnut tint.</summary>
        static readonly Color WalnutAvg = new Color(0.29f, 0.185f, 0.115f);
    }
}
