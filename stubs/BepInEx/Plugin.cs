// Stand-in for the BepInEx loader (BepInEx): plug-in attributes, base class, plug-in info and paths.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // Like the loader: an unparsable version is kept as null, not an error.
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        /// <summary>
        /// BepInEx's BepInDependency also accepts a minimum version, and the loader rejects an
        /// older dependency; this stub carries only the GUID and flags, so versions are never
        /// compared.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        internal Type Type;

        internal static PluginInfo For(Type t)
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
            if (meta == null) return null;
            return new PluginInfo
            {
                Metadata = meta,
                Dependencies = (BepInDependency[])Attribute.GetCustomAttributes(t, typeof(BepInDependency), true),
                Type = t,
            };
        }

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    /// <summary>
    /// In BepInEx these paths have private setters and are derived from the game's root folder;
    /// here they are public and default to folders under the current directory.
    /// </summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        public static string PluginPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var t = GetType();
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin))
                ?? throw new InvalidOperationException("Plugin type " + t.FullName + " has no BepInPlugin attribute.");
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}
