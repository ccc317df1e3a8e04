/*
 * Tests the location sync helpers and the config file rules on their own. This covers reading
 * locations from the zone system, writing and loading the per-world export, packing the list into
 * a compressed package and parsing it back, and reading and saving the custom category and
 * checklist files. File tests call TempDir first, which sets the plugin log and points the config
 * path at a new empty directory. LocationConfig's lists are static, so tests reset or overwrite
 * them before checking.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using LocationFinder.Core;
using UnityEngine;
using Xunit;

namespace LocationFinder.Tests
{
    /// <summary>J16 (LocationSync for callers) and the rules the jobs rest on: LocationConfig's files, labels, pruning.</summary>
    public class SyncAndConfigTests
    {
        /// <summary>
        /// The list repeats a prefab and uses fractional coordinates, so a round trip must keep
        /// duplicates, order and non-integer values.
        /// </summary>
        private static readonly List<(string prefab, Vector3 pos)> Three = new List<(string, Vector3)>
            { ("Crypt2", new Vector3(1.5f, 2, 3)), ("Hildir_camp", new Vector3(-4, 5, 6.25f)), ("Crypt2", new Vector3(7, 8, 9)) };

        private static string TempDir()
        {
            // The plugin log and the config path are set here, before any config or sync call in
            // the test.
            LocationFinderPlugin.Log = new BepInEx.Logging.ManualLogSource("test");
            return Paths.ConfigPath = Directory.CreateTempSubdirectory("lfrules").FullName;
        }

        [Fact]
        public void J16_ReadFromZoneSystemGivesEveryLocationInstance()
        {
            using var g = new TestGame("world W 1\nlocal\nlocation Crypt2 1 2\nlocation Hildir_camp -3 4 7\nplayer 0 0\n");
            var read = LocationSync.ReadFromZoneSystem();
            // Script coordinates are x and z with an optional height. "Crypt2 1 2" becomes (1, 0,
            // 2) and "Hildir_camp -3 4 7" becomes (-3, 7, 4).
            Assert.Equal(new[] { ("Crypt2", new Vector3(1, 0, 2)), ("Hildir_camp", new Vector3(-3, 7, 4)) }, read.ToArray());
        }

        [Fact]
        public void J16_ExportRoundTripsForItsWorldOnly()
        {
            string path = LocationSync.ExportPath(TempDir(), 77);
            Assert.EndsWith("TelmeRa.LocationFinder.world-77.txt", path);
            // An empty list is not written, and the call returns false.
            Assert.False(LocationSync.SaveExport(path, 77, "W", new List<(string, Vector3)>()));
            // The pipe in the name is stored as an underscore, as the name read back shows.
            Assert.True(LocationSync.SaveExport(path, 77, "My|World", Three));
            Assert.Equal(Three, LocationSync.LoadExport(path, 77, out string name));
            Assert.Equal("My_World", name);
            // A different uid gives null and sets the name to null.
            Assert.Null(LocationSync.LoadExport(path, 78, out name));
            Assert.Null(name);
            // The same uid and count is not written again.
            File.AppendAllText(path, "Bad|1|2\nBad|x|2|3\nWoodHouse1|1|2|3\n");
            Assert.False(LocationSync.SaveExport(path, 77, "W", Three));
            Assert.Equal(4, LocationSync.LoadExport(path, 77, out _).Count);
            // A different count, 2, makes the save happen again.
            Assert.True(LocationSync.SaveExport(path, 77, "W", Three.GetRange(0, 2)));
        }

        /// <summary>
        /// Copying through the byte array gives a package that is read from its start, as a
        /// received one would be.
        /// </summary>
        private static ZPackage Wire(ZPackage pkg) => new ZPackage(pkg.GetArray());

        /// <summary>
        /// Ints and strings go into an inner package, which is compressed into an outer one, as
        /// Build's output is.
        /// </summary>
        private static ZPackage Packed(params object[] values)
        {
            var inner = new ZPackage();
            foreach (var v in values) { if (v is int i) inner.Write(i); else inner.Write((string)v); }
            var outer = new ZPackage();
            outer.WriteCompressed(inner);
            return Wire(outer);
        }

        [Fact]
        public void J16_BuildAndParseRoundTripAndRejectBadPackages()
        {
            Assert.Equal(Three, LocationSync.Parse(Wire(LocationSync.Build(Three))));
            // The first three hand-made packages are rejected whole with null, while the fourth
            // parses to an empty list.
            Assert.Null(LocationSync.Parse(Packed(2, 0, 0)));
            Assert.Null(LocationSync.Parse(Packed(1, 1000)));
            Assert.Null(LocationSync.Parse(Packed(1, 1, "A", 5, 0, 0, 0, 0)));
            Assert.Empty(LocationSync.Parse(Packed(1, 1, "A", 1, 3, 0, 0, 0)));   // a bad name index is skipped
        }

        [Fact]
        public void ChecklistAndCustomFilesReadAsTheyAreWritten()
        {
            string dir = TempDir();
            LocationConfig.UserCategories.Clear();
            LocationConfig.LoadUserCategories();
            Assert.Empty(LocationConfig.UserCategories);
            // Comment lines, blank prefab entries, a category with no prefabs and a line with two
            // equals signs are all dropped, which leaves only Spots.
            File.WriteAllText(Path.Combine(dir, "TelmeRa.LocationFinder.custom.txt"),
                "  # Hidden=Crypt2\nSpots = WoodHouse1, ,Crypt3 \nNone= , \nA=B=C\n\n");
            LocationConfig.LoadUserCategories();
            Assert.Single(LocationConfig.UserCategories);
            Assert.Equal(new[] { "WoodHouse1", "Crypt3" }, LocationConfig.UserCategories[0].Prefabs);
            File.WriteAllText(Path.Combine(dir, "TelmeRa.LocationFinder.checklist.txt"),
                "Haldor=no\nHildir = False\nEikthyr Altar=True\nGone=True\nA=B=True\n"
                + "[user]Spots=True|Other\n[user]Old=True|Crypt4,Crypt2\n[user]NoBar=True\n");
            // Every category is checked first, so any false value must come from the file.
            LocationConfig.Categories.ForEach(c => c.Checked = true);
            LocationConfig.LoadChecked();
            // "no" is read as unchecked, just as "False" is.
            Assert.False(LocationConfig.Categories[0].Checked);
            Assert.False(LocationConfig.Categories[1].Checked);
            Assert.True(LocationConfig.Categories[3].Checked);
            // NoBar, which has no bar, is not added, and the unknown names Gone and A are ignored.
            Assert.Equal(new[] { "Spots", "Old" }, LocationConfig.UserCategories.ConvertAll(c => c.Name));
            Assert.True(LocationConfig.UserCategories[0].Checked);
            // Spots keeps the prefabs from the custom file, and "Other" from the checklist line
            // does not replace them.
            Assert.Equal(new[] { "WoodHouse1", "Crypt3" }, LocationConfig.UserCategories[0].Prefabs);
            Assert.Equal(new[] { "Crypt4", "Crypt2" }, LocationConfig.UserCategories[1].Prefabs);
            LocationConfig.SaveChecked();
            string saved = File.ReadAllText(Path.Combine(dir, "TelmeRa.LocationFinder.checklist.txt"));
            // Saving writes a normalised value, so "no" becomes False, and keeps each user
            // category's prefab list.
            Assert.Contains("Haldor=False\n", saved);
            Assert.Contains("[user]Old=True|Crypt4,Crypt2\n", saved);
        }

        [Fact]
        public void LabelsKeepTheNumberOnceAndApplyLeavesSearchPins()
        {
            using var g = new TestGame("world W 1\nlocal\nlocation Crypt2 10 10\nlocation Crypt3 20 20\nplayer 0 0\n");
            // The custom category "Tomb 2" must keep its label exactly, with its number written
            // only once.
            File.WriteAllText(Path.Combine(g.Dir, "TelmeRa.LocationFinder.custom.txt"), "Tomb 2=Crypt2\n");
            g.Do("wait 1", "key Quote", "click DESEL ALL", "click Tomb 2", "click APPLY", "wait 0.1");
            Assert.Equal(new[] { "Tomb 2" }, PanelJobTests.PinLabels(g));
            // A custom search for "Crypt" pins both crypts, and deselecting all and applying
            // leaves those search pins in place.
            g.Do("click Custom Search", "type Crypt", "click SEARCH", "click Locations", "click DESEL ALL", "click APPLY", "wait 0.1");
            Assert.Equal(new[] { "Crypt2", "Crypt3" }, PanelJobTests.PinLabels(g));
        }
    }
}
