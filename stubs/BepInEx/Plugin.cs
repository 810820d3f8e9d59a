// Stand-in for BepInEx's plug-in side (BepInEx is not available here): the plug-in base class, its
// attributes, the folder paths and the chainloader's list of loaded plug-ins, which the host fills in.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; set; } = Environment.CurrentDirectory;
        public static string BepInExRootPath { get; set; } = System.IO.Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath { get; set; } = System.IO.Path.Combine(BepInExRootPath, "config");
        public static string PluginPath { get; set; } = System.IO.Path.Combine(BepInExRootPath, "plugins");
        public static string CachePath { get; set; } = System.IO.Path.Combine(BepInExRootPath, "cache");

        /// <summary>Points every path at a BepInEx folder under the given game folder.</summary>
        public static void SetGameRoot(string gameRoot)
        {
            GameRootPath = gameRoot;
            BepInExRootPath = System.IO.Path.Combine(gameRoot, "BepInEx");
            ConfigPath = System.IO.Path.Combine(BepInExRootPath, "config");
            PluginPath = System.IO.Path.Combine(BepInExRootPath, "plugins");
            CachePath = System.IO.Path.Combine(BepInExRootPath, "cache");
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        ConfigFile config;
        ManualLogSource logger;

        BepInPlugin Meta => (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));

        /// <summary>
        /// Built on first use with saveOnInit true, so reading Config writes a missing .cfg at
        /// once; BepInEx builds it in the plug-in's constructor with false. Without a BepInPlugin
        /// attribute Meta is null and first use throws NullReferenceException, where BepInEx's
        /// constructor throws InvalidOperationException.
        /// </summary>
        public ConfigFile Config =>
            config ?? (config = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, Meta.GUID + ".cfg"), true, Meta));

        protected ManualLogSource Logger => logger ?? (logger = Logging.Logger.CreateLogSource(Meta.Name));
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
