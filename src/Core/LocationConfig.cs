/*
 * Holds the built-in location categories, a second list of categories the user defines, and the
 * text-file persistence for both. Each built-in category maps a display name to one or more prefab
 * names. User categories are read from a hand-edited custom file by LoadUserCategories.
 * SaveChecked and LoadChecked round-trip the checked state of every category through a separate
 * checklist file in the BepInEx config folder, which also stores the prefab list of each user
 * category. Both files are matched to categories by exact name, so calling LoadUserCategories
 * before LoadChecked means checklist lines only restore states on user categories that already
 * exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace LocationFinder.Core
{
    public static class LocationConfig
    {
        /// <summary>
        /// Built-in categories in display order. The name is the key LoadChecked uses to restore a
        /// saved state, so renaming an entry drops whatever state was saved under the old name. The
        /// boolean is the same constructor argument that LoadChecked and LoadUserCategories fill
        /// with a checked flag; here only the first three entries pass true. One category can list
        /// several prefabs, for example "Burial Chamber" covers Crypt2, Crypt3 and Crypt4.
        /// </summary>
        public static readonly List<LocationCategory> Categories = new List<LocationCategory>
        {
            new LocationCategory("Haldor", true, "Vendor_BlackForest"),
            new LocationCategory("Hildir", true, "Hildir_camp"),
            new LocationCategory("Bog Witch", true, "BogWitch_Camp"),
            new LocationCategory("Eikthyr Altar", false, "Eikthyrnir"),
            new LocationCategory("Elder Altar", false, "GDKing"),
            new LocationCategory("Bonemass Altar", false, "Bonemass"),
            new LocationCategory("Moder Altar", false, "Dragonqueen"),
            new LocationCategory("Yagluth Altar", false, "GoblinKing"),
            new LocationCategory("Queen Altar", false, "Mistlands_DvergrBossEntrance1"),
            new LocationCategory("Fader Altar", false, "FaderLocation"),
            new LocationCategory("Hildir Quest", false, "Hildir_plainsfortress", "Hildir_cave", "Hildir_crypt"),
            new LocationCategory("Dyrnwyn Piece", false, "PlaceofMystery1", "PlaceofMystery2", "PlaceofMystery3"),
            new LocationCategory("Burial Chamber", false, "Crypt2", "Crypt3", "Crypt4"),
            new LocationCategory("Sunken Crypt", false, "SunkenCrypt4"),
            new LocationCategory("Troll Cave", false, "TrollCave02"),
            new LocationCategory("Frost Cave", false, "MountainCave02"),
            new LocationCategory("Infested Mine", false, "Mistlands_DvergrTownEntrance1", "Mistlands_DvergrTownEntrance2"),
            new LocationCategory("Morgen Cave", false, "MorgenHole1", "MorgenHole2", "MorgenHole3"),
            new LocationCategory("Charred Fortress", false, "CharredFortress"),
            new LocationCategory("Fuling Village", false, "GoblinCamp2"),
            new LocationCategory("Draugr Village", false, "WoodVillage1", "WoodVillage2"),
            new LocationCategory("Dvergr Guard Tower", false, "Mistlands_GuardTower1_new", "Mistlands_GuardTower2_new", "Mistlands_GuardTower3_new", "Mistlands_GuardTower1_ruined_new", "Mistlands_GuardTower1_ruined_new2", "Mistlands_GuardTower3_ruined_new"),
            new LocationCategory("Forge of Potential", false, "AncientUpgradeStation"),
            new LocationCategory("Dvergr Excavation", false, "Mistlands_Excavation1", "Mistlands_Excavation2", "Mistlands_Excavation3"),
            new LocationCategory("Dvergr Harbour", false, "Mistlands_Harbour1"),
            new LocationCategory("Abandoned Cabin", false, "AbandonedLogCabin02", "AbandonedLogCabin03", "AbandonedLogCabin04"),
            new LocationCategory("Abandoned Outpost", false, "CharredTowerRuins1_dvergr"),
            new LocationCategory("Wood House", false, "WoodHouse1", "WoodHouse2", "WoodHouse3", "WoodHouse4", "WoodHouse5", "WoodHouse6", "WoodHouse7", "WoodHouse8", "WoodHouse9", "WoodHouse10", "WoodHouse11", "WoodHouse12", "WoodHouse13"),
            new LocationCategory("Dragon Egg Nest", false, "DrakeNest01"),
            new LocationCategory("Giant Remain", false, "Mistlands_Giant1", "Mistlands_Giant2"),
            new LocationCategory("Giant Scrap", false, "Mistlands_Swords1", "Mistlands_Swords2", "Mistlands_Swords3"),
            new LocationCategory("Lava Leviathan", false, "LeviathanLava"),
            new LocationCategory("Sulfur Arch", false, "SulfurArch"),
            new LocationCategory("Fire Hole", false, "FireHole"),
            new LocationCategory("Tar Pit", false, "TarPit1", "TarPit2", "TarPit3"),
            new LocationCategory("Volture Nest", false, "VoltureNest"),
            new LocationCategory("Greydwarf Nest", false, "Greydwarf_camp1"),
            new LocationCategory("Bear Cave", false, "BearCave"),
            new LocationCategory("Mountain Grave", false, "MountainGrave01"),
            new LocationCategory("Mountain Well", false, "MountainWell1"),
            new LocationCategory("Goblin Hut", false, "GoblinHut01", "GoblinHut02", "GoblinHut03"),
            new LocationCategory("Lumber Camp", false, "LumberCamp"),
            new LocationCategory("Infested Tree", false, "InfestedTree01"),
            new LocationCategory("Charred Stone Spawner", false, "CharredStone_Spawner"),
            new LocationCategory("Waymarker", false, "Waymarker01", "Waymarker02"),
            new LocationCategory("Stone Henge", false, "StoneHenge1", "StoneHenge2", "StoneHenge3", "StoneHenge4", "StoneHenge5", "StoneHenge6"),
            new LocationCategory("Stone Circle", false, "StoneCircle"),
            new LocationCategory("Fuling Tower", false, "StoneTower1", "StoneTower3"),
            new LocationCategory("Stone Tower Ruin", false, "StoneTowerRuins03", "StoneTowerRuins04", "StoneTowerRuins05", "StoneTowerRuins07", "StoneTowerRuins08", "StoneTowerRuins09", "StoneTowerRuins10", "StoneTowerRuins07_sunk", "StoneTowerRuins08_sunk", "StoneTowerRuins09_sunk", "StoneTowerRuins10_sunk"),
            new LocationCategory("Ruin", false, "Ruin1", "Ruin2", "Ruin3"),
            new LocationCategory("Combat Ruin", false, "CombatRuin01"),
            new LocationCategory("Swamp Ruin", false, "SwampRuin1", "SwampRuin2"),
            new LocationCategory("Swamp Hut", false, "SwampHut1", "SwampHut2", "SwampHut3", "SwampHut4", "SwampHut5", "SwampHut1_1", "SwampHut2_1"),
            new LocationCategory("Swamp Well", false, "SwampWell1"),
            new LocationCategory("Stone House", false, "StoneHouse3", "StoneHouse4"),
            new LocationCategory("Wood Farm", false, "WoodFarm1"),
            new LocationCategory("Ship Setting", false, "ShipSetting01", "ShipSetting02", "ShipSetting03"),
            new LocationCategory("Grave", false, "Grave1"),
            new LocationCategory("The Hole", false, "TheHole01"),
            new LocationCategory("Dolmen", false, "Dolmen01", "Dolmen02", "Dolmen03"),
            new LocationCategory("Shipwreck", false, "ShipWreck01", "ShipWreck02", "ShipWreck03", "ShipWreck04"),
            new LocationCategory("Ashlands Ruin", false, "CharredRuins1", "CharredRuins2", "CharredRuins3", "CharredRuins4", "CharredTowerRuins1", "CharredTowerRuins2", "CharredTowerRuins3", "AshlandRuins", "FortressRuins"),
            new LocationCategory("Mistlands Structure", false, "Mistlands_Viaduct1", "Mistlands_Viaduct2", "Mistlands_RockSpire1", "Mistlands_RoadPost1", "Mistlands_StatueGroup1", "Mistlands_Statue1", "Mistlands_Statue2", "Mistlands_Lighthouse1_new"),
            new LocationCategory("Runestone", false, "Runestone_Boars", "Runestone_BlackForest", "Runestone_Draugr", "Runestone_Greydwarfs", "Runestone_Swamps", "Runestone_Mountains", "Runestone_Plains", "Runestone_Mistlands", "Runestone_Ashlands", "Runestone_Meadows", "Runestone_DeepNorth", "DrakeLorestone"),
            new LocationCategory("Big Rock Clearing", false, "BigRockClearing"),
            new LocationCategory("Start Temple", false, "StartTemple"),
            new LocationCategory("Kall Fimbulbringer Lair", false, "DN_Bossroom"),
            new LocationCategory("Gammeltroll Lair", false, "DN_gammeltrollFrac01", "DN_gammeltrollFrac02"),
            new LocationCategory("Deep North Village", false, "NorthVillage"),
            new LocationCategory("Deep North Hut", false, "DN_hut01"),
            new LocationCategory("Deep North Memorial", false, "NorthMemorialPlace"),
            new LocationCategory("Frozen Shipwreck", false, "FrozenShip01_DN", "FrozenShip02_DN", "FrozenShip03_DN", "ShipWreck01_DN", "ShipWreck02_DN"),
            new LocationCategory("Ice Pond", false, "IcePond1"),
            new LocationCategory("Unknown (MorkBorg)", false, "MorkBorg"),
        };

        /// <summary>
        /// Starts empty. LoadUserCategories fills it from the custom file, and LoadChecked adds to
        /// it from "[user]" checklist lines whose name is not yet in the list.
        /// </summary>
        public static readonly List<LocationCategory> UserCategories = new List<LocationCategory>();

        /// <summary>
        /// Checklist file holding checked states; LoadChecked reads it and SaveChecked rewrites it
        /// in full.
        /// </summary>
        private static string ConfigPath
        {
            get
            {
                return Path.Combine(Paths.ConfigPath, "TelmeRa.LocationFinder.checklist.txt");
            }
        }

        /// <summary>
        /// Writes one line per category, built-in first, then user. Built-in lines are "Name=True"
        /// or "Name=False" as bool formats them. User lines also carry their prefabs, e.g.
        /// "[user]My Spots=False|SomeLocation1,SomeLocation2", so a user category survives even
        /// after it leaves the custom file.
        /// </summary>
        public static void SaveChecked()
        {
            try
            {
                var lines = new List<string>();
                foreach (var cat in Categories)
                    lines.Add(string.Format("{0}={1}", cat.Name, cat.Checked));
                foreach (var cat in UserCategories)
                    lines.Add(string.Format("[user]{0}={1}|{2}", cat.Name, cat.Checked, string.Join(",", cat.Prefabs)));
                // WriteAllLines replaces the whole file, so states for names no longer in either
                // list are dropped.
                File.WriteAllLines(ConfigPath, lines);
            }
            catch (Exception ex)
            {
                // Failures are only logged, not thrown, so the caller carries on with its
                // in-memory states.
                LocationFinderPlugin.Log.LogWarning("[LocationFinder] Could not save checklist: " + ex.Message);
            }
        }

        public static void LoadChecked()
        {
            // With no checklist yet, every category keeps the state it was constructed with.
            if (!File.Exists(ConfigPath)) return;
            try
            {
                var lines = File.ReadAllLines(ConfigPath);
                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    // "[user]" lines are split at the first '=' and then at the first '|', so a
                    // name may not contain '=' but the prefab part may. Example: "[user]My
                    // Spots=True|A,B" gives name "My Spots", checked true and prefabs A and B.
                    if (line.StartsWith("[user]"))
                    {
                        var rest = line.Substring("[user]".Length);
                        var eq = rest.IndexOf('=');
                        if (eq < 0) continue;
                        var name = rest.Substring(0, eq);
                        var val = rest.Substring(eq + 1);
                        var bar = val.IndexOf('|');
                        if (bar < 0) continue;
                        bool chk;
                        // TryParse ignores case; a value that does not parse leaves chk false, so
                        // the category ends up unchecked.
                        bool.TryParse(val.Substring(0, bar), out chk);
                        var prefabs = val.Substring(bar + 1).Split(',');
                        // An existing user category of the same name only gets its checked state:
                        // its prefab list from the custom file is kept and the one stored here is
                        // ignored. Only names not yet present are added with the stored prefabs.
                        bool found = false;
                        foreach (var cat in UserCategories)
                        {
                            if (cat.Name == name) { cat.Checked = chk; found = true; break; }
                        }
                        if (!found)
                            UserCategories.Add(new LocationCategory(name, chk, prefabs));
                    }
                    else
                    {
                        // Built-in lines must split into exactly two parts, so a line with a
                        // second '=' or none is skipped. Names are trimmed and compared exactly,
                        // case included, and a line naming no built-in category changes nothing.
                        var parts = line.Split('=');
                        if (parts.Length != 2) continue;
                        bool chk;
                        bool.TryParse(parts[1].Trim(), out chk);
                        foreach (var cat in Categories)
                        {
                            if (cat.Name == parts[0].Trim()) { cat.Checked = chk; break; }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop, but lines handled before it keep their restored
                // states.
                LocationFinderPlugin.Log.LogWarning("[LocationFinder] Could not load checklist: " + ex.Message);
            }
        }

        /// <summary>
        /// Hand-edited file of custom categories, one "Name=Prefab1,Prefab2" per line.
        /// </summary>
        private static string UserConfigPath
        {
            get
            {
                return Path.Combine(Paths.ConfigPath, "TelmeRa.LocationFinder.custom.txt");
            }
        }

        public static void LoadUserCategories()
        {
            // On first run this writes a commented template and returns without adding categories.
            // The template holds only comment lines, so later loads also add none until the user
            // edits it.
            if (!File.Exists(UserConfigPath))
            {
                File.WriteAllText(UserConfigPath,
                    "# Location Finder - Custom Categories\n" +
                    "# Format: CategoryName=PrefabName1,PrefabName2\n" +
                    "# Example:\n" +
                    "# My Spots=SomeLocation1,SomeLocation2\n");
                return;
            }
            // Unlike the checklist methods this has no try/catch, so a read or write failure
            // reaches the caller.
            foreach (var line in File.ReadAllLines(UserConfigPath))
            {
                if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#")) continue;
                var parts = line.Split('=');
                // Exactly one '=' is required; a line whose name or prefab list contains '=' is
                // skipped.
                if (parts.Length != 2) continue;
                var name = parts[0].Trim();
                var projs = parts[1].Split(',');
                var list = new List<string>();
                // Prefabs are trimmed and empty items dropped: "My Spots = A, ,B" yields name "My
                // Spots" and prefabs A and B. A line with no prefab left is skipped.
                foreach (var p in projs)
                    if (!string.IsNullOrWhiteSpace(p)) list.Add(p.Trim());
                if (list.Count == 0) continue;
                // Categories from this file start unchecked; LoadChecked can restore their state
                // afterwards. Names are not checked against the list, so a name listed twice gives
                // two categories.
                UserCategories.Add(new LocationCategory(name, false, list.ToArray()));
            }
            // The count is the size of the whole list, including any user categories already
            // present before this call.
            LocationFinderPlugin.Log.LogInfo(string.Format("[LocationFinder] Loaded {0} custom categories.", UserCategories.Count));
        }
    }
}
