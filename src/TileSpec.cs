/*
 * Plain data for one tile type: its footprint, height and look, the feature lists filled in after
 * construction, and the role and weights used when placing it. Tag adds labels and returns the
 * same instance, so calls can be chained.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using LethalLevelLoader;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Unity.AI.Navigation;
using GameNetcodeStuff;
using DunGen;
using DunGen.Graph;

namespace BackroomsLevel0
{
    internal sealed class TileSpec
    {
        public string Name;
        public float W, D, Height;
        public BiomeDef Look;
        public TileRepeatMode Repeat;
        public float Drop;
        public float Sunk;
        public bool MainEntrance;
        /// <summary>
        /// The lists are readonly references, so callers add to them instead of replacing them.
        /// </summary>
        public readonly List<Slot> Doors = new List<Slot>();
        public readonly List<Vector4> Blocks = new List<Vector4>();
        public readonly List<InteriorWall> InteriorWalls = new List<InteriorWall>();
        public readonly List<Platform> Platforms = new List<Platform>();
        public readonly List<FloorHole> Holes = new List<FloorHole>();
        public readonly List<Slot> LowerDoors = new List<Slot>();
        public readonly List<Slot> FireExits = new List<Slot>();
        public readonly List<Slot> Vents = new List<Slot>();
        public int MinScrap = 1;
        public bool Hazards = true;
        public readonly HashSet<string> Tags = new HashSet<string>();

        public TileRole Role = TileRole.Main;
        public float MainWeight = 1f;
        public float BranchWeight = 1f;
        public float ConnectionChance = -1f;

        /// <summary>
        /// Tags is a HashSet, so a repeated tag is stored once.
        /// </summary>
        public TileSpec Tag(params string[] tags) { foreach (string t in tags) Tags.Add(t); return this; }
    }
}
