/*
 * Holds the furniture factory's shared lookup tables and caches, the small records that describe a
 * furniture kind and a room's running fill state, the placement-mode enum, and Variation, which
 * lays out hand-placed furniture for a fixed set of named rooms. Variation acts only on specs
 * tagged l0variation or homenew and picks a layout by the spec's name. Local helpers scale each
 * piece by 1.35 and hand it to PlaceAt for loose spots, wall spots and mirrored pairs, while road
 * signs are built directly as meshes and colliders. It returns true once a named layout has run,
 * even if some pieces failed to fit, and false otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BackroomsLevel0;

internal static partial class FurnitureFactory
{
    /// <summary>
    /// Two-level table: an int key selects an inner map from string to MeshBuilder.
    /// </summary>
    internal static readonly Dictionary<int, Dictionary<string, MeshBuilder>> DistortParts = new();
    /// <summary>
    /// Keyed by the FurniturePiece instance, so separate instances of the same piece get separate
    /// entries.
    /// </summary>
    private static readonly Dictionary<FurniturePiece, PlainCache> plainCache = new();
    /// <summary>
    /// Sets built with the default string comparer are case-sensitive, so these entries match only
    /// all-lowercase keys.
    /// </summary>
    private static readonly HashSet<string> BigTables = ["conference table", "conference set", "meeting table"];       // only 1 of these per room
    private static readonly HashSet<string> OnePerRoom = ["parlour lamp", "l0d water heater", "furnace", "grandfather clock",
        "l0d piano", "l0d wardrobe", "l0d hutch", "wall clock", "whiteboard", "dark board", "pin board"];              // 2nd copy = wrong room
    private static readonly HashSet<string> OfficeAnchored = ["office", "openplan", "cubicles", "management", "meeting"];
    private static readonly HashSet<string> HomeSkips = ["paper litter", "workbench", "shelving", "wire shelf",
        "ceiling tiles"];
    private static readonly HashSet<string> Level0Skips = [
        "paper litter", "ceiling tiles", "cardboard", "box", "boxes", "scattered boxes", "file boxes"];
    private static readonly Dictionary<string, List<FurniturePiece>> variants = new();
    private static readonly HashSet<string> noCache = new();
    internal static string PileMiss = "", PileHit = "";
    private static readonly List<FurniturePiece> pilePool = new();
    private static readonly HashSet<string> saneWarned = new();

    /// <summary>
    /// Ok flags whether the entry is usable; Lo and Hi hold a box, and Meshes maps a string key to
    /// a mesh.
    /// </summary>
    private sealed class PlainCache
    {
        public bool Ok;
        public Vector3 Lo, Hi;
        public readonly Dictionary<string, Mesh> Meshes = new();
    }

    /// <summary>
    /// Describes one furniture kind: its name and weight, where it may stand, its rotation limits
    /// and a Make delegate that builds the piece from the tile's context.
    /// </summary>
    private sealed class Kind
    {
        public string Name, StageName;
        public float Weight;
        public Place Where;
        public bool Small;
        public float TurnChance = 1f;
        public float AngleMax;
        /// <summary>
        /// Defaults give a 0.9 to 1.1 range when a kind sets nothing else.
        /// </summary>
        public float MountLo = 0.9f, MountHi = 1.1f;
        public float MinTurn;
        public float FreeTurn;
        public float Berth;
        public Func<TileBuildContext, FurniturePiece> Make;
    }

    /// <summary>
    /// Running fill state for one tile: the context being built, floats Used against Cap, counts of
    /// placed and scrap pieces, a Full flag and a group name.
    /// </summary>
    private sealed class State
    {
        public TileBuildContext Ctx;
        public float Used, Cap;
        public int Placed, Scrap;
        public bool Full;
        public string Group;
    }

    /// <summary>
    /// Floor and Center are aliases of Free, so they share the value 0 and no comparison or switch
    /// can tell the three apart.
    /// </summary>
    private enum Place : byte
    {
        Free = 0,    // anywhere
        Wall = 1,    // flush against a wall, length along it
        Either = 2,  // wall if it fits along the longest wall, else tucked into a corner
        FaceWall = 3, // against a wall, front facing OUT (into the room)
        Mount = 4,   // NOT on the floor: flush on a wall face
        Floor = Free,  // standing loose on the floor
        Center = Free, // free-standing out in the room (a coffee table)
    }

    /// <summary>
    /// Returns false without placing anything unless the spec carries one of the two tags, or when
    /// its name has no layout below.
    /// </summary>
    private static bool Variation(State st)
    {
        TileBuildContext ctx = st.Ctx;
        if (!ctx.Spec.Tags.Contains("l0variation") && !ctx.Spec.Tags.Contains("homenew")) return false;
        float hx = ctx.HalfW - 0.1f, hz = ctx.HalfD - 0.1f;   // the inner wall face on every side
        // Tries the scaled piece at up to seven spots in turn and stops at the first that PlaceAt
        // accepts; a null piece or seven refusals return false.
        bool At(FurniturePiece p, float x, float z, float ydeg)
        {
            if (p == null) return false;
            // Scale runs before any PlaceAt call, so every size check sees the enlarged piece.
            p = p.Scale(1.35f);
            foreach (var o in new[] { Vector2.zero, new Vector2(.4f, 0), new Vector2(-.4f, 0), new Vector2(0, .4f), new Vector2(0, -.4f),
                new Vector2(.8f, 0), new Vector2(-.8f, 0) })
            {   // centre, then nudge along X then Z
                if (PlaceAt(st, p, new Vector2(x, z) + o, ydeg, true)) return true;
            }
            return false;
        }
        // Puts the piece against one wall, turned by the yaw for that side, then slides it along
        // that wall by up to 1.3 either way until PlaceAt accepts it.
        bool Wall(FurniturePiece p, char side, float along)
        {   // N/S: along = x; E/W: along = z.
            if (p == null) return false;
            p = p.Scale(1.35f);
            // HalfZ is read after scaling, and each yaw turns the piece's local Z onto the wall
            // normal, leaving its back 0.06 off the wall face. Example: hz 4.9 and HalfZ 0.3 give
            // N-wall z = 4.9 - 0.36 = 4.54.
            float inset = p.HalfZ + .06f;
            Vector2 pos; float yaw;
            switch (side)
            {
                case 'N': pos = new Vector2(along, hz - inset); yaw = 180; break;
                case 'S': pos = new Vector2(along, -hz + inset); yaw = 0; break;
                case 'E': pos = new Vector2(hx - inset, along); yaw = 270; break;
                default: pos = new Vector2(-hx + inset, along); yaw = 90; break;
            }
            Vector2 runs = (side == 'N' || side == 'S') ? Vector2.right : Vector2.up;
            foreach (float o in new[] { 0f, .4f, -.4f, .8f, -.8f, 1.3f, -1.3f })
                if (PlaceAt(st, p, pos + runs * o, yaw, true)) return true;
            return false;
        }
        // A road sign mounted on a wall, tilted back from it; an empty name picks any sign but the stop sign.
        void Sign(string name, float x, float wallZ, float yaw, float tilt)
        {
            RoadSigns.Sign board = null;
            foreach (var s in RoadSigns.All)
                if (name.Length == 0 ? (!s.Name.ToLowerInvariant().Contains("stop") && ctx.Chance(0.35f))
                                     : s.Name.ToLowerInvariant().Contains(name)) { board = s; if (name.Length > 0) break; }
            if (board == null) return;
            float scale = 1.35f;
            // Leaning the board back by tilt moves its top back by height·sin(tilt), so the post
            // is pulled out from the wall by that much, reduced as the yaw turns away from 180.
            // Example: tilt 9 at yaw 180 gives lift ≈ 0.156 × Height × 1.35.
            float lift = Mathf.Sin(tilt * Mathf.Deg2Rad) * board.Height * scale * Mathf.Abs(Mathf.Cos((yaw - 180f) * Mathf.Deg2Rad));
            // The 0.09 gap and the swing term keep a turned board's edge off the wall: at yaw 192
            // a half board width × sin 12° ≈ 0.21 of it comes off the z position.
            float floating = wallZ - lift - 0.09f - Mathf.Abs(Mathf.Sin((yaw - 180f) * Mathf.Deg2Rad)) * board.BoardSize.x * scale * 0.5f;
            // one matrix for the mesh and the board's collider
            Matrix4x4 m = Matrix4x4.TRS(new Vector3(x, -0.04f, floating), Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(-tilt, 0f, 0f), Vector3.one * scale);
            var b = new MeshBuilder(); b.Append(board.Mesh, m);
            var go = ctx.Child("Mesh_road_sign", Vector3.zero);
            go.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(b.ToMesh(ctx.Root.name + "_VarSign_" + board.Name));
            go.AddComponent<MeshRenderer>();
            // SoundClear is forced on only for the two colliders below and then restored, so the
            // context keeps its earlier setting for every later piece.
            bool sc = ctx.SoundClear; ctx.SoundClear = true;
            ctx.Collider(m.MultiplyPoint3x4(board.BoardCenter), board.BoardSize * scale, yaw);
            // A thin post collider 0.09 square, centred at half the scaled height under the board.
            ctx.Collider(new Vector3(x, board.Height * scale / 2f, floating), new Vector3(0.09f, board.Height, 0.09f) * scale, yaw);
            ctx.SoundClear = sc;
            // Reserving a 1 × 1 square around the post keeps later grid placement off the spot
            // where the sign stands.
            ctx.Grid.Mark(new Rect(x - .5f, floating - .5f, 1f, 1f), Cell.Reserved);
        }
        // one on each side, mirrored across the room's centre line
        void Twin(FurniturePiece p, float x, float z, float ydeg)
        {
            if (p == null) return;
            p = p.Scale(1.35f);
            PlaceAt(st, p, new Vector2(x, z), ydeg, true);
            PlaceAt(st, p, new Vector2(-x, z), -ydeg, true);
        }
        // Coordinates below are fixed room positions, with x and z measured from the room centre
        // and the last At value a yaw in degrees.
        switch (ctx.Spec.Name)
        {
            case "PaleRoom":
                At(PoolroomsPieces.OctagonTable(ctx), -2.2f, -.8f, 0);
                At(PoolroomsPieces.WoodChair(ctx), -2.2f, .45f, 180);
                At(PoolroomsPieces.WoodChair(ctx), -3.4f, -.8f, 90);
                At(PoolroomsPieces.WoodChair(ctx), -1.0f, -.9f, 270);
                Wall(L0DMorePieces.CoatStand(ctx), 'N', .6f);
                Wall(L0DMorePieces.CoatStand(ctx), 'N', 1.6f);
                Wall(HomeSeating.Armchair(ctx), 'W', -4.0f);
                Wall(LoungePieces.FloorLamp(ctx, true), 'W', -5.6f);
                Wall(HomePieces.Bookshelf(ctx), 'E', 3.5f);
                Wall(L0DPieces.HallTable(ctx), 'E', -5.2f);
                break;
            case "WindowGallery":
                foreach (float fx in new[] { -7.6f, -2.55f, 2.55f, 7.6f })
                    At(HomeSeating.Armchair(ctx), -2.3f, fx, 70);
                foreach (float fz in new[] { -9.4f, 9.4f }) Wall(OfficeLobbyPieces.EndTable(ctx), 'W', fz);
                foreach (float fz in new[] { -5.1f, 0f, 5.1f }) At(LoungePieces.FloorLamp(ctx, true), -1.1f, fz, 0);
                Wall(HomePieces.Bookshelf(ctx), 'W', 0f);
                At(EntryPieces.PottedPlant(ctx), -3.2f, 10.2f, 0f);
                At(EntryPieces.PottedPlant(ctx), -3.2f, -10.2f, 40f);
                break;
            case "DiningRoom":
                At(HouseDining(ctx, 3), 0f, -.4f, 0);
                Wall(L0DMorePieces.Hutch(ctx), 'N', 0f);
                Wall(EntryPieces.ConsoleTable(ctx), 'E', -2.2f);
                At(EntryPieces.PottedPlant(ctx), -5.9f, 4.9f, 0f);
                At(EntryPieces.PottedPlant(ctx), 5.9f, 4.9f, 0f);
                break;
            case "TwinParlors":
                Twin(HomePieces.TvStand(ctx), 5f, 5.3f, 180);
                Twin(HomeSeating.Couch(ctx), 5f, -2.6f, 0);
                Twin(LoungePieces.CoffeeTable(ctx), 5f, -.4f, 0);
                Twin(HomeSeating.Armchair(ctx), 8.4f, .4f, 270);
                Twin(LoungePieces.FloorLamp(ctx, true), 8.9f, -4.6f, 0);
                Twin(OfficeLobbyPieces.EndTable(ctx), 2f, -2.6f, 0);
                break;
            case "BrickEndRoom":   // three road signs mounted on the same wall
                // The z coordinate of the wall the signs face away from; the mailboxes and trash
                // can are offset from it so they stand just in front.
                float wall = 6.75f;
                Sign("stop", 1.285f, wall, 180, 9);
                Sign("yield", -3.4f, wall, 192, 6);
                Sign("", 3.8f, wall, 170, 11);
                At(PoolroomsPieces.Mailbox(ctx), 2.25f, wall - .45f, 180);
                At(PoolroomsPieces.Mailbox(ctx), 2.95f, wall - .5f, 175);
                At(OfficeMore.TrashCan(ctx), -2.6f, wall - .5f, 0);
                At(StoragePieces.Pallet(ctx), -1.9f, 2.4f, 12f);
                At(PoolroomsPieces.Drum(ctx), -3.6f, 4.9f, 0);
                At(StoragePieces.CardboardStack(ctx, 2), -5.9f, 4.6f, 8f);
                At(HomePieces.Totes(ctx), 5.9f, 4.4f, -6f);
                At(StoragePieces.CardboardStack(ctx, 3), 5.9f, .9f, 80f);
                At(HomePieces.Totes(ctx), -5.9f, -.6f, 95f);
                break;
            case "ChairRoom":
                (float, float, float, float)[] dig = {
                    (-4.6f, 4.3f, 175f, 1f), (-2.6f, 4.4f, 190f, .72f), (-5.2f, 1.6f, 100f, .42f),
                    (0.2f, 0.2f, 35f, 0.3f), (5f, 3.4f, 230f, 1f), (5.4f, 1.3f, 260f, .62f),
                    (2.4f, -3.6f, 10f, .85f)
                };
                foreach (var (dx, dz, ydeg, scale) in dig)
                {
                    FurniturePiece pc = PoolroomsPieces.PlasticChair(ctx);
                    // At still applies its own 1.35 on top, so a 0.42 chair ends up at about 0.57
                    // of its base size; a scale of exactly 1 skips the extra step.
                    if (pc != null && scale != 1f) pc = pc.Scale(scale);
                    At(pc, dx, dz, ydeg);
                }
                break;
            case "TileRoom":
                At(L0DMorePieces.PedestalTable(ctx), 2.5f, -1.5f, 0f);
                At(PoolroomsPieces.Stool(ctx), 3.4f, -1.2f, 0f);
                At(PoolroomsPieces.Stool(ctx), 1.7f, -2.2f, 0f);
                Wall(PoolroomsPieces.Plant(ctx), 'N', 5f);
                Wall(HomeSeating.Armchair(ctx), 'W', -3.5f);
                break;
            case "HouseKitchen":
                // A one-element loop, so only one counter is placed on the N wall.
                foreach (float fx in new float[] { -5.8f })
                    Wall(HomeExtras.KitchenCounter(ctx), 'N', fx);
                Wall(RangeCounter(ctx), 'W', 3.3f);
                Wall(PantryCounter(ctx), 'W', 5.9f);
                Wall(HomeExtras.Fridge(ctx), 'N', -3.6f);
                At(OfficeMore.TrashCan(ctx), -3.3f, 2.4f, 0f);
                Wall(HomePieces.TvStand(ctx), 'N', 4.2f);
                At(HomeSeating.Recliner(ctx, false), 2.5f, 2.6f, 25f);
                At(HomeSeating.Recliner(ctx, false), 6.2f, 2.3f, -25f);
                Wall(HomeSeating.Couch(ctx), 'E', -.6f);
                At(LoungePieces.CoffeeTable(ctx), 5.6f, -.6f, 90f);
                Wall(OfficeLobbyPieces.EndTable(ctx), 'E', 1.9f);
                Wall(LoungePieces.FloorLamp(ctx, true), 'E', -3.2f);
                Wall(HomePieces.Bookshelf(ctx), 'S', 4.6f);
                At(EntryPieces.PottedPlant(ctx), 8.0f, 6.0f, 0f);
                At(EntryPieces.PottedPlant(ctx), -8.0f, -6.0f, 30f);
                At(HouseDining(ctx, 2), -4.6f, -3.6f, 0f);
                Wall(L0DMorePieces.Hutch(ctx), 'W', -2.2f);
                break;
            case "HouseGreatRoom":
                Wall(HomePieces.TvStand(ctx), 'E', -3.6f);
                At(LoungePieces.CoffeeTable(ctx), 6.9f, -3.6f, 90f);
                At(HomeSeating.Couch(ctx), 4.8f, -3.6f, 90f);
                At(HomeSeating.Armchair(ctx), 7.2f, -0.7f, 180f);
                At(HomeSeating.Armchair(ctx), 7.2f, -6.5f, 0f);
                At(OfficeLobbyPieces.EndTable(ctx), 4.7f, -0.9f, 90f);
                At(LoungePieces.FloorLamp(ctx, true), 4.6f, -6.4f, 0f);
                Wall(LoungePieces.FloorLamp(ctx, true), 'N', 9.4f);
                Wall(HomePieces.Bookshelf(ctx), 'S', 8.6f);
                Wall(HomePieces.Bookshelf(ctx), 'N', 5f);
                At(EntryPieces.PottedPlant(ctx), 10.2f, 7.2f, 0f);
                At(EntryPieces.PottedPlant(ctx), 3.9f, 7f, 60f);
                At(HouseDining(ctx, 3), -4.8f, 0.6f, 0f);
                Wall(L0DMorePieces.Hutch(ctx), 'S', -9.2f);
                Wall(HomePieces.TvStand(ctx), 'N', -9f);
                At(HomeSeating.Armchair(ctx), -9.6f, 5.8f, 120f);
                At(LoungePieces.FloorLamp(ctx, true), -10.2f, 7.1f, 0f);
                Wall(L0DMorePieces.CoatStand(ctx), 'S', -2.4f);
                At(EntryPieces.PottedPlant(ctx), -10.2f, -7.1f, 0f);
                At(EntryPieces.PottedPlant(ctx), 1.9f, -7f, 20f);
                break;
            case "HouseDen":
                Wall(HomeSeating.Couch(ctx), 'W', -1.5f);
                At(LoungePieces.CoffeeTable(ctx), -3.6f, -1.5f, 90f);
                Wall(OfficeLobbyPieces.EndTable(ctx), 'W', 1.6f);
                At(HomeSeating.Recliner(ctx, false), -1.4f, -3.9f, -30f);
                Wall(LoungePieces.FloorLamp(ctx, true), 'S', -5.6f);
                Wall(HomePieces.Bookshelf(ctx), 'E', -3f);
                At(HouseDining(ctx, 1), 2.8f, 2.6f, 0f);
                At(EntryPieces.PottedPlant(ctx), 6f, 4.4f, 0f);
                break;
            case "HouseCorner":
                Wall(HomePieces.TvStand(ctx), 'S', -3.5f);
                At(HomeSeating.Couch(ctx), -3.5f, -1.2f, 180f);
                At(LoungePieces.CoffeeTable(ctx), -3.5f, -3.3f, 0f);
                At(HomeSeating.Armchair(ctx), -6.5f, -3.4f, 90f);
                At(LoungePieces.FloorLamp(ctx, true), -6.9f, -0.8f, 0f);
                At(OfficeLobbyPieces.EndTable(ctx), -1.1f, -1.2f, 0f);
                At(HouseDining(ctx, 2), 3.6f, -3.6f, 0f);
                Wall(HomePieces.Bookshelf(ctx), 'E', -6f);
                Wall(L0DMorePieces.Hutch(ctx), 'W', 6.2f);
                At(EntryPieces.PottedPlant(ctx), 3f, 4.6f, 0f);
                At(EntryPieces.PottedPlant(ctx), 5f, 2.6f, 40f);
                break;
            // Unknown room names fall through to false, which is the same result an untagged spec
            // gets.
            default: return false;
        }
        // Reached for every named layout regardless of how many individual placements succeeded.
        return true;
    }
}
