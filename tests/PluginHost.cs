using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using TSDynamicFoV;
using TSDynamicFoV.Config;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The stand-ins keep one static world, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TSDynamicFoV.Tests
{
    /// <summary>Runs the plug-in the way the game does: a fresh world, BepInEx's config folder in a temporary folder.</summary>
    public abstract class PluginHost : IDisposable
    {
        protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "tsdynamicfov-" + Guid.NewGuid().ToString("N"));

        protected PluginHost()
        {
            ResetWorld();
            ManualLogSource.Lines.Clear();
            Paths.ConfigPath = ConfigDir;
        }

        protected string ConfigPath => Path.Combine(ConfigDir, Plugin.PluginGuid + ".cfg");

        /// <summary>The saved file as "Section.Key" to value text.</summary>
        protected Dictionary<string, string> Stored()
        {
            var values = new Dictionary<string, string>();
            string section = "";
            foreach (var line in File.ReadAllLines(ConfigPath).Select(l => l.Trim()))
            {
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (line.Contains(" = ")) values[section + "." + line.Substring(0, line.IndexOf(" = "))] = line.Substring(line.IndexOf(" = ") + 3);
            }
            return values;
        }

        /// <summary>A stored config file, as a user or an earlier run left it.</summary>
        protected void WriteConfig(params string[] lines)
        {
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllLines(ConfigPath, lines);
        }

        /// <summary>The plug-in's own settings object.</summary>
        protected static FoVSettings SettingsOf(Plugin plugin) =>
            (FoVSettings)typeof(Plugin).GetField("_settings", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(plugin);

        /// <summary>BepInEx creates the plug-in's component on its own object, kept across scenes.</summary>
        protected static Plugin LoadPlugin()
        {
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            return manager.AddComponent<Plugin>();
        }

        static void ResetWorld()
        {
            EngineHost.Reset();
            GameHost.Reset();
            PhotonNetwork.Reset();
        }

        public void Dispose()
        {
            ResetWorld();
            if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
        }
    }
}
