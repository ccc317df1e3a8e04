/*
 * Each test starts a TestGame from a world script, which lists the world, its locations and the
 * player, then drives it with Do commands such as key, mouse, click and wait. The checks read the
 * game's log, the text screen, the pin list and the config files it writes. J1 and J4 keep the
 * config folder of a first game and start a second game on it, so a changed key or saved ticks
 * must survive a restart. J5 does the same for an edited custom-categories file.
 */
using System.IO;
using System.Linq;
using LocationFinder.Core;
using Xunit;

namespace LocationFinder.Tests
{
    /// <summary>J1–J6: loading, the panel, the world index, the Locations tab, custom categories, clearing.</summary>
    public class PanelJobTests
    {
        /// <summary>
        /// Seven locations. The three trader camps are pinned by default (Haldor, Hildir, Bog
        /// Witch, as J3 shows), and MysteryRuin7 is the only prefab left uncategorized.
        /// </summary>
        private const string World = "world Meadows 42\nlocal\n"
            + "location Vendor_BlackForest 300 -200\nlocation Hildir_camp -800 400\nlocation BogWitch_Camp 1500 -700\n"
            + "location Crypt2 120 80\nlocation Crypt3 -60 210\nlocation WoodHouse1 40 -30\nlocation MysteryRuin7 500 500\nplayer 0 0\n";

        [Fact]
        public void J1_LoadBindsSettingsAppliesPatchesAndReadsAChangedKey()
        {
            string dir;
            using (var g = new TestGame(World))
            {
                dir = g.Dir;
                Assert.Contains("Location Finder 1.0.50 loaded. Press Quote to open.", g.Log);
                Assert.DoesNotContain("Optional patch", g.Log);
                Assert.Equal(29, HarmonyLib.Harmony.GetAllPatchedMethods().Count());
                Assert.Equal(64, Assets.PanelHeader.width);   // the embedded image, not the 1x1 fallback
                string cfg = g.ConfigText("TelmeRa.LocationFinder.cfg");
                foreach (var key in new[] { "PanelKey = Quote", "ServerSearchRadius = 400", "ServerFullMap = false", "ExportWorldLocations = false", "ShareToMapTable = false" })
                    Assert.Contains(key, cfg);
            }
            // The key is changed between the two games, so the second game can only learn F7 by
            // reading this file back; Quote then no longer opens the panel.
            string path = Path.Combine(dir, "TelmeRa.LocationFinder.cfg");
            File.WriteAllText(path, File.ReadAllText(path).Replace("PanelKey = Quote", "PanelKey = F7"));
            using (var g = new TestGame(World, dir))
            {
                Assert.Contains("Press F7 to open.", g.Log);
                Assert.DoesNotContain("LOCATION FINDER", g.Do("key Quote", "screen"));
                Assert.Contains("LOCATION FINDER", g.Do("key F7", "screen"));
            }
        }

        [Fact]
        public void J2_PanelBlocksGameInputWhileOpenAndHandsItBackOnClose()
        {
            using var g = new TestGame(World);
            // The pointer starts at the screen centre of 1920x1080 before the panel opens, so
            // later mouse moves can be measured from it.
            g.Do("wait 1", "mouse 960 540", "key Quote");
            // While the panel is open the movement, map, chat, menu, console, inventory and attack
            // keys and the mouse move all stay out of the game. The status line still shows the
            // player at (0, 0) with no attack and every overlay off.
            string screen = g.Do("key W", "key M", "key Return", "key F5", "key Tab", "key Mouse0", "mouse 990 540", "wait 0.2", "screen");
            Assert.StartsWith("game: player (0, 0) yaw 240, attacks 0 | map Small | menu off | console off | chat off | inventory off", screen);
            Assert.Contains("[Custom Search]", screen);
            // A map right-click under the panel removes no pin, then or once the panel closes.
            Assert.Contains("3 pin(s)", g.Do("rightclick 300 -200", "wait 0.1", "pins"));
            // Escape, the key, the ✕ and CLOSE close it; the closing key does not reach the game.
            foreach (var close in new[] { "key Escape", "key Quote", "click ✕", "click CLOSE" })
            {
                // Only the first round finds the panel already open; each later round reopens it,
                // since the previous close shut it.
                if (!g.Screen.Contains("LOCATION FINDER")) g.Do("key Quote");
                Assert.Contains("LOCATION FINDER", g.Screen);
                Assert.DoesNotContain("LOCATION FINDER", g.Do(close, "wait 0.1", "screen"));
                Assert.Contains("3 pin(s)", g.Do("pins"));
            }
            Assert.Contains("menu off", g.Screen);
            // After the close, input reaches the game again: W moves the player to (0, 1), and the
            // 30-pixel move from 990 to 1020 turns the yaw from 240 to 270. The earlier move from
            // 960 to 990 happened while the panel was open and left the yaw at 240.
            Assert.StartsWith("game: player (0, 1) yaw 270", g.Do("key W", "mouse 1020 540", "wait 0.1", "screen"));
            // With the pointer moved off the panel, the map right-click now removes the Haldor
            // pin, so 3 pins become 2.
            Assert.Contains("2 pin(s)", g.Do("mouse 10 10", "rightclick 300 -200", "wait 0.1", "pins"));
            // While chat has the focus the key does nothing.
            Assert.DoesNotContain("LOCATION FINDER", g.Do("key Return", "key Quote", "screen"));
        }

        [Fact]
        public void J3_WorldIndexPinsDefaultCategoriesWithLabels()
        {
            // A second Crypt2 at (500, -500) makes 8 locations, and Burial Chamber gets two pins
            // both labelled "Burial Chamber 2".
            using var g = new TestGame(World.Replace("location WoodHouse1", "location Crypt2 500 -500\nlocation WoodHouse1"));
            Assert.Contains("Loading world data...", g.Do("key Quote", "screen"));
            g.Do("wait 1");
            Assert.Contains("Ready. 8 world locations cached.", g.Log);
            Assert.Contains("1 uncategorized location prefab(s) in this world (add these to LocationConfig.cs if you want them pinnable): MysteryRuin7", g.Log);
            Assert.Contains("3 mod pin(s) on map", g.Screen);
            Assert.Equal(new[] { "Haldor", "Hildir", "Bog Witch" }, PinLabels(g));
            g.Do("click Burial Chamber", "click APPLY");
            Assert.Equal(new[] { "Haldor", "Hildir", "Bog Witch", "Burial Chamber 2", "Burial Chamber 3", "Burial Chamber 2" }, PinLabels(g));
        }

        /// <summary>
        /// Drops the first line of the Pins text and keeps each row's text before the first " | ",
        /// which is the pin's label.
        /// </summary>
        internal static string[] PinLabels(TestGame g) => g.Pins.Split('\n').Skip(1).Select(l => l.Split(" | ")[0]).ToArray();

        [Fact]
        public void J4_ApplyPinsExactlyTheTickedCategoriesAndTheTicksComeBack()
        {
            string dir;
            using (var g = new TestGame(World))
            {
                dir = g.Dir;
                g.Do("wait 1", "key Quote", "click Burial Chamber", "click Wood House", "click APPLY");
                Assert.Equal(new[] { "Haldor", "Hildir", "Bog Witch", "Burial Chamber 2", "Burial Chamber 3", "Wood House 1" }, PinLabels(g));
                // Clicking a ticked category unticks it. APPLY then removes the Burial Chamber and
                // Haldor pins, and the other three stay.
                g.Do("click Burial Chamber", "click Haldor", "click APPLY");
                Assert.Equal(new[] { "Hildir", "Bog Witch", "Wood House 1" }, PinLabels(g));
                Assert.Contains("Wood House=True", g.ConfigText("TelmeRa.LocationFinder.checklist.txt"));
                Assert.Contains("Burial Chamber=False", g.ConfigText("TelmeRa.LocationFinder.checklist.txt"));
                Assert.DoesNotContain("[ ]", g.Do("click SEL ALL", "wait 0.1", "screen"));
                Assert.DoesNotContain("[x]", g.Do("click DESEL ALL", "wait 0.1", "screen"));
                g.Do("click Wood House", "click Hildir", "click APPLY");
            }
            // Clears the in-memory ticks so that the second game can get its ticks only from the
            // checklist file.
            LocationConfig.Categories.ForEach(c => c.Checked = false);
            using (var g = new TestGame(World, dir))
            {
                string screen = g.Do("wait 1", "key Quote", "screen");
                Assert.Contains("[x] Wood House", screen);
                Assert.Contains("[ ] Haldor", screen);
                Assert.Equal(new[] { "Hildir", "Wood House 1" }, PinLabels(g));
            }
        }

        [Fact]
        public void J5_CustomCategoriesFromTheTemplateFile()
        {
            string dir;
            // A short first run is enough to create the custom-categories template that is edited
            // below.
            using (var g = new TestGame(World)) { dir = g.Dir; g.Do("wait 0.1"); }
            string custom = Path.Combine(dir, "TelmeRa.LocationFinder.custom.txt");
            Assert.StartsWith("# Location Finder - Custom Categories", File.ReadAllText(custom));
            // "Nothing" lists only blanks, so it must not show up as a category.
            File.AppendAllText(custom, "My Spots=WoodHouse1,Crypt2\nNothing= , \n");
            using (var g = new TestGame(World, dir))
            {
                string screen = g.Do("wait 1", "key Quote", "screen");
                // The custom category comes last in the list, after the built-in ones and before
                // APPLY.
                Assert.EndsWith("[ ] Unknown (MorkBorg)\n[ ] My Spots\n[APPLY]", screen.Substring(0, screen.IndexOf("[SEL ALL]")).TrimEnd());
                Assert.DoesNotContain("Nothing", screen);
                g.Do("click DESEL ALL", "click My Spots", "click APPLY");
                Assert.Equal(new[] { "My Spots 2", "My Spots 1" }, PinLabels(g));
                // The checklist saves a user category with its tick and its prefab list, so it can
                // be rebuilt on load.
                Assert.Contains("[user]My Spots=True|WoodHouse1,Crypt2", g.ConfigText("TelmeRa.LocationFinder.checklist.txt"));
            }
        }

        [Fact]
        public void J6_ClearLastAndClearAll()
        {
            using var g = new TestGame(World);
            // CLR LAST removes only the newest pin, Bog Witch, and leaves the two older trader
            // pins.
            g.Do("wait 1", "key Quote", "click CLR LAST");
            Assert.Equal(new[] { "Haldor", "Hildir" }, PinLabels(g));
            g.Do("click CLR ALL", "wait 0.1");
            Assert.Contains("0 pin(s)", g.Pins);
            Assert.Contains("0 mod pin(s) on map", g.Screen);
        }
    }
}
