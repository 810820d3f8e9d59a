// Stand-in for the Unity.AI.Navigation package (not available here): NavMeshSurface builds its NavMeshData
// from the sources it collects (NavMeshBuilder) and adds it to the nav mesh while enabled; NavMeshModifier
// marks objects for the build; NavMeshLink joins two places on the nav mesh while enabled.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace Unity.AI.Navigation
{
    public enum CollectObjects { All = 0, Volume = 1, Children = 2 }

    public class NavMeshSurface : MonoBehaviour
    {
        public int agentTypeID { get; set; }
        public CollectObjects collectObjects { get; set; } = CollectObjects.All;
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public Vector3 center { get; set; } = new Vector3(0f, 2f, 0f);
        public LayerMask layerMask { get; set; } = ~0;
        public NavMeshCollectGeometry useGeometry { get; set; } = NavMeshCollectGeometry.RenderMeshes;
        public int defaultArea { get; set; }
        public bool ignoreNavMeshAgent { get; set; } = true;
        public bool ignoreNavMeshObstacle { get; set; } = true;
        public NavMeshData navMeshData { get; set; }

        void OnEnable() => AddData();
        void OnDisable() => RemoveData();

        public void AddData() => NavMeshGraph.Add(navMeshData);
        public void RemoveData() => NavMeshGraph.Remove(navMeshData);

        public NavMeshBuildSettings GetBuildSettings()
        {
            var settings = NavMesh.GetSettingsByID(agentTypeID);
            // An agent type id with no build settings falls back here to the settings at index 0,
            // where the package logs a warning and keeps the unknown id.
            if (settings.agentTypeID == -1) settings = NavMesh.GetSettingsByIndex(0);
            return settings;
        }

        public void BuildNavMesh()
        {
            var sources = CollectSources();
            // For All and Children this stub builds with empty bounds, where the package builds
            // with the world bounds of the collected sources; only Volume uses the surface's
            // center and size as the package does.
            var bounds = collectObjects == CollectObjects.Volume ? new Bounds(center, size) : new Bounds();
            var data = NavMeshBuilder.BuildNavMeshData(GetBuildSettings(), sources, bounds, transform.position, transform.rotation);
            data.name = gameObject.name;
            RemoveData();
            navMeshData = data;
            if (isActiveAndEnabled) AddData();
        }

        List<NavMeshBuildSource> CollectSources()
        {
            var markups = new List<NavMeshBuildMarkup>();
            // Modifiers are not filtered by agent type here, unlike the package, whose modifiers
            // name the agent types they affect.
            var modifiers = collectObjects == CollectObjects.Children ? GetComponentsInChildren<NavMeshModifier>() : FindObjectsOfType<NavMeshModifier>();
            foreach (var m in modifiers)
                if (m.isActiveAndEnabled && (layerMask & (1 << m.gameObject.layer)) != 0)
                    markups.Add(new NavMeshBuildMarkup { root = m.transform, overrideArea = m.overrideArea, area = m.area, ignoreFromBuild = m.ignoreFromBuild });
            var sources = new List<NavMeshBuildSource>();
            int mask = layerMask;
            if (collectObjects == CollectObjects.All)
                NavMeshBuilder.CollectSources(null, mask, useGeometry, defaultArea, markups, sources);
            else if (collectObjects == CollectObjects.Children)
                NavMeshBuilder.CollectSources(transform, mask, useGeometry, defaultArea, markups, sources);
            else
                NavMeshBuilder.CollectSources(new Bounds(transform.TransformPoint(center), size), mask, useGeometry, defaultArea, markups, sources);
            if (ignoreNavMeshAgent) sources.RemoveAll(s => s.component != null && s.component.GetComponent<NavMeshAgent>() != null);
            if (ignoreNavMeshObstacle) sources.RemoveAll(s => s.component != null && s.component.GetComponent<NavMeshObstacle>() != null);
            return sources;
        }
    }

    public class NavMeshModifier : MonoBehaviour
    {
        public bool overrideArea { get; set; }
        public int area { get; set; }
        public bool ignoreFromBuild { get; set; }
    }

    public class NavMeshLink : MonoBehaviour
    {
        int agentType;
        Vector3 start = new Vector3(0f, 0f, -2.5f), end = new Vector3(0f, 0f, 2.5f);
        float linkWidth;
        bool bothWays = true;

        // As in Unity, setting a value registers the link again.
        public int agentTypeID { get => agentType; set { agentType = value; UpdateLink(); } }
        public Vector3 startPoint { get => start; set { start = value; UpdateLink(); } }
        public Vector3 endPoint { get => end; set { end = value; UpdateLink(); } }
        public float width { get => linkWidth; set { linkWidth = value; UpdateLink(); } }
        public bool bidirectional { get => bothWays; set { bothWays = value; UpdateLink(); } }

        void OnEnable() => UpdateLink();
        void OnDisable() => NavMeshGraph.RemoveLink(this);

        public void UpdateLink()
        {
            if (!isActiveAndEnabled) return;
            NavMeshGraph.SetLink(this, new NavMeshGraph.Link
            {
                Start = transform.TransformPoint(start),
                End = transform.TransformPoint(end),
                Bidirectional = bothWays,
                AgentTypeID = agentType,
            });
        }
    }
}
