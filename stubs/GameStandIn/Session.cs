// Stand-in for the host's part: loads plug-ins as BepInEx does, builds a world from a text file
// as the game does, and runs the player's commands (keys, mouse, clicks, typing, map clicks,
// spawning, picking, looting, killing, writing the map, leaving, loading and quitting).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public class Session
    {
        private readonly GameObject _manager = new GameObject("BepInEx_Manager");
        private ZoneSystem _zones;
        private bool _client;

        /// <summary>Runs frames for the given seconds; simulated time unless the host sets real time.</summary>
        public Action<float> Wait = seconds => { for (float t = 0f; t < seconds - 1e-4f; t += 1f / 30f) Engine.Frame(1f / 30f); };
        public bool Quit { get; private set; }

        /// <summary>
        /// Only .dll files directly in the folder are loaded; BepInEx also searches the plugins
        /// folder's subfolders.
        /// </summary>
        public static IEnumerable<Assembly> PluginsIn(string dir)
            => Directory.Exists(dir) ? Directory.GetFiles(dir, "*.dll").Select(Assembly.LoadFrom) : Enumerable.Empty<Assembly>();

        /// <summary>Adds each BaseUnityPlugin with [BepInPlugin] to the manager object, so it wakes.</summary>
        public void LoadPlugins(IEnumerable<Assembly> assemblies)
        {
            var add = typeof(GameObject).GetMethod(nameof(GameObject.AddComponent));
            // Plug-ins wake in assembly and type order, and BepInProcess, dependency attributes
            // and duplicate GUIDs are not checked. BepInEx's chainloader instead sorts by
            // dependencies and skips plug-ins meant for another process.
            foreach (var asm in assemblies)
                foreach (var t in asm.GetTypes())
                    if (typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                        add.MakeGenericMethod(t).Invoke(_manager, null);
            foreach (var m in HarmonyLib.Harmony.GetAllPatchedMethods())
            {
                var info = HarmonyLib.Harmony.GetPatchInfo(m);
                var kinds = new[] { (info.Prefixes.Count, "prefix"), (info.Postfixes.Count, "postfix"), (info.Finalizers.Count, "finalizer") }.Where(k => k.Item1 > 0).Select(k => k.Item2);
                Engine.Print($"[Info   :  HarmonyX] Patched {m.DeclaringType.Name}.{m.Name} ({string.Join(", ", kinds)})");
            }
        }

        public void LoadWorld(string path)
        {
            var lines = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToList();
            var head = lines[0].Split(' ');
            var mode = lines[1].Split(' ');
            _client = mode[0] == "client";

            var db = new GameObject("_GameMain");
            var objectDb = db.AddComponent<ObjectDB>();
            db.AddComponent<ZNetScene>();
            new GameObject("Hud").AddComponent<Hud>();
            var net = new GameObject("ZNet").AddComponent<ZNet>();
            net.m_worldName = head[1];
            net.m_worldUid = long.Parse(head[2], CultureInfo.InvariantCulture);
            net.m_isServer = !_client;
            ZRoutedRpc.instance = new ZRoutedRpc(!_client, mode.Length > 1 ? mode[1] : null);
            _zones = new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
            new GameObject("Minimap").AddComponent<Minimap>();
            new GameObject("Chat").AddComponent<Chat>();
            new GameObject("Menu").AddComponent<Menu>();
            new GameObject("Console").AddComponent<Console>();
            new GameObject("InventoryGui").AddComponent<InventoryGui>();
            new GameObject("TextInput").AddComponent<TextInput>();
            new GameObject("GameCamera").AddComponent<GameCamera>();
            foreach (var line in lines.Skip(2)) Spawn(line);
            Engine.Print($"World '{net.m_worldName}' ({net.m_worldUid}) loaded as {mode[0]}.");
        }

        private static Vector3 Pos(string[] w, int i)
            => new Vector3(F(w[i]), w.Length > i + 2 && float.TryParse(w[i + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) ? y : 0f, F(w[i + 1]));

        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static GameObject Networked(string name, Vector3 pos)
        {
            var go = new GameObject(name + "(Clone)");
            go.transform.position = pos;
            go.AddComponent<ZNetView>().SetZDO(new ZDO());
            return go;
        }

        /// <summary>An item prefab with an icon, in ObjectDB and ZNetScene, made the first time a world names it.</summary>
        private static GameObject Item(string name)
        {
            var found = ObjectDB.instance.GetItemPrefab(name);
            if (found != null) return found;
            var go = Engine.Prefab(name);
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_dropPrefab = go;
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            drop.m_itemData.m_shared.m_icons = new[] { new Sprite { name = name, texture = new Texture2D(64, 64), textureRect = new Rect(0, 0, 64, 64) } };
            ObjectDB.instance.m_items.Add(go);
            ZNetScene.instance.m_prefabs.Add(go);
            return go;
        }

        /// <summary>Creates one object from a world-file line, as the game loads it.</summary>
        public void Spawn(string line)
        {
            var w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (w[0])
            {
                case "player":
                    var player = new GameObject("Player(Clone)");
                    player.transform.position = Pos(w, 1);
                    player.AddComponent<Player>();
                    break;
                case "location":
                    if (_client) { Engine.Print("A client's zone system has no location instances: " + line); break; }
                    _zones.AddLocationInstance(w[1], Pos(w, 2));
                    break;
                case "proxy":
                    Networked("LocationProxy", Pos(w, 2)).GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_location, _zones.GetLocation(w[1]).m_hash);
                    break;
                case "locobj":
                    Networked(w[1], Pos(w, 2)).AddComponent<Location>();
                    break;
                case "object":
                    Networked(w[1], Pos(w, 2));
                    break;
                case "item":
                    Item(w[1]);
                    Networked(w[1], Pos(w, 2)).AddComponent<ItemDrop>();
                    break;
                case "piece":
                    Networked(w[1], Pos(w, 2)).AddComponent<Piece>().m_creator = 1L;
                    break;
                case "chest":
                    bool built = w.Contains("built");
                    var chest = Networked(built ? "piece_chest_wood" : "TreasureChest_meadows", Pos(w, 1));
                    if (built) chest.AddComponent<Piece>().m_creator = 1L;
                    var inv = new Inventory("chest", null, 4, 2);
                    foreach (var item in w[3].Split(',').Select(Item))
                        inv.GetAllItems().Add(new ItemDrop.ItemData { m_dropPrefab = item, m_shared = item.GetComponent<ItemDrop>().m_itemData.m_shared });
                    var saved = new ZPackage();
                    inv.Save(saved);
                    var zdo = chest.GetComponent<ZNetView>().GetZDO();
                    zdo.Set(ZDOVars.s_items, saved.GetArray());
                    zdo.Set(ZDOVars.s_addedDefaultItems, true);
                    chest.AddComponent<Container>();
                    break;
                case "pickable":
                    var template = ZNetScene.instance.GetPrefab(w[1]);
                    if (template == null)
                    {
                        template = Engine.Prefab(w[1]);
                        template.AddComponent<Pickable>().m_itemPrefab = Item(w[2]);
                        ZNetScene.instance.m_prefabs.Add(template);
                    }
                    var pickable = Networked(w[1], Pos(w, 3));
                    pickable.AddComponent<Pickable>().m_itemPrefab = Item(w[2]);
                    break;
                case "creature":
                    var creature = Networked(w[1], Pos(w, 2));
                    var trophy = w.Skip(4).FirstOrDefault(s => s.StartsWith("Trophy"));
                    if (trophy != null) creature.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = Item(trophy) });
                    var character = creature.AddComponent<Humanoid>();
                    character.m_dead = w.Contains("dead");
                    character.m_tamed = w.Contains("tamed");
                    break;
                case "leviathan":
                    Networked("Leviathan", Pos(w, 1)).AddComponent<Leviathan>();
                    break;
                case "maptable":
                    Networked("piece_cartographytable", Pos(w, 1)).AddComponent<MapTable>();
                    break;
                default:
                    Engine.Print("Unknown world line: " + line);
                    break;
            }
        }

        private static T Nearest<T>(string[] w) where T : Component
        {
            var at = new Vector3(F(w[1]), 0f, F(w[2]));
            return Object.FindObjectsOfType<T>()
                .Where(c => !(c is Player))
                .OrderBy(c => new Vector2(c.transform.position.x - at.x, c.transform.position.z - at.z).sqrMagnitude)
                .FirstOrDefault();
        }

        /// <summary>Destroys the world's objects as logging out does; the plug-ins stay.</summary>
        public void Leave()
        {
            foreach (var go in Engine.Scene) if (go != _manager) Engine.Destroy(go);
            Engine.Print("Left the world.");
        }

        /// <summary>Runs one command and returns what it prints.</summary>
        public string Run(string command)
        {
            var w = command.Trim().Split(new[] { ' ' }, 2);
            string arg = w.Length > 1 ? w[1].Trim() : "";
            string[] words = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string output = "";
            switch (w[0])
            {
                case "key": Engine.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), arg, true)); break;
                case "mouse": Engine.MoveMouse(F(words[1]), F(words[2])); break;
                case "click": Engine.QueueClick(arg); break;
                case "type": Engine.QueueTyping(arg); break;
                case "rightclick":
                    Minimap.instance.m_pointerWorldPos = new Vector3(F(words[1]), 0f, F(words[2]));
                    Minimap.instance.m_rightClickQueued = true;
                    break;
                case "wait": Wait(F(arg)); break;
                case "screen": output = ScreenText(); break;
                case "pins": output = PinsText(); break;
                case "spawn": Spawn(arg); break;
                case "pick": Nearest<Pickable>(words)?.Interact(Player.m_localPlayer, false, false); break;
                case "take": Nearest<Container>(words)?.TakeAll(); break;
                case "kill": var victim = Nearest<Character>(words); if (victim != null) Engine.Destroy(victim.gameObject); break;
                case "write":
                    foreach (var table in Object.FindObjectsOfType<MapTable>()) table.OnWrite();
                    break;
                case "leave": Leave(); break;
                case "load": LoadWorld(arg); break;
                case "quit":
                    Application.RaiseQuitting();
                    Leave();
                    Engine.Destroy(_manager);
                    Quit = true;
                    break;
                case "": break;
                default: output = "Unknown command: " + command; break;
            }
            // Let the queued input reach the game in the next frame.
            if (w[0] != "wait" && w[0] != "quit" && w[0] != "screen" && w[0] != "pins") Engine.Frame(1f / 30f);
            if (output.Length > 0) Engine.Print(output);
            return output;
        }

        public string ScreenText()
        {
            var p = Player.m_localPlayer;
            var sb = new StringBuilder();
            sb.Append(p != null ? $"game: player ({p.transform.position.x:0.#}, {p.transform.position.z:0.#}) yaw {p.LookYaw:0.#}, attacks {p.m_attacks}" : "game: no player")
              .Append($" | map {Minimap.instance?.m_mode} | menu {On(Menu.IsVisible())} | console {On(Console.IsVisible())}")
              .Append($" | chat {On(Chat.instance != null && Chat.instance.m_focused)} | inventory {On(InventoryGui.IsVisible())} | cursor {Cursor.lockState}\n");
            foreach (var line in Engine.ScreenLines) sb.Append(line).Append('\n');
            return sb.ToString().TrimEnd('\n');
        }

        private static string On(bool b) => b ? "on" : "off";

        public string PinsText()
        {
            var pins = Minimap.instance?.m_pins ?? new List<Minimap.PinData>();
            var sb = new StringBuilder($"{pins.Count} pin(s) on the map");
            foreach (var p in pins)
                sb.Append($"\n{p.m_name} | {p.m_pos.x:0.#} | {p.m_pos.z:0.#} | {(p.m_icon != null ? p.m_icon.name : "-")} | saved {On(p.m_save)} | checked {On(p.m_checked)}");
            return sb.ToString();
        }
    }
}
