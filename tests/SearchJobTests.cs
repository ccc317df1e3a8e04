/*
 * These tests drive the panel's Custom Search and Quick Find tabs and the automatic pins on a
 * world with three crypts and three candidate Haldor camps. The world also holds chests,
 * pickables, one wild and one tamed troll, and an item and a piece named like the thistle. The
 * checks look at the pin list as things are spawned, picked, taken or killed between the timed
 * scans.
 */
using Xunit;

namespace LocationFinder.Tests
{
    /// <summary>J7–J10: Custom Search, Quick Find, leviathans and bee nests, single-instance locations.</summary>
    public class SearchJobTests
    {
        private const string World = "world Blackforest 777\nlocal\n"
            + "location Crypt2 120 80\nlocation Crypt3 -60 210\nlocation Crypt4 400 -300\n"
            + "location Vendor_BlackForest 300 -200\nlocation Vendor_BlackForest 900 1200\nlocation Vendor_BlackForest -700 -900\n"
            + "chest 20 20 OnionSeeds,Coins\nchest 30 -10 Coins,Amber\nchest 5 5 OnionSeeds built\n"
            + "pickable Pickable_Thistle Thistle 10 12\npickable Pickable_Mushroom Mushroom 40 40\n"
            + "creature Troll 50 20 TrophyFrostTroll\ncreature Troll 60 60 TrophyFrostTroll tamed\n"
            + "item Thistle 3 3\npiece Pickable_Thistle 4 4\nplayer 0 0\n";

        /// <summary>
        /// Types the text into the search field, presses SEARCH and returns the screen after one
        /// short wait.
        /// </summary>
        private static string Search(TestGame g, string text) => g.Do("type " + text, "click SEARCH", "wait 0.1", "screen");

        [Fact]
        public void J7_CustomSearchPinsLocationsChestsPickablesAndCreatures()
        {
            using var g = new TestGame(World);
            g.Do("key Quote", "click Custom Search");
            Assert.Contains("Still loading world data...", Search(g, "Crypt"));
            g.Do("wait 1");
            Assert.Contains("Enter a location name.", Search(g, " "));
            // The three crypts and both chests holding OnionSeeds, the built one at (5, 5)
            // included, give 5 results. The three Haldor candidates stay pinned ahead of them.
            string screen = Search(g, "Crypt, OnionSeeds");
            Assert.Contains("Pinned 5 result(s) for 'Crypt, OnionSeeds'.", screen);
            Assert.Contains("Tracking: Crypt, OnionSeeds", screen);
            Assert.Equal(new[] { "Haldor", "Haldor", "Haldor", "Crypt2", "Crypt3", "Crypt4", "OnionSeeds", "OnionSeeds" }, PanelJobTests.PinLabels(g));
            // Return in the field starts a search just as the SEARCH button does.
            Assert.Contains("Nothing found for 'Onion'.", g.Do("type Onion", "key Return", "wait 0.1", "screen"));
            Assert.Contains("<Pickable_Mushroom>", g.Do("click Pickable_Mushroom", "wait 0.1", "screen"));
            g.Do("click CLEAR PINS");
            // Two OnionSeeds chests, the one pickable thistle at (10, 12) and only the wild troll
            // for "Tro" make 4. The tamed troll, the Thistle item and the piece are not counted.
            Assert.Contains("Pinned 4 result(s) for 'OnionSeeds, pickable_thistle, Tro'.", Search(g, "OnionSeeds, pickable_thistle, Tro"));
            Assert.Contains("Troll | 50 | 20 | TrophyFrostTroll", g.Pins);
            g.Do("spawn chest -40 -40 OnionSeeds", "spawn pickable Pickable_Thistle Thistle 25 -25", "wait 0.5");
            Assert.Contains("OnionSeeds | -40 | -40", g.Pins);
            Assert.Contains("pickable_thistle | 25 | -25", g.Pins);
            // The five-second wait gives the later scans time to drop the picked thistle and the
            // killed troll.
            g.Do("pick 10 12", "kill 50 20", "wait 5");
            Assert.DoesNotContain("pickable_thistle | 10 | 12", g.Pins);
            Assert.DoesNotContain("Troll", g.Pins);
        }

        [Fact]
        public void J8_QuickFindPinsNaturalObjectsChestsAndCreaturesNearby()
        {
            using var g = new TestGame(World);
            g.Do("wait 1", "key Quote", "click Quick Find", "wait 0.1", "click Thistle", "wait 0.1", "click Troll", "wait 0.1");
            Assert.Equal(new[] { "Haldor", "Haldor", "Haldor", "Thistle", "Troll" }, PanelJobTests.PinLabels(g));
            Assert.Contains("Thistle | 10 | 12 | Thistle", g.Pins);
            Assert.Contains("Troll | 50 | 20 | TrophyFrostTroll", g.Pins);
            g.Do("click Onion Seeds", "wait 0.1");
            Assert.DoesNotContain("Onion Seeds", g.Pins);   // one scan has seen it so far
            g.Do("wait 4");
            // Only the chest at (20, 20) is pinned; the built chest at (5, 5) is not.
            Assert.Contains("Onion Seeds | 20 | 20 | - | saved off | checked off", g.Pins);
            Assert.DoesNotContain("Onion Seeds | 5 | 5", g.Pins);
            g.Do("take 20 20", "wait 3");
            Assert.Contains("Onion Seeds | 20 | 20 | - | saved off | checked on", g.Pins);
            // Clicking a Quick Find entry a second time removes its pins.
            g.Do("click Thistle", "wait 0.1");
            Assert.DoesNotContain("Thistle", g.Pins);
        }

        [Fact]
        public void J9_LeviathansAndBeeNestsArePinned()
        {
            using var g = new TestGame(World);
            g.Do("wait 3", "spawn leviathan 200 -300", "spawn object BeeNest 35 -20", "spawn object BeeNest 80 80 450", "wait 5");
            Assert.Contains("Leviathan | 200 | -300", g.Pins);
            Assert.Contains("Bee Nest | 35 | -20", g.Pins);
            Assert.DoesNotContain("Bee Nest | 80", g.Pins);
        }

        [Fact]
        public void J10_ATraderSeenAtOneCandidateRemovesTheOthers()
        {
            using var g = new TestGame(World);
            // A Haldor at (5000, 5000) is near none of the three candidates, so it is only logged
            // and all three pins stay.
            g.Do("wait 3", "spawn object Haldor 5000 5000", "wait 5");
            Assert.Contains("Ignoring 'Vendor_BlackForest' match at (5000.00, 0.00, 5000.00)", g.Log);
            Assert.Equal(3, PanelJobTests.PinLabels(g).Length);
            // A Haldor two units from the candidate at (300, -200) leaves that one pin and removes
            // the other two.
            g.Do("spawn object Haldor 302 -198", "wait 5", "key Quote", "click APPLY");
            Assert.Equal(new[] { "Haldor" }, PanelJobTests.PinLabels(g));
            Assert.Contains("Haldor | 300 | -200", g.Pins);
        }
    }
}
