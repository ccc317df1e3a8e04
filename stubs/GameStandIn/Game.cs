// Stand-in for the game's own classes that the plug-in calls (global namespace, as in the game).
// Each method that a plug-in patch targets has a small real body whose effect shows in `screen`
// or `pins` when the patch skips it; NoInlining keeps every call going through the patch.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using StandIn;
using UnityEngine;
using NI = System.Runtime.CompilerServices.MethodImplAttribute;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public class ZoneLocation
    {
        public string m_prefabName;
        public int m_hash;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    /// <summary>
    /// Instances are keyed by the order they were added, as (0,0), (1,0) and so on, not by the zone
    /// their position falls in as in the game.
    /// </summary>
    private Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    private Dictionary<int, ZoneLocation> m_locationsByHash = new Dictionary<int, ZoneLocation>();
    public bool m_started;

    [NI(MethodImplOptions.NoInlining)] private void Awake() => instance = this;
    [NI(MethodImplOptions.NoInlining)] private void Start() => m_started = true;
    [NI(MethodImplOptions.NoInlining)] private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The location type of this prefab name, as every game install knows it.</summary>
    public ZoneLocation GetLocation(string prefab)
    {
        int hash = ZDOVars.Hash(prefab);
        // An unknown prefab name gets a new entry here, so this never returns null; the game's
        // lookup returns null for a name that is not among its locations.
        if (!m_locationsByHash.TryGetValue(hash, out var loc))
            m_locationsByHash[hash] = loc = new ZoneLocation { m_prefabName = prefab, m_hash = hash };
        return loc;
    }

    /// <summary>A generated location: only a world generated here (local or server) has these.</summary>
    public void AddLocationInstance(string prefab, Vector3 pos)
        => m_locationInstances[new Vector2i(m_locationInstances.Count, 0)] = new LocationInstance { m_location = GetLocation(prefab), m_position = pos };
}

public class Location : MonoBehaviour { }

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }
    public enum MapMode { None, Small, Large }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Sprite m_icon;
    }

    public readonly List<PinData> m_pins = new List<PinData>();
    public MapMode m_mode = MapMode.Small;
    public Vector3 m_pointerWorldPos;
    public bool m_rightClickQueued, m_dragging;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, string author = null)
    {
        // The pin gets no icon, so m_icon stays null and PinsText shows '-', and the author
        // argument is ignored; the game's AddPin sets the icon for the pin type.
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    [NI(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.M)) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        UpdateMap();
        m_rightClickQueued = false; // a click is input of one frame, whether or not UpdateMap ran
    }

    [NI(MethodImplOptions.NoInlining)] public void SetMapMode(MapMode mode) => m_mode = mode;

    /// <summary>Hands a queued map click on to its handler.</summary>
    [NI(MethodImplOptions.NoInlining)]
    private void UpdateMap()
    {
        if (m_rightClickQueued) OnMapRightClick();
    }

    [NI(MethodImplOptions.NoInlining)] private void OnMapLeftDown() => m_dragging = true;
    [NI(MethodImplOptions.NoInlining)] private void OnMapLeftUp() => m_dragging = false;
    [NI(MethodImplOptions.NoInlining)] private void OnMapDblClick() => AddPin(m_pointerWorldPos, PinType.Icon0, "", true, false);
    [NI(MethodImplOptions.NoInlining)] private void OnMapLeftClick() { var p = ClosestPin(); if (p != null) p.m_checked = !p.m_checked; }
    [NI(MethodImplOptions.NoInlining)] private void OnMapMiddleClick() => AddPin(m_pointerWorldPos, PinType.Ping, "", false, false);

    /// <summary>Removes the pin nearest the pointer, as a right-click on the map does.</summary>
    [NI(MethodImplOptions.NoInlining)]
    private void OnMapRightClick() { var p = ClosestPin(); if (p != null) RemovePin(p); }

    /// <summary>
    /// Any distance counts here, so a right-click anywhere removes the nearest pin if there is one;
    /// the game only takes a pin within a radius of the pointer.
    /// </summary>
    private PinData ClosestPin()
    {
        PinData best = null;
        foreach (var p in m_pins)
            if (best == null || Vector3.Distance(p.m_pos, m_pointerWorldPos) < Vector3.Distance(best.m_pos, m_pointerWorldPos)) best = p;
        return best;
    }
}

public class MapTable : MonoBehaviour
{
    /// <summary>Records the map's saved pins onto the table, and prints them.</summary>
    [NI(MethodImplOptions.NoInlining)]
    public bool OnWrite()
    {
        m_recorded.Clear();
        foreach (var p in Minimap.instance.m_pins) if (p.m_save) m_recorded.Add(p);
        var names = new List<string>();
        foreach (var p in m_recorded) names.Add($"{p.m_name} ({p.m_pos.x:0}, {p.m_pos.z:0})");
        Engine.Print($"Map table recorded {m_recorded.Count} pin(s): {string.Join(", ", names)}");
        return true;
    }
    public readonly List<Minimap.PinData> m_recorded = new List<Minimap.PinData>();
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    [NI(MethodImplOptions.NoInlining)] private void Awake() => instance = this;
}

public class Terminal : MonoBehaviour
{
    public bool m_visible;
    /// <summary>F5 opens and closes the console.</summary>
    [NI(MethodImplOptions.NoInlining)]
    protected void Update() { if (this is Console && Input.GetKeyDown(KeyCode.F5)) m_visible = !m_visible; }
}

public class Console : Terminal
{
    public static Console instance;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Chat : Terminal
{
    public static Chat instance;
    public bool m_focused;
    private void Awake() => instance = this;
    /// <summary>Enter gives the chat input the focus, and takes it back.</summary>
    [NI(MethodImplOptions.NoInlining)]
    private new void Update() { if (Input.GetKeyDown(KeyCode.Return)) m_focused = !m_focused; }
    [NI(MethodImplOptions.NoInlining)] public bool HasFocus() => m_focused;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;
    private void Awake() => instance = this;
    /// <summary>Escape opens and closes the game menu.</summary>
    [NI(MethodImplOptions.NoInlining)]
    private void Update() { if (Input.GetKeyDown(KeyCode.Escape)) m_visible = !m_visible; }
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;
    private void Awake() => instance = this;
    /// <summary>Tab opens and closes the inventory.</summary>
    private void Update() { if (Input.GetKeyDown(KeyCode.Tab)) m_visible = !m_visible; }
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() => instance = this;
    private void LateUpdate() { UpdateCamera(Time.deltaTime); UpdateMouseCapture(); }

    /// <summary>Mouse movement turns the local player's look yaw.</summary>
    [NI(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        var p = Player.m_localPlayer;
        if (p != null) p.m_lookYaw *= Quaternion.Euler(0f, Input.GetAxis("Mouse X"), 0f);
    }

    /// <summary>A click captures the mouse.</summary>
    [NI(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture() { if (Input.GetKeyDown(KeyCode.Mouse0)) Cursor.lockState = CursorLockMode.Locked; }
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public bool m_dead, m_tamed;
    protected virtual void Awake() => s_characters.Add(this);
    protected virtual void OnDestroy() => s_characters.Remove(this);
    public static List<Character> GetAllCharacters() => s_characters;
    public bool IsPlayer() => this is Player;
    public bool IsDead() => m_dead;
    public bool IsTamed() => m_tamed;
}

public class Humanoid : Character
{
    public int m_attacks;
    public float m_equipmentTime;
    [NI(MethodImplOptions.NoInlining)] public bool StartAttack(Character target, bool secondaryAttack) { m_attacks++; return true; }
    [NI(MethodImplOptions.NoInlining)] protected void UpdateEquipment(float dt) => m_equipmentTime += dt;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    internal Quaternion m_lookYaw = Quaternion.identity;
    internal float m_lookPitch;
    private Vector3 m_moveDir;

    public float LookYaw => (m_lookYaw.Yaw % 360f + 360f) % 360f;

    protected override void Awake() { base.Awake(); m_localPlayer = this; }
    protected override void OnDestroy() { base.OnDestroy(); if (m_localPlayer == this) m_localPlayer = null; }

    /// <summary>W steps forward (north); a click attacks.</summary>
    [NI(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (TakeInput() && Input.GetKeyDown(KeyCode.W)) m_moveDir = new Vector3(0f, 0f, 1f);
        if (TakeInput() && Input.GetKeyDown(KeyCode.Mouse0)) StartAttack(null, false);
        UpdateEquipment(Time.deltaTime);
    }

    [NI(MethodImplOptions.NoInlining)]
    private void FixedUpdate() { transform.position += m_moveDir; m_moveDir = Vector3.zero; }

    /// <summary>
    /// Here a missing Chat throws and an open TextInput does not block input, both unlike the
    /// game's TakeInput.
    /// </summary>
    [NI(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !Chat.instance.HasFocus() && !Menu.IsVisible() && !Console.IsVisible() && !InventoryGui.IsVisible();
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop { public GameObject m_prefab; }
    public List<Drop> m_drops = new List<Drop>();
}

public class Leviathan : MonoBehaviour
{
    public ZNetView m_nview;
    [NI(MethodImplOptions.NoInlining)] private void Awake() => m_nview = GetComponent<ZNetView>();
}

public class Piece : MonoBehaviour
{
    public long m_creator;
    public bool IsPlacedByPlayer() => m_creator != 0L;
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    private bool m_picked;
    private ZNetView m_nview;

    [NI(MethodImplOptions.NoInlining)] private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Picks it: the item is taken and the pickable shows as picked.</summary>
    [NI(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        // The picked state lives in this field, not in the ZDO as in the game, so it is lost when
        // the object is destroyed and spawned again.
        if (m_picked) return false;
        m_picked = true;
        Engine.Print($"Picked {m_itemPrefab?.name} from {name}.");
        return true;
    }
}

public class Container : MonoBehaviour
{
    private int m_width = 4, m_height = 2;
    private Inventory m_inventory;
    private ZNetView m_nview;

    /// <summary>Loads its contents from what its ZDO saved.</summary>
    [NI(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(name, null, m_width, m_height);
        byte[] data = m_nview?.GetZDO()?.GetByteArray(ZDOVars.s_items, null);
        if (data != null) m_inventory.Load(new ZPackage(data));
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Empties the chest and saves it, as looting it does.</summary>
    public void TakeAll()
    {
        // Items are discarded, not moved into a player's inventory as the game's TakeAll does for
        // the Humanoid it is given.
        m_inventory.GetAllItems().Clear();
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public string m_name;
    public int m_width, m_height;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>
    /// Only a version, the count and each item's prefab name and stack are written. The game's
    /// format also carries fields such as durability, grid position, equipped state and quality, so
    /// neither can read the other's data.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        pkg.Write(m_inventory.Count);
        foreach (var it in m_inventory) { pkg.Write(it.m_dropPrefab.name); pkg.Write(it.m_stack); }
    }

    /// <summary>Reads what Save wrote; each item is looked up in ObjectDB by its prefab name.</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        pkg.ReadInt();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string prefab = pkg.ReadString();
            int stack = pkg.ReadInt();
            var drop = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            if (drop != null) m_inventory.Add(new ItemDrop.ItemData { m_dropPrefab = drop.gameObject, m_shared = drop.m_itemData.m_shared, m_stack = stack });
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    public class SharedData
    {
        public string m_name;
        public Sprite[] m_icons = new Sprite[0];
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
    }

    public ItemData m_itemData = new ItemData();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name)
    {
        foreach (var go in m_items) if (go.name == name) return go;
        return null;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private void Awake() => instance = this;
    public GameObject GetPrefab(string name)
    {
        foreach (var go in m_prefabs) if (go.name == name) return go;
        return null;
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
    public void SetZDO(ZDO zdo) => m_zdo = zdo;
}

public class ZDO
{
    private static long s_nextId;
    public long m_uid = ++s_nextId;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    public void Set(int hash, object value) => m_values[hash] = value;
    public int GetInt(int hash, int defaultValue = 0) => m_values.TryGetValue(hash, out var v) && v is int i ? i : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_values.TryGetValue(hash, out var v) && v is bool b ? b : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_values.TryGetValue(hash, out var v) && v is byte[] a ? a : defaultValue;
}

public static class ZDOVars
{
    public static readonly int s_location = Hash("location");
    public static readonly int s_items = Hash("items");
    public static readonly int s_addedDefaultItems = Hash("addedDefaultItems");

    /// <summary>A string hash that is the same in every process (unlike string.GetHashCode).</summary>
    public static int Hash(string s)
    {
        unchecked
        {
            // This is not the game's GetStableHashCode, so the hashes here, for location types and
            // ZDO keys, differ from the game's values for the same string.
            int h = 5381;
            foreach (char c in s) h = h * 33 ^ c;
            return h;
        }
    }
}
