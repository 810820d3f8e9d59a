using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace BackroomsLevel0
{
    internal static partial class VanillaBridge
    {
        /// <summary>
        /// What Discover finds in the game's own interiors, for Apply to hand on to the templates.
        /// Poses are stored relative to the vanilla tile they were found in.
        /// </summary>
        internal sealed class Found
        {
            public Material LitSource, LitMaskSource, DecalTemplate, WaterMaterial;
            public float MaxEmission;
            public readonly List<ReverbPreset> VanillaReverbs = new List<ReverbPreset>();
            public AudioReverbTrigger ReverbTemplate;
            public int RadarRenderers;
            public readonly Dictionary<Material, int> RadarMaterials = new Dictionary<Material, int>();
            public Renderer RadarSample, WaterRenderer;
            public Transform WaterTile;
            public QuicksandTrigger WaterTrigger;
            public List<(Transform t, Vector3 pos, Quaternion rot, Vector3 scale)> FireVisuals;
            public Vector3 FireSpawnerPos;
            public Quaternion FireSpawnerRot;
            public AudioClip FireClip;
            public readonly Dictionary<string, GameObject> Clones = new Dictionary<string, GameObject>();
            public readonly List<MeshFilter> Paintings = new List<MeshFilter>();
            public MeshFilter Painting, Television;
            public GameObject LightTemplate;
            public AudioMixerGroup Mixer;
            public GameObject MainEntrance, FireExit, Vent;
            public Transform EntranceDoors;
            public Vector3 DoorsSpawnerPos, DoorsParentPos;
            public Quaternion DoorsSpawnerRot, DoorsParentRot;
            public GameObject Apparatus;
            public Quaternion ApparatusRotation;
            public GameObject BreakerBox;
            public Quaternion BreakerRotation;
            public Mount BreakerMount;
            public readonly List<ItemGroup> ItemGroups = new List<ItemGroup>();
            public readonly List<GameObject> HazardPrefabs = new List<GameObject>();
        }

        /// <summary>
        /// How the vanilla breaker box hangs on its wall: the spawner's position and rotation in the
        /// wall's frame (origin on the wall at floor level, +z out of the wall, +y up). Not Valid
        /// when no wall was found behind it.
        /// </summary>
        internal struct Mount
        {
            public bool Valid;
            public Vector3 Offset;
            public Quaternion Rotation;
        }
    }
}
