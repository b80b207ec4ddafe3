// Plain stand-in for the BepInEx loader: plug-in attributes, the plug-in base class with its
// info and console logger, and a chainloader that adds a plug-in to a new GameObject.
using System;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // The chainloader hands the info over before the plug-in's Awake runs.
        protected BaseUnityPlugin()
        {
            Info = Bootstrap.Chainloader.Loading;
            Logger = new ManualLogSource(Info.Metadata.Name);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        internal static PluginInfo Loading;
        public static BaseUnityPlugin Load(Type plugin, string location = null)
        {
            // BepInDependency attributes are neither checked nor used for ordering here. The
            // BepInEx chainloader sorts plug-ins by their dependencies and skips any plug-in whose
            // hard dependency is missing.
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(plugin, typeof(BepInPlugin));
            if (metadata == null) throw new ArgumentException("Not a plug-in: " + plugin);
            Loading = new PluginInfo { Metadata = metadata, Location = location ?? plugin.Assembly.Location };
            var method = typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(plugin);
            return (BaseUnityPlugin)method.Invoke(new GameObject(metadata.GUID), null);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + SourceName + "] " + data); }
        public void LogError(object data) { Console.WriteLine("[Error  :" + SourceName + "] " + data); }
    }
}
