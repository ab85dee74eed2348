// Stand-in for the BepInEx loader (BepInEx, BepInEx.Bootstrap, BepInEx.Logging): plug-in base, metadata, paths, console log.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    // Stand-in: every path is settable; by default under <current directory>/BepInEx.
    public static class Paths
    {
        static string root, config, plugins;
        public static string BepInExRootPath { get => root ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"); set => root = value; }
        public static string ConfigPath { get => config ?? Path.Combine(BepInExRootPath, "config"); set => config = value; }
        public static string PluginPath { get => plugins ?? Path.Combine(BepInExRootPath, "plugins"); set => plugins = value; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            // Without a BepInPlugin attribute this stub falls back to the type's name for the log
            // source and the config file name, unlike BepInEx, which throws when a plug-in lacking
            // the attribute is constructed.
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().FullName) + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        static Chainloader() => EngineLoop.Resetting += PluginInfos.Clear;

        // Stand-in only: the host registers a plug-in it has loaded (keyed by its GUID).
        public static PluginInfo Register(BaseUnityPlugin plugin)
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(plugin.GetType(), typeof(BepInPlugin));
            var info = new PluginInfo { Metadata = meta };
            PluginInfos[meta.GUID] = info;
            return info;
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// BepInEx also defines Fatal, Message and All, which this stub leaves out.
    /// </summary>
    [Flags] public enum LogLevel { None = 0, Error = 2, Warning = 4, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        // Stand-in only: receives every line as printed.
        public static Action<string> Sink;
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            // Every line goes straight to the console and Sink, whatever its level, whereas
            // BepInEx raises an event that its registered log listeners filter by level.
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            Console.Out.WriteLine(line);
            Sink?.Invoke(line);
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
