/*
 * Registers this furniture set's materials with MaterialLibrary and loads its embedded meshes and
 * images, then builds a range of office furniture from primitive shapes. Most image-backed
 * material specs hold delegates that decode their image from the assembly's embedded resources on
 * first request and keep it in a static field. Mesh and Image both read resources through Bytes;
 * Mesh parses the BRM1 binary layout into a MeshBuilder and caches it by resource name.
 * OfficeAdditions assembles each FurniturePiece from calls such as Top, Rod, BentRod and SoftBox
 * in local space, draws its random choices from TileBuildContext, and finishes each piece with a
 * collision volume.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// Meshes and textures for the furniture set, registered through `MaterialLibrary.Register`
    /// and loaded as one binary BRM1 per mesh.
    /// </summary>
    internal static class ModelLibrary
    {
        // ---- public keys ------------------------------------------------------------------------------
        public const string MowerKey = "ent_mower";
        public const string ChairWoodKey = "l0_chair_wood";
        public const string ChairFabricKey = "l0_chair_fabric";
        /// <summary>
        /// Names ending in .mesh are embedded resource names in the form Mesh looks up; the Key
        /// names are material keys, and most of them are registered in Register.
        /// </summary>
        public const string BushMesh = "bush.mesh";
        public const string BushKey = "ent_bush";
        public const string TreeMesh = "tree.mesh";
        public const string TreeKey = "ent_tree";
        public const string WetFloorMesh = "wetfloor.mesh";
        public const string WetFloorKey = "pr_wetfloor_model";
        public const string OldCouchMesh = "old_couch.mesh";
        public const string OldCouchKey = "l0d_old_couch";
        public const string ClockMesh = "grandfather_clock.mesh";
        public const string ClockKey = "l0d_grandfather_clock";
        public const string ClothesPileMesh = "clothes_pile.mesh";
        /// <summary>
        /// Register builds the per-tint materials from the text "ent_clothes_pile_" plus the tint
        /// index, giving ent_clothes_pile_0 to ent_clothes_pile_4 for the five tints.
        /// </summary>
        public const string ClothesPileKey = "ent_clothes_pile";
        public const string TubMesh = "bathtub_shell.mesh";
        public const string TubFeetMesh = "bathtub_feet.mesh";
        public const string TubKey = "vanilla_tub_white";
        public const string TubFeetKey = "vanilla_tub_grey";
        public const string BoxMesh = "cardboard_box.mesh";
        public const string BoxKey = "vanilla_cardboard";
        /// <summary>Cardboard without printed text.</summary>
        public const string BoxPlainKey = "vanilla_cardboard_plain";
        /// <summary>
        /// Tiled 2 by 2 here, unlike the pool-room family, which Register tiles at 0.5714286 under
        /// three suffixed keys.
        /// </summary>
        public const string PoolTileKey = "vanilla_pool_tile";
        public const string RoomTileKey = "vanilla_pool_room";
        public const string ShirtKey = "vanilla_shirts";
        /// <summary>
        /// Filled the first time the ShirtKey texture delegate runs; each later call returns this
        /// field.
        /// </summary>
        private static Texture2D shirtColour;
        public const string SofaMesh = "l0_sofa.mesh";
        public const string SofaRedKey = "l0_sofa_red";
        public const string SofaGreenKey = "l0_sofa_green";
        public const string SofaBlueKey = "l0_sofa_blue";
        /// <summary>
        /// One field per sofa colour, because each colour's Texture delegate caches into its own
        /// field.
        /// </summary>
        private static Texture2D sofaRed;
        private static Texture2D sofaGreen;
        private static Texture2D sofaBlue;
        /// <summary>
        /// Shared by all three sofa materials, so the normal map is decoded at most once for them.
        /// </summary>
        private static Texture2D sofaNormal;
        public const string ContainerMesh = "container.mesh";
        public const string ArmchairMesh = "l0d_armchair.mesh";
        public const string ArmchairKey = "l0d_armchair";
        private static Texture2D armchairColour;
        private static Texture2D armchairNormal;

        /// <summary>Tints for the clothes-pile fabric materials.</summary>
        public static readonly Color[] ClothesPileTints =
        {
            new Color(0.85f, 0.95f, 1.2f), new Color(1.24f, 0.46f, 0.34f), new Color(1.25f, 1.2f, 0.72f),
            new Color(1.3f, 1.24f, 1.12f), new Color(1.8f, 1.35f, 0.66f),
        };

        /// <summary>
        /// Index order matches the blue, sage and grey tints given to these keys near the end of
        /// Register.
        /// </summary>
        public static readonly string[] ToteKeys = { "home_tote_blue", "home_tote_sage", "home_tote_grey" };

        /// <summary>
        /// Keyed by resource name. A value can be null after a failed load, so a successful
        /// TryGetValue does not mean a usable mesh.
        /// </summary>
        private static readonly Dictionary<string, MeshBuilder> meshes = new Dictionary<string, MeshBuilder>();

        // ---- registration ------------------------------------------------------------------------------
        // textures are decoded lazily, the first time a material asks for them
        private static Texture2D mowerColour, mowerNormal, mowerMask;
        private static Texture2D chairWood, chairFabric;
        private static Texture2D treeColour, treeNormal;
        private static Texture2D wetFloorColour, wetFloorNormal;
        private static Texture2D retroColour, retroNormal;
        private static Texture2D oldCouchColour, oldCouchNormal;
        private static Texture2D clockColour, clockNormal;

        /// <summary>
        /// Each call hands one spec to MaterialLibrary; no image is read here, only when a spec's
        /// delegate is later invoked.
        /// </summary>
        public static void Register()
        {
            // The `field ?? (field = Image(...))` pattern decodes on the first call and returns
            // the stored texture afterwards. Colour maps pass false as Image's linear flag; normal
            // and mask maps pass true.
            MaterialLibrary.Register(new MaterialSpec
            {
                Key = MowerKey, Smoothness = 0.35f, Metallic = 0.2f,
                Texture = () => mowerColour ?? (mowerColour = Image("mower_albedo.jpg", "BR_mower_albedo", false)),
                NormalMap = () => mowerNormal ?? (mowerNormal = Image("mower_normal.png", "BR_mower_normal", true)),
                MaskMap = () => mowerMask ?? (mowerMask = Image("mower_mask.png", "BR_mower_mask", true)),
            });
            // Tree and shirts are the two specs here that set AlphaClip.
            MaterialLibrary.Register(new MaterialSpec
            {
                Key = TreeKey, Smoothness = 0.15f, AlphaClip = true,
                Texture = () => treeColour ?? (treeColour = Image("tree_albedo.png", "BR_tree_albedo", false)),
                NormalMap = () => treeNormal ?? (treeNormal = Image("tree_normal.png", "BR_tree_normal", true)),
            });
            // flat tint, no texture
            MaterialLibrary.Register(BushKey, null, 0.15f, 0f, false, new Color(0.24f, 0.36f, 0.2f));
            MaterialLibrary.Register(new MaterialSpec
            {
                Key = ChairWoodKey, Smoothness = 0.3f, Tint = new Color(1.27f, 1.15f, 1.01f),
                Texture = () => chairWood ?? (chairWood = Image("chair_wood.png", "BR_chair_wood", false)),
            });
            MaterialLibrary.Register(new MaterialSpec
            {
                Key = ChairFabricKey, Smoothness = 0.12f,
                Texture = () => chairFabric ?? (chairFabric = Image("chair_fabric.png", "BR_chair_fabric", false)),
            });
            // Registered under a literal key; no constant in this class names it.
            MaterialLibrary.Register(new MaterialSpec
            {
                Key = "retro_computer", Smoothness = 0.35f,
                Texture = () => retroColour ?? (retroColour = Image("retro_albedo.jpg", "BR_retro_albedo", false)),
                NormalMap = () => retroNormal ?? (retroNormal = Image("retro_normal.png", "BR_retro_normal", true)),
            });
            MaterialLibrary.Register(new MaterialSpec
            {
                Key = OldCouchKey, Smoothness = 0.08f, Tint = new Color(0.82f, 0.8f, 0.76f),
                Texture = () => oldCouchColour ?? (oldCouchColour = Image("old_couch_albedo.jpg", "BR_old_couch_albedo", false)),
                NormalMap = () => oldCouchNormal ?? (oldCouchNormal = Image("old_couch_normal.jpg", "BR_old_couch_normal", true)),
            });
            MaterialLibrary.Register(new MaterialSpec
            {
                Key = ClockKey, Smoothness = 0.25f, Tint = new Color(0.85f, 0.82f, 0.78f),
                Texture = () => clockColour ?? (clockColour = Image("grandfather_clock_albedo.jpg", "BR_grandfather_clock_albedo", false)),
                NormalMap = () => clockNormal ?? (clockNormal = Image("grandfather_clock_normal.jpg", "BR_grandfather_clock_normal", true)),
            });
            // flat-tint materials need no texture
            MaterialLibrary.Register(TubKey, null, 0.75f, 0f, false, new Color(0.91f, 0.91f, 0.91f));
            MaterialLibrary.Register(TubFeetKey, null, 0.6f, 0f, false, new Color(0.51f, 0.51f, 0.51f));

            // generated corrugated-cardboard texture over vanilla clones
            MaterialLibrary.Register(new MaterialSpec
            {
                Key = BoxKey, Vanilla = "CardboardBox", Smoothness = 0.1f,
                Texture = () => FurnitureTextureGen.Cardboard,
            });
            // Shares the same generated FurnitureTextureGen.Cardboard texture as BoxKey and
            // differs only in the Vanilla material name.
            MaterialLibrary.Register(new MaterialSpec
            {
                Key = BoxPlainKey, Vanilla = "CardboardBoxNoText", Smoothness = 0.1f,
                Texture = () => FurnitureTextureGen.Cardboard,
            });
            // turquoise pool tiles cloned from the vanilla material
            MaterialLibrary.Register(new MaterialSpec
            {
                Key = PoolTileKey, Vanilla = "PoolTiles", Tiling = new Vector2(2f, 2f),
                Smoothness = 0.6f, Tint = new Color(0.55f, 0.75f, 0.9f),
            });
            MaterialLibrary.Register(new MaterialSpec
            {
                Key = ShirtKey, Smoothness = 0.08f, AlphaClip = true,
                Texture = () => shirtColour ?? (shirtColour = Image("hung_shirts.png", "BR_hung_shirts", false)),
            });
            // Two families times three suffixes give six keys: vanilla_pool_room,
            // vanilla_pool_room~1, vanilla_pool_room~2, and the same three for
            // vanilla_pool_room_floor, all with identical settings.
            foreach (string family in new[] { RoomTileKey, "vanilla_pool_room_floor" })
            {
                foreach (string suffix in new[] { "", "~1", "~2" })
                {
                    MaterialLibrary.Register(new MaterialSpec
                    {
                        Key = family + suffix, Vanilla = "PoolTiles", Tiling = Vector2.one * 0.5714286f,
                        Smoothness = 0.6f, Tint = new Color(0.55f, 0.75f, 0.9f),
                    });
                }
            }

            // one fabric material per clothes-pile tint
            for (int i = 0; i < ClothesPileTints.Length; i++)
            {
                // Tint is read from the array while the spec is built, so the loop variable is not
                // captured; the Texture delegate returns the shared generated fabric for every
                // index.
                MaterialLibrary.Register(new MaterialSpec
                {
                    Key = "ent_clothes_pile_" + i, Smoothness = 0f, Tint = ClothesPileTints[i],
                    Tiling = new Vector2(6f, 6f), Texture = () => FurnitureTextureGen.Fabric,
                });
            }

            MaterialLibrary.Register(new MaterialSpec
            {
                Key = ArmchairKey, Smoothness = 0.15f,
                Texture = () => armchairColour ?? (armchairColour = Image("l0d_armchair_albedo.jpg", "BR_l0d_armchair_albedo", false)),
                NormalMap = () => armchairNormal ?? (armchairNormal = Image("l0d_armchair_normal.jpg", "BR_l0d_armchair_normal", true)),
            });
            // home-deco totes: flat tints in blue, sage and grey
            MaterialLibrary.Register(ToteKeys[0], null, 0.35f, 0f, false, new Color(0.38f, 0.45f, 0.52f));
            // Same arguments as the blue tote apart from the tint.
            MaterialLibrary.Register(ToteKeys[1], null, 0.35f, 0f, false, new Color(0.47f, 0.52f, 0.44f));
            MaterialLibrary.Register(ToteKeys[2], null, 0.35f, 0f, false, new Color(0.52f, 0.5f, 0.47f));
            // sofas in three colours sharing one normal map
            foreach (var (key, img) in new[] { (SofaRedKey, "l0_sofa_red.jpg"), (SofaGreenKey, "l0_sofa_green.jpg"), (SofaBlueKey, "l0_sofa_blue.jpg") })
            {
                // The Texture delegate is picked by key so each colour caches into its own field;
                // the file name comes from the tuple and the texture name is fixed per branch.
                MaterialLibrary.Register(new MaterialSpec
                {
                    Key = key, Smoothness = 0.12f,
                    Texture = key == SofaRedKey ? (() => sofaRed ?? (sofaRed = Image(img, "BR_l0_sofa_red", false)))
                        : key == SofaGreenKey ? (() => sofaGreen ?? (sofaGreen = Image(img, "BR_l0_sofa_green", false)))
                        : () => sofaBlue ?? (sofaBlue = Image(img, "BR_l0_sofa_blue", false)),
                    NormalMap = () => sofaNormal ?? (sofaNormal = Image("l0_sofa_normal.jpg", "BR_l0_sofa_normal", true)),
                });
            }

            // Wet-floor colour is a JPEG and its normal map a PNG, both decoded lazily like the
            // others.
            MaterialLibrary.Register(new MaterialSpec
            {
                Key = WetFloorKey, Smoothness = 0.5f,
                Texture = () => wetFloorColour ?? (wetFloorColour = Image("wetfloor_albedo.jpg", "BR_wetfloor_albedo", false)),
                NormalMap = () => wetFloorNormal ?? (wetFloorNormal = Image("wetfloor_normal.png", "BR_wetfloor_normal", true)),
            });
        }

        /// <summary>Decoded once; an unreadable file is cached as a null entry.</summary>
        public static MeshBuilder Mesh(string resource)
        {
            // A hit returns whatever was stored, including null for a resource that failed before,
            // so a broken mesh is not parsed again.
            if (meshes.TryGetValue(resource, out var built))
            {
                return built;
            }
            built = null;
            try
            {
                // Bytes returns null for a missing resource after logging it; built then stays
                // null and is cached below.
                byte[] bytes = Bytes(resource);
                if (bytes != null)
                {
                    // BRM1 layout as read by BinaryReader, little-endian: four header chars, int32
                    // vertex count, int32 triangle count, then per vertex eight floats (position
                    // xyz, normal xyz, uv), then three int32 indices per triangle. A quad with 4
                    // vertices and 2 triangles is 12 + 4*32 + 6*4 = 164 bytes.
                    var r = new BinaryReader(new MemoryStream(bytes));
                    // ReadChars uses the reader's default UTF-8 encoding, which takes exactly one
                    // byte per char for this ASCII header.
                    if (new string(r.ReadChars(4)) != "BRM1")
                    {
                        throw new InvalidDataException("not a BRM1 mesh");
                    }
                    // A negative count makes the array allocations below throw, and data that ends
                    // early makes a read throw EndOfStreamException; both land in the catch and
                    // cache null.
                    int vertices = r.ReadInt32(), triangles = r.ReadInt32();
                    var positions = new Vector3[vertices];
                    var normals = new Vector3[vertices];
                    var uvs = new Vector2[vertices];
                    for (int i = 0; i < vertices; i++)
                    {
                        positions[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    }
                    var indices = new int[triangles * 3];
                    for (int i = 0; i < indices.Length; i++)
                    {
                        indices[i] = r.ReadInt32();
                    }
                    built = new MeshBuilder();
                    // Vertex order and indices are passed through exactly as read from the file.
                    built.AddTriangles(positions, normals, uvs, indices);
                }
            }
            catch (Exception e)
            {
                // Any exception from parsing or building is logged with the resource name and
                // turns into a cached null result.
                Plugin.Log.LogError("[Model] " + resource + ": " + e.Message);
                built = null;
            }
            meshes[resource] = built; // null results cache too — a broken file logs once
            return built;
        }

        internal static Texture2D Image(string resource, string name, bool linear)
        {
            // Starts as a 2 by 2 texture; a successful LoadImage resizes it to the image's own
            // dimensions, and passing false keeps its pixels readable.
            var tex = TextureFactory.NewTex(2, 2, name, linear);
            byte[] bytes = Bytes(resource);
            // A missing resource or undecodable data only logs a warning; the texture from NewTex
            // is still returned.
            if (bytes == null || !ImageConversion.LoadImage(tex, bytes, false))
            {
                Plugin.Log.LogWarning("[Model] could not decode " + resource);
            }
            return Plugin.Keep(tex);
        }

        internal static byte[] Bytes(string resource)
        {
            // GetManifestResourceStream gives null when no embedded resource has this exact name;
            // the using block disposes the stream either way.
            using (var stream = typeof(ModelLibrary).Assembly.GetManifestResourceStream(resource))
            {
                if (stream == null)
                {
                    Plugin.Log.LogWarning("[Model] missing embedded " + resource);
                    return null;
                }
                // The loop is needed because Stream.Read may return fewer bytes than requested, so
                // it keeps reading until the buffer is full.
                var buffer = new byte[stream.Length];
                for (int read = 0; read < buffer.Length;)
                {
                    read += stream.Read(buffer, read, buffer.Length - read);
                }
                return buffer;
            }
        }
    }

    /// <summary>
    /// Office furniture: a wall clock, a cork pin board, a cubicle pod, lateral file cabinets,
    /// waiting chairs and file boxes.
    /// </summary>
    internal static class OfficeAdditions
    {
        /// <summary>
        /// Material key shared by frames, hands, rails and handles across these pieces.
        /// </summary>
        private const string Black = "furn_metal_black";

        /// <summary>A round wall clock with randomly set hands.</summary>
        public static FurniturePiece WallClock(TileBuildContext ctx)
        {
            // The face centre c sits 0.18 above the origin and the face looks toward +z; every
            // part is placed relative to c.
            var p = new FurniturePiece("wall_clock");
            // face: black body, trim ring, 12 hour marks, three hands (the second hand in red)
            var c = new Vector3(0f, 0.18f, 0f);
            // A short wide rod along +z forms the 0.045-deep body; the trim ring overlaps its
            // front by 0.001.
            p.Rod(Black, c, c + Vector3.forward * 0.045f, 0.174f, 24, true);
            p.Rod("home_trim", c + Vector3.forward * 0.044f, c + Vector3.forward * 0.05f, 0.154f, 24, true);
            // Marks are 30 degrees apart, rotated about z; when i is a multiple of 3 (i = 0, 3, 6,
            // 9) the mark is 0.03 long instead of 0.016.
            for (int i = 0; i < 12; i++)
            {
                Quaternion q = Quaternion.Euler(0f, 0f, i * 30f);
                p.Top(Black, c + q * new Vector3(0f, 0.128f, 0.052f), new Vector3(0.008f, i % 3 == 0 ? 0.03f : 0.016f, 0.002f), 0.008f, q);
            }
            // Each hand gets its own independent random angle between 0 and 360, so the three
            // hands are not tied to one time.
            float hour = ctx.Range(0f, 360f), minute = ctx.Range(0f, 360f), tack = ctx.Range(0f, 360f);
            var hands = new (float a, float len, float w, string m)[]
            {
                (hour, 0.075f, 0.012f, Black), (minute, 0.115f, 0.008f, Black), (tack, 0.12f, 0.003f, "off_strobe_red"),
            };
            foreach (var (a, len, w, m) in hands)
            {
                // Negating the angle turns the hand clockwise as seen from +z. The offset len/2 -
                // 0.01 lets the hand stick out 0.01 past the centre: the minute hand, 0.115 long,
                // spans -0.01 to 0.105 along its axis, at z 0.056 in front of the marks.
                Quaternion q = Quaternion.Euler(0f, 0f, -a);
                p.Top(m, c + q * new Vector3(0f, len / 2f - 0.01f, 0.056f), new Vector3(w, len, 0.002f), 0.008f, q);
            }
            // Centred 0.025 forward so the 0.05-deep box covers the body from z 0 to 0.05.
            p.Collide(c + Vector3.forward * 0.025f, new Vector3(0.32f, 0.32f, 0.05f));
            return p;
        }

        /// <summary>Cork board in a black frame with pinned sheets of paper.</summary>
        public static FurniturePiece PinBoard(TileBuildContext ctx)
        {
            var p = new FurniturePiece("pin_board");
            // Width is one of two choices; height stays at 0.9.
            float w = ctx.Pick(1.2f, 1.5f);
            float h = 0.9f;
            // Centred at h/2 so the board's lower edge is at y 0.
            p.Top("off_cork", new Vector3(0f, h / 2f, 0.012f), new Vector3(w, h, 0.02f), 0.008f);
            // frame — four rails: bottom, top, and the two sides
            foreach (float y in new[] { 0.015f, h - 0.015f })
            {
                // Top and bottom rails are 0.03 wider than the board so they reach over the side
                // rails.
                p.Top(Black, new Vector3(0f, y, 0.018f), new Vector3(w + 0.03f, 0.03f, 0.036f), 0.004f);
            }
            foreach (float x in new[] { -w / 2f, w / 2f })
            {
                p.Top(Black, new Vector3(x, h / 2f, 0.018f), new Vector3(0.03f, h, 0.036f), 0.004f);
            }
            // ledge under the board, then the pinned sheets
            p.Top(Black, new Vector3(0f, 0.01f, 0.06f), new Vector3(w + 0.04f, 0.02f, 0.08f), 0.004f);
            // Sheet count comes from ctx.RangeInt(3, 10).
            int bullets = ctx.RangeInt(3, 10);
            for (int i = 0; i < bullets; i++)
            {
                var u = Quaternion.Euler(0f, 0f, ctx.Range(-25f, 25f));
                // x stays 0.15 inside each edge: with w = 1.2 that is -0.45 to 0.45. Each sheet
                // sits 0.0006 further forward than the one before, so later sheets lie in front of
                // earlier ones.
                var at = new Vector3(ctx.Range(-w / 2f + 0.15f, w / 2f - 0.15f), ctx.Range(0.2f, h - 0.2f), 0.023f + i * 0.0006f);
                p.Top("furn_paper", at, new Vector3(0.21f, 0.28f, 0.0015f), 0.008f, u);
                // The pin is placed 0.12 up along the sheet's own rotated vertical, just inside
                // its top edge, since the sheet is 0.28 tall.
                p.Rod("off_strobe_red", at + u * new Vector3(0f, 0.12f, 0f), at + u * new Vector3(0f, 0.12f, 0.012f), 0.006f, 8, true);
            }
            // One box covers the board, frame and ledge depth.
            p.Collide(new Vector3(0f, h / 2f, 0.02f), new Vector3(w + 0.04f, h, 0.04f));
            return p;
        }

        /// <summary>
        /// A cubicle pod: a back panel and three side panels, two desks with return wings and a
        /// chair at most desks.
        /// </summary>
        public static FurniturePiece CubiclePod(TileBuildContext ctx)
        {
            // Panel adds a white box, a black cap 0.01 above its top and a collider of the same
            // size, so every panel blocks movement.
            var p = new FurniturePiece("cubicle_pod");
            void Panel(Vector3 at, Vector3 size)
            {
                p.BevelBox("off_cubicle_white", at, size, 0.002f);
                p.BevelBox(Black, at + Vector3.up * (size.y / 2f + 0.01f), new Vector3(size.x + 0.01f, 0.02f, size.z + 0.01f), 0.002f);
                p.Collide(at, size);
            }
            // The back panel's centre is at z -0.745. The three side panels, at x -1.67, 0 and
            // 1.67, sit at z -0.05 with depth 1.45, spanning -0.775 to 0.675 and splitting the pod
            // into two bays.
            float pw = 3.4f, pz = 0.775f;
            Panel(new Vector3(0f, 0.725f, -pz + 0.03f), new Vector3(pw, 1.45f, 0.06f));
            foreach (float x in new[] { -pw / 2 + 0.03f, 0f, pw / 2 - 0.03f })
            {
                Panel(new Vector3(x, 0.725f, -pz + 0.775f - 0.05f), new Vector3(0.06f, 1.45f, 1.45f));
            }
            // desk0 is -0.715, exactly the front face of the back panel (-0.745 + 0.03). top is
            // 0.74, the upper surface of a 0.03-thick desk top centred at 0.725.
            float desk0 = -pz + 0.06f, top = 0.74f;
            // One pass per bay, centred at x -0.85 and 0.85.
            foreach (float sx in new[] { -0.85f, 0.85f })
            {
                p.Top("off_desk_white", new Vector3(sx, 0.725f, desk0 + 0.33f), new Vector3(1.56f, 0.03f, 0.62f), 0.006f);
                // The wing moves 0.48 outward from the bay centre: for sx 0.85 it is 1.33, and its
                // 0.6 width reaches 1.63, just short of the side panel's inner face at 1.64.
                float wing = sx + 0.6f * 0.8f * (sx < 0 ? -1f : 1f);
                p.Top("off_desk_white", new Vector3(wing, 0.725f, desk0 + 0.95f), new Vector3(0.6f, 0.03f, 0.62f), 0.006f);
                // A leg rod and a lathed foot sit under the far end of the wing at desk0 + 1.2.
                p.Rod(Black, new Vector3(wing, 0.012f, desk0 + 1.2f), new Vector3(wing, 0.71f, desk0 + 1.2f), 0.022f, 12, true);
                p.Lathe(Black, new Vector3(wing, 0f, desk0 + 1.2f),
                    new[] { new Vector2(0.035f, 0f), new Vector2(0.035f, 0.008f), new Vector2(0.022f, 0.014f) }, 12);
                foreach (float e in new[] { -1f, 1f })
                {
                    // Two black brackets under the main top, 0.75 either side of the bay centre,
                    // with a rail along the back below.
                    p.Top(Black, new Vector3(sx + e * 0.75f, 0.67f, desk0 + 0.28f), new Vector3(0.025f, 0.08f, 0.5f), 0.006f);
                }
                p.Top(Black, new Vector3(sx, 0.68f, desk0 + 0.03f), new Vector3(1.48f, 0.06f, 0.025f), 0.006f);
                // Box from the floor to the desk surface over the main top's footprint.
                p.Collide(new Vector3(sx, 0.37f, desk0 + 0.33f), new Vector3(1.58f, 0.74f, 0.62f));
                p.AddSpot(new Vector3(sx, top, desk0 + 0.33f), ScrapKind.Tabletop);
                // 80% chance of a chair, merged about 1 in front of the back edge, shifted up to
                // 0.2 sideways and given an angle of 180 plus or minus 30.
                if (ctx.Chance(0.8f))
                {
                    p.Merge(OfficePieces.Chair(ctx), new Vector3(sx + ctx.Range(-0.2f, 0.2f), 0f, desk0 + 1f), 180f + ctx.Range(-30f, 30f));
                }
            }
            return p;
        }

        /// <summary>
        /// A lateral file cabinet; the tall variant is wider and higher and has four drawers
        /// instead of three.
        /// </summary>
        public static FurniturePiece LateralCabinet(TileBuildContext ctx, bool tall)
        {
            var p = new FurniturePiece(tall ? "lateral_cabinet_tall" : "lateral_cabinet");
            float w = tall ? 0.92f : 0.8f, d = 0.46f, h = tall ? 1.38f : 1.02f;
            int drawers = tall ? 4 : 3;
            p.Top("off_cabinet", new Vector3(0f, h / 2f, 0f), new Vector3(w, h, d), 0.008f);
            // Drawer pitch: short is (1.02 - 0.06) / 3 = 0.32, giving centres at 0.2, 0.52 and
            // 0.84 and a top edge at 1.0; tall is (1.38 - 0.06) / 4 = 0.33.
            float each = (h - 0.06f) / drawers;
            for (int i = 0; i < drawers; i++)
            {
                float y = 0.04f + (i + 0.5f) * each;
                // Fronts are each - 0.02 tall, leaving 0.02 gaps, and sit just in front of the
                // body, with handles further out and set 0.22 of a pitch above each front's
                // centre.
                p.Top("off_cabinet", new Vector3(0f, y, d / 2f + 0.006f), new Vector3(w - 0.04f, each - 0.02f, 0.012f), 0.004f);
                p.Top("furn_metal", new Vector3(0f, y + each * 0.22f, d / 2f + 0.016f), new Vector3(0.14f, 0.018f, 0.012f), 0.008f);
            }
            p.Collide(new Vector3(0f, h / 2f, 0f), new Vector3(w, h, d));
            return p;
        }

        public static FurniturePiece WaitingChair(TileBuildContext ctx)
        {
            var p = new FurniturePiece("waiting_chair");
            // The chair is built around the origin; the collider is set separately here.
            AddWaitingChair(p, Vector3.zero);
            p.Collide(new Vector3(0f, 0.4f, -0.02f), new Vector3(0.64f, 0.8f, 0.6f));
            return p;
        }

        /// <summary>A row of waiting chairs side by side.</summary>
        public static FurniturePiece WaitingChairs(TileBuildContext ctx)
        {
            var p = new FurniturePiece("waiting_chairs");
            // Chairs are 0.68 apart, centred on x 0: n = 3 gives x -0.68, 0 and 0.68, and a
            // collider 2.04 wide.
            int n = ctx.RangeInt(2, 4);
            for (int i = 0; i < n; i++)
            {
                AddWaitingChair(p, new Vector3((i - (n - 1) / 2f) * 0.68f, 0f, 0f));
            }
            p.Collide(new Vector3(0f, 0.4f, -0.02f), new Vector3(n * 0.68f, 0.8f, 0.6f));
            return p;
        }

        // one waiting chair at `origin`: bent wooden side frames, two cross rails, a bent back
        // frame, an upholstered seat and a tilted upholstered back.
        internal static void AddWaitingChair(FurniturePiece p, Vector3 origin)
        {
            string wood = "off_chairwood", fabric = "off_upholstery";
            for (int side = 0; side < 2; side++)
            {
                float sx = side == 0 ? -1f : 1f;
                Vector3 Q(float y, float z) => origin + new Vector3(sx * 0.29f, y, z);
                // Each side frame is a bent rod at x plus or minus 0.29 through five points, from
                // the front foot (z 0.24) up to about 0.62 high, back and down to the rear foot (z
                // -0.28).
                p.BentRod(wood, new[] { Q(0.02f, 0.24f), Q(0.62f, 0.20f), Q(0.64f, -0.14f), Q(0.30f, -0.30f), Q(0.02f, -0.28f) }, 0.024f, 0.09f, true, 16);
            }
            // Front cross rail at height 0.36, between the two side frames.
            p.Rod(wood, origin + new Vector3(-0.29f, 0.36f, 0.18f), origin + new Vector3(0.29f, 0.36f, 0.18f), 0.018f, 14, true);
            Vector3 top = new Vector3(0f, 0.3f, -0.29f), arm = new Vector3(0f, 1.0f, -0.39f);
            // Rear cross rail at `top`, the point where the back frame starts.
            p.Rod(wood, origin + new Vector3(-0.29f, top.y, top.z), origin + new Vector3(0.29f, top.y, top.z), 0.018f, 14, true);
            // The back frame runs at x plus or minus 0.22 from the rear rail up to `arm` and
            // across; it is left open, as the false flag shows.
            p.BentRod(wood, new[] { origin + new Vector3(-0.22f, top.y, top.z), origin + new Vector3(-0.22f, arm.y, arm.z), origin + new Vector3(0.22f, arm.y, arm.z), origin + new Vector3(0.22f, top.y, top.z) }, 0.018f, 0.07f, false, 14);
            // Seat cushion, with no rotation.
            p.SoftBox(fabric, origin + new Vector3(0f, 0.44f, -0.025f), new Vector3(0.532f, 0.13f, 0.5f), 0.055f, default, 4);
            // The back frame rises 0.7 over 0.10 of z, so tilt = atan2(0.10, 0.7), about 8.1
            // degrees; using -tilt about x leans the cushion top toward -z, the same way as the
            // frame.
            float tilt = Mathf.Atan2(top.z - arm.z, arm.y - top.y) * Mathf.Rad2Deg;
            float hs = 0.75f;                                   // mid-height along the tilted back
            // Interpolates the back frame's z at height hs: -0.29 + (-0.10) * (0.45 / 0.7) is
            // about -0.354, and the cushion centre lands at about -0.295 after the 0.059 offset.
            float zs = top.z + (arm.z - top.z) * (hs - top.y) / (arm.y - top.y);
            p.SoftBox(fabric, origin + new Vector3(0f, 0.75f, zs + 0.019f + 0.05f - 0.01f), new Vector3(0.544f, 0.46f, 0.1f), 0.045f, Quaternion.Euler(-tilt, 0f, 0f), 4);
        }

        public static FurniturePiece FileBoxes(TileBuildContext ctx)
        {
            var p = new FurniturePiece("file_boxes");
            // Up to four boxes: index 0 at x -0.18 and index 1 at 0.18 side by side, index 2
            // raised to 0.27 on top of them (the boxes are 0.26 tall), and index 3 on the floor at
            // x 0.9.
            int n = ctx.RangeInt(2, 4);
            for (int i = 0; i < n; i++)
            {
                Vector3 at = i == 2
                    ? new Vector3(-0.05f, 0.54f / 2, 0.02f)
                    : new Vector3(i * 0.36f - 0.18f, 0f, ctx.Range(-0.05f, 0.05f));
                var q = Quaternion.Euler(0f, ctx.Range(-12f, 12f), 0f);
                // Centred 0.13 up, half the box height, with each box turned by its own yaw of up
                // to 12 degrees.
                p.Top("off_filebox", at + Vector3.up * 0.13f, new Vector3(0.32f, 0.26f, 0.40f), 0.006f, q);
                // Black label on the front face: z 0.201 is just past half the 0.40 depth, turned
                // by the same q as its box.
                p.Top(Black, at + Vector3.up * 0.2f + q * new Vector3(0f, 0f, 0.201f), new Vector3(0.10f, 0.03f, 0.002f), 0.008f, q);
            }
            p.CollideBounds();
            return p;
        }
    }
}
