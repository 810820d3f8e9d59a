// Stand-in for DunGen's doorways (DunGen is not available here): a doorway faces out of its tile along its
// local +Z, carries a socket that says what it can join, the door/connector and blocker choices, and once
// the dungeon is built the doorway it joins and the door placed in it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DunGen
{
    public class DoorwaySocket : ScriptableObject
    {
        [SerializeField] private Vector2 size = new Vector2(1f, 2f);

        /// <summary>Two doorways can join when they carry the same socket (no socket joins no socket).</summary>
        public static bool CanSocketsConnect(DoorwaySocket a, DoorwaySocket b) => a == b;
    }

    [Serializable]
    public class GameObjectWeight
    {
        public GameObject GameObject;
        public float Weight = 1f;

        public GameObjectWeight() { }
        public GameObjectWeight(GameObject gameObject, float weight = 1f)
        {
            GameObject = gameObject;
            Weight = weight;
        }
    }

    public class Doorway : MonoBehaviour
    {
        [SerializeField] private DoorwaySocket socket = null;
        [SerializeField] private Doorway connectedDoorway;
        [SerializeField] private GameObject doorPrefabInstance;
        [SerializeField] private Tile tile;

        public int DoorPrefabPriority;
        public List<GameObjectWeight> ConnectorPrefabWeights = new List<GameObjectWeight>();
        public List<GameObjectWeight> BlockerPrefabWeights = new List<GameObjectWeight>();
        /// <summary>Objects shown only while the doorway is joined to another.</summary>
        public List<GameObject> ConnectorSceneObjects = new List<GameObject>();
        /// <summary>Objects shown only while the doorway stays unused.</summary>
        public List<GameObject> BlockerSceneObjects = new List<GameObject>();

        public DoorwaySocket Socket => socket;
        public Doorway ConnectedDoorway => connectedDoorway;
        public GameObject UsedDoorPrefabInstance => doorPrefabInstance;
        public Tile Tile
        {
            get => tile != null ? tile : GetComponentInParent<Tile>(true);
            internal set => tile = value;
        }

        internal void SetConnection(Doorway other) => connectedDoorway = other;
        internal void SetDoorInstance(GameObject door) => doorPrefabInstance = door;
    }
}
