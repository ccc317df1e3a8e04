using System;
using System.IO;
using System.Linq;
using BepInEx;
using LocationFinder;
using LocationFinder.Core;
using StandIn;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LocationFinder.Tests
{
    /// <summary>
    /// One game session on the stand-in, on simulated time: the plug-in loaded as the stand-in
    /// loads it, a world built from the given lines, commands run as a player types them.
    /// </summary>
    public sealed class TestGame : IDisposable
    {
        public readonly Session Session = new Session();
        public readonly string Dir;
        private readonly int _logStart;

        public TestGame(string world, string dir = null, params string[] config)
        {
            Engine.Echo = System.Environment.GetEnvironmentVariable("LF_ECHO") != null;
            Dir = dir ?? Directory.CreateTempSubdirectory("lf").FullName;
            Paths.ConfigPath = Dir;
            if (config.Length > 0) File.WriteAllLines(Path.Combine(Dir, LocationFinderPlugin.PluginGUID + ".cfg"), config);
            // The categories' ticks are static, as they are for one game process.
            for (int i = 0; i < LocationConfig.Categories.Count; i++) LocationConfig.Categories[i].Checked = i < 3;
            LocationConfig.UserCategories.Clear();
            WorldMapPinner.SetQuickFind(new System.Collections.Generic.List<QuickEntry>());
            _logStart = Engine.Log.Count;
            Session.LoadPlugins(new[] { typeof(LocationFinderPlugin).Assembly });
            Session.LoadWorld(WorldFile(Dir, world));
        }

        public static string WorldFile(string dir, string lines)
        {
            string path = Path.Combine(dir, Guid.NewGuid() + ".world");
            File.WriteAllText(path, lines);
            return path;
        }

        /// <summary>Runs the commands and returns what the last one printed.</summary>
        public string Do(params string[] commands)
        {
            string last = null;
            foreach (var c in commands) last = Session.Run(c);
            return last;
        }

        public string Log => string.Join("\n", Engine.Log.Skip(_logStart));
        public string Pins => Session.PinsText();
        public string Screen => Session.ScreenText();
        public string ConfigText(string name) => File.ReadAllText(Path.Combine(Dir, name));

        public void Dispose() { if (!Session.Quit) Session.Run("quit"); }
    }
}
