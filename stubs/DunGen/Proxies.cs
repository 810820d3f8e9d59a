// Stand-in for DunGen's layout proxies (DunGen is not available here): while the generator lays the
// dungeon out it works on light copies of the tile prefabs (TileProxy) and their doorways (DoorwayProxy),
// placed and tested before any tile is instantiated.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DunGen
{
    public sealed class DoorwayProxy
    {
        public DoorwayProxy(TileProxy tileProxy, int index, Doorway doorwayComponent, Vector3 localPosition, Quaternion localRotation)
        {
            TileProxy = tileProxy;
            Index = index;
            DoorwayComponent = doorwayComponent;
            LocalPosition = localPosition;
            LocalRotation = localRotation;
        }

        internal DoorwayProxy(TileProxy tileProxy, DoorwayProxy other)
            : this(tileProxy, other.Index, other.DoorwayComponent, other.LocalPosition, other.LocalRotation)
        {
            IsDisabled = other.IsDisabled;
        }

        public TileProxy TileProxy { get; }
        public int Index { get; }
        public Doorway DoorwayComponent { get; }
        public DoorwaySocket Socket => DoorwayComponent != null ? DoorwayComponent.Socket : null;
        public Vector3 LocalPosition { get; }
        public Quaternion LocalRotation { get; }
        /// <summary>A disabled doorway is never joined to another.</summary>
        public bool IsDisabled { get; private set; }
        public DoorwayProxy ConnectedDoorway { get; private set; }
        public bool Used => ConnectedDoorway != null;

        public Vector3 Position => TileProxy.Placement.Position + TileProxy.Placement.Rotation * LocalPosition;
        public Quaternion Rotation => TileProxy.Placement.Rotation * LocalRotation;
        public Vector3 Forward => Rotation * Vector3.forward;

        internal void Disable() => IsDisabled = true;

        internal static void Connect(DoorwayProxy a, DoorwayProxy b)
        {
            a.ConnectedDoorway = b;
            b.ConnectedDoorway = a;
        }

        internal void Disconnect()
        {
            if (ConnectedDoorway != null) ConnectedDoorway.ConnectedDoorway = null;
            ConnectedDoorway = null;
        }
    }

    public sealed class TileProxy
    {
        private readonly List<DoorwayProxy> doorways = new List<DoorwayProxy>();

        /// <summary>Reads a tile prefab: its tile, bounds and the doorways active in it. The predicate says which
        /// doorways (by their index among the prefab's active doorways) may be used; a null predicate allows all.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TileProxy(GameObject prefab, Func<Doorway, int, bool> allowedDoorwayPredicate = null)
        {
            Prefab = prefab;
            PrefabTile = prefab.GetComponent<Tile>();
            Placement = new TilePlacementData { LocalBounds = PrefabTile.LocalBounds };
            Doorway[] found = prefab.GetComponentsInChildren<Doorway>();
            for (int i = 0; i < found.Length; i++)
            {
                Doorway d = found[i];
                var proxy = new DoorwayProxy(this, i, d,
                    prefab.transform.InverseTransformPoint(d.transform.position),
                    Quaternion.Inverse(prefab.transform.rotation) * d.transform.rotation);
                doorways.Add(proxy);
                if (PrefabTile.Entrances.Contains(d)) Entrances.Add(proxy);
                if (PrefabTile.Exits.Contains(d)) Exits.Add(proxy);
                if (allowedDoorwayPredicate != null && !allowedDoorwayPredicate(d, i)) proxy.Disable();
            }
        }

        /// <summary>A fresh, unplaced copy of a proxy read from a prefab.</summary>
        internal TileProxy(TileProxy template)
        {
            Prefab = template.Prefab;
            PrefabTile = template.PrefabTile;
            Placement = new TilePlacementData { LocalBounds = template.Placement.LocalBounds };
            foreach (var d in template.doorways)
            {
                var copy = new DoorwayProxy(this, d);
                doorways.Add(copy);
                if (template.Entrances.Contains(d)) Entrances.Add(copy);
                if (template.Exits.Contains(d)) Exits.Add(copy);
            }
        }

        public GameObject Prefab { get; }
        public Tile PrefabTile { get; }
        public TilePlacementData Placement { get; }
        public List<DoorwayProxy> Entrances { get; } = new List<DoorwayProxy>();
        public List<DoorwayProxy> Exits { get; } = new List<DoorwayProxy>();
        public IReadOnlyList<DoorwayProxy> Doorways => doorways;

        /// <summary>Puts the tile at a pose (in the dungeon root's space) and works out its bounds there.</summary>
        internal void PositionAt(Vector3 position, Quaternion rotation)
        {
            Placement.Position = position;
            Placement.Rotation = rotation;
            Placement.Bounds = UnityUtil.TransformBounds(Matrix4x4.TRS(position, rotation, Vector3.one), Placement.LocalBounds);
        }
    }
}
