/*
 * Defines a fixed catalog of quick-search entries for plants, ores, chest loot, animals and
 * enemies. Each entry has a display name, a category, tokens that Matches tests as
 * case-insensitive substrings of an object name, an optional icon prefab, and flags marking
 * creatures and chest loot. Entries are matched independently, so one object name can satisfy
 * several entries.
 */
using System;
using System.Collections.Generic;

namespace LocationFinder.Core
{
    public class QuickEntry
    {
        public string   Id;
        public string   Name;
        public string   Category;
        public string[] Tokens;     // case-insensitive substrings matched against object names
        public string   Icon;       // item prefab name; null = no icon
        public bool     Creature;
        public bool     Chest;
        /// <summary>
        /// Returns the same instance so it can be chained inside the list initializer, as the Onion
        /// Seeds entry does.
        /// </summary>
        public QuickEntry AsChest() { Chest = true; return this; }

        public QuickEntry(string category, string name, bool creature, string icon, params string[] tokens)
        {
            Category = category;
            Name = name;
            Creature = creature;
            Icon = icon;
            Tokens = tokens;
            // Example: category "Chest loot" and name "Onion Seeds" give "Chest_loot_Onion_Seeds".
            // Ids stay distinct only while category and name pairs do, and a space and an
            // underscore produce the same Id.
            Id = (category + "_" + name).Replace(' ', '_');
        }

        /// <summary>
        /// Returns true on the first token found anywhere in objectName, ignoring case, and false
        /// when no token is found, including for an entry with no tokens. objectName must not be
        /// null, since IndexOf is called on it. An empty token would match every name.
        /// </summary>
        public bool Matches(string objectName)
        {
            foreach (string t in Tokens)
                if (objectName.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }
    }

    public static class QuickFindData
    {
        /// <summary>
        /// Tokens are plain substrings, so broad ones reach beyond the named thing: "troll" matches
        /// any name containing troll. A name such as "Pickable_Mushroom_JotunPuffs" would match
        /// both the Mushrooms and the Jotun Puffs entries. Creature entries pass a null icon. The
        /// Tin entry lists two tokens, and either one is enough for a match.
        /// </summary>
        public static readonly List<QuickEntry> Entries = new List<QuickEntry>
        {
            new QuickEntry("Plants",    "Dandelion",             false, "Dandelion",     "dandelion"),
            new QuickEntry("Plants",    "Mushrooms",             false, "Mushroom",      "pickable_mushroom"),
            new QuickEntry("Plants",    "Blueberries",           false, "Blueberries",   "blueberry"),
            new QuickEntry("Plants",    "Raspberries",           false, "Raspberry",     "raspberry"),
            new QuickEntry("Plants",    "Cloudberries",          false, "Cloudberry",    "cloudberry"),
            new QuickEntry("Plants",    "Thistle",               false, "Thistle",       "thistle"),
            new QuickEntry("Plants",    "Wild Flax",             false, "Flax",          "pickable_flax"),
            new QuickEntry("Plants",    "Wild Barley",           false, "Barley",        "pickable_barley"),
            new QuickEntry("Plants",    "Carrot Seeds",          false, "CarrotSeeds",   "seedcarrot"),
            new QuickEntry("Plants",    "Turnip Seeds",          false, "TurnipSeeds",   "seedturnip"),
            new QuickEntry("Plants",    "Jotun Puffs",           false, "MushroomJotunPuffs", "jotunpuffs"),
            new QuickEntry("Plants",    "Magecap",               false, "MushroomMagecap", "magecap"),
            new QuickEntry("Plants",    "Flint",                 false, "Flint",         "pickable_flint"),
            new QuickEntry("Plants",    "Bee Nest",              false, "Honey",         "beenest"),
            new QuickEntry("Chest loot", "Onion Seeds",          false, "Onion",         "OnionSeeds").AsChest(),
            new QuickEntry("Ores",      "Copper",                false, "CopperOre",   "copper"),
            new QuickEntry("Ores",      "Tin",                   false, "TinOre",      "minerock_tin", "_tin"),
            new QuickEntry("Ores",      "Iron (scrap piles)",    false, "IronScrap",   "mudpile"),
            new QuickEntry("Ores",      "Silver",                false, "SilverOre",   "silver"),
            new QuickEntry("Ores",      "Obsidian",              false, "Obsidian",    "obsidian"),
            new QuickEntry("Ores",      "Flametal",              false, "FlametalOreNew", "flametal"),
            new QuickEntry("Animals",   "Boar",                  true,  null, "boar"),
            new QuickEntry("Animals",   "Deer",                  true,  null, "deer"),
            new QuickEntry("Animals",   "Wolf",                  true,  null, "wolf"),
            new QuickEntry("Animals",   "Lox",                   true,  null, "lox"),
            new QuickEntry("Animals",   "Hare",                  true,  null, "hare"),
            new QuickEntry("Animals",   "Serpent",               true,  null, "serpent"),
            new QuickEntry("Enemies",   "Neck",                  true,  null, "neck"),
            new QuickEntry("Enemies",   "Greydwarf",             true,  null, "greydwarf"),
            new QuickEntry("Enemies",   "Troll",                 true,  null, "troll"),
            new QuickEntry("Enemies",   "Skeleton",              true,  null, "skeleton"),
            new QuickEntry("Enemies",   "Draugr",                true,  null, "draugr"),
            new QuickEntry("Enemies",   "Blob",                  true,  null, "blob"),
            new QuickEntry("Enemies",   "Leech",                 true,  null, "leech"),
            new QuickEntry("Enemies",   "Abomination",           true,  null, "abomination"),
            new QuickEntry("Enemies",   "Surtling",              true,  null, "surtling"),
            new QuickEntry("Enemies",   "Wraith",                true,  null, "wraith"),
            new QuickEntry("Enemies",   "Fenring",               true,  null, "fenring"),
            new QuickEntry("Enemies",   "Goblin",                true,  null, "goblin"),
            new QuickEntry("Enemies",   "Deathsquito",           true,  null, "deathsquito"),
            new QuickEntry("Enemies",   "Seeker",                true,  null, "seeker"),
            new QuickEntry("Enemies",   "Gjall",                 true,  null, "gjall"),
            new QuickEntry("Enemies",   "Tick",                  true,  null, "tick"),
            new QuickEntry("Enemies",   "Dvergr",                true,  null, "dverger"),
        };
    }
}
