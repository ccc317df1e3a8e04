/*
 * Keeps a static registry of minimap pins, keyed by a kind prefix plus the rounded x and z of the
 * position, and fills it from world locations, text searches, storage chests, pickables,
 * creatures, bee nests and Quick Find entries. BeginInit starts coroutines that wait for
 * ZoneSystem and Minimap and build the location cache. The cache comes from the world's location
 * instance dictionary, a saved export or a server reply over routed RPC. The coroutines then pin
 * the checked categories and rescan loaded objects every few seconds while the local player
 * exists. A client with no location list runs in live mode and adds locations as they load near
 * the player. Shutdown resets most shared state and clears the init flag so BeginInit runs again
 * for the next world.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using LocationFinder.UI;
using UnityEngine;

namespace LocationFinder.Core
{
    /// <summary>
    /// Pins world locations, search hits and Quick Find results on the minimap.
    /// </summary>
    public static class WorldMapPinner
    {
        /// <summary>
        /// Every pin this class adds, keyed as kind prefix plus rounded x and z: "loc_", "search_",
        /// "chest_", "pickable_", "creature_", "leviathan_", "beehive_" or "qf_". The prefix is how
        /// ApplyCheckedCategories, SetQuickFind and the scans pick out their own pins to remove.
        /// The rounding lets a second sighting of the same object reuse its key, e.g. (12.4, y,
        /// -39.6) gives 12 and -40.
        /// </summary>
        private static readonly Dictionary<string, Minimap.PinData> _pins = new Dictionary<string, Minimap.PinData>();
        /// <summary>
        /// Prefab name and position of each known world location, one entry per instance, so a
        /// prefab usually appears many times. BuildLocationCache, TryImportWorldLocations and
        /// RPC_Locations replace the whole list. ScanLiveLocations appends to it.
        /// </summary>
        private static readonly List<(string prefab, Vector3 pos)> _locationCache = new List<(string, Vector3)>();

        // Exclusive locations — single instance, position unknown until found
        private static readonly HashSet<string> _exclusiveLocationPrefabs = new HashSet<string>
            { "Vendor_BlackForest", "Hildir_camp", "BogWitch_Camp" };
        /// <summary>
        /// Maps the name of a live object to the single-instance location prefab it marks.
        /// ScanLoadedBeehivesAndExclusives uses a sighting of that object to resolve where the
        /// location really is.
        /// </summary>
        private static readonly Dictionary<string, string> _exclusiveSpawnMarkers = new Dictionary<string, string>
            { { "Haldor", "Vendor_BlackForest" }, { "Hildir", "Hildir_camp" }, { "BogWitch", "BogWitch_Camp" } };
        /// <summary>
        /// Confirmed position per single-instance prefab. Once a prefab is here, pins of it farther
        /// than 5 m from this point are removed and are not added again.
        /// </summary>
        private static readonly Dictionary<string, Vector3> _resolvedExclusivePositions = new Dictionary<string, Vector3>();
        /// <summary>
        /// Set at the end of WaitForReady. ApplyCheckedCategories and SearchAndPin do nothing until
        /// it is true.
        /// </summary>
        private static bool _ready = false;

        // ── shutdown ──────────────────────────────────────────────────────────
        private static bool _shutdown = false;

        // location instance dictionary and its reflected fields
        private static IDictionary _locationDict;
        /// <summary>
        /// Reflected once from the first non-null dictionary entry and reused for the rest.
        /// Shutdown nulls them so a new world reflects them again.
        /// </summary>
        private static FieldInfo _locField;
        private static FieldInfo _posField;
        private static FieldInfo _nameField;

        public static bool IsReady => _ready;
        public static int PinCount => _pins.Count;

        /// <summary>Sets whether the pins added by this mod are saved with the map.</summary>
        public static void SetPinsSaved(bool saved)
        {
            // Touches every pin in _pins, location, search and Quick Find pins alike, but not pins
            // added after this call.
            foreach (var p in _pins.Values)
                if (p != null) p.m_save = saved;
        }

        public static int LocationCount => _locationCache.Count;

        // ── BeginInit ─────────────────────────────────────────────────────────
        private static bool _initStarted = false;
        /// <summary>
        /// Fallback coroutine runner, used when LocationPanel.Instance is null at the time a
        /// coroutine is started.
        /// </summary>
        private static MonoBehaviour _host;

        /// <summary>
        /// Starts initialisation. Safe to call multiple times — runs once per world.
        /// </summary>
        public static void BeginInit(MonoBehaviour host)
        {
            // Later calls return here until Shutdown clears _initStarted for the next world.
            if (_initStarted) return;
            // _shutdown is cleared here. Without that, the coroutines below would see the previous
            // world's Shutdown flag and exit at their first check.
            _initStarted = true;
            _shutdown    = false;
            _host        = host;
            // The panel is preferred as runner when it exists. Both coroutines below stop only
            // when _shutdown is set or when the runner object stops them.
            var runner = LocationPanel.Instance ?? host;
            runner.StartCoroutine(WaitForReady());
            runner.StartCoroutine(RpcRegistrationWatch());
            LocationFinderPlugin.Log.LogInfo($"[LocationFinder] BeginInit on {runner.GetType().Name}");
        }

        // ── Init coroutine ────────────────────────────────────────────────────

        private static IEnumerator WaitForReady()
        {
            // Wait for ZoneSystem
            while (!_shutdown && ZoneSystem.instance == null)
                yield return null;

            if (_shutdown) yield break;

            // Wait for the location dict where the world is generated; a client stops waiting at once
            FieldInfo locField = FindLocationInstancesField();
            // A null field means neither the known field name nor any dictionary field keyed to a
            // LocationInstance type was found. _locationDict then stays null and the cache stays
            // empty.
            if (locField != null)
            {
                // Polls every 0.5 s for up to 10 s, which is 20 polls, until the dictionary has at
                // least one entry. A client, meaning a ZNet that is not the server, breaks out on
                // the first pass and leaves _locationDict null.
                float waited = 0f;
                while (!_shutdown && waited < 10f)
                {
                    // ZoneSystem vanishing mid-wait ends the coroutine without setting _ready. A
                    // later BeginInit cannot restart it until Shutdown clears _initStarted.
                    if (ZoneSystem.instance == null) yield break;
                    if (ZNet.instance != null && !ZNet.instance.IsServer())
                        break;
                    object raw = locField.GetValue(ZoneSystem.instance);
                    // An empty dictionary counts as not yet generated, so the loop keeps waiting
                    // rather than caching nothing.
                    if (raw is IDictionary dict && dict.Count > 0)
                    {
                        _locationDict = dict;
                        break;
                    }
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }
            }

            if (_shutdown) yield break;

            // Wait for Minimap
            while (!_shutdown && Minimap.instance == null)
                yield return null;

            if (_shutdown) yield break;

            // Each step runs under SafeStep, so a throwing step logs a warning and the rest still
            // run. Export and import both depend on what the cache step produced. LoadChecked runs
            // before ApplyCheckedCategories below, which reads each category's Checked flag.
            SafeStep("cache",         BuildLocationCache);
            SafeStep("export",        TryExportWorldLocations);
            // Importing a saved export is tried here only on a client whose cache is still empty
            // and only when ServerFullMap is enabled.
            if (_locationCache.Count == 0 && ZNet.instance != null
                && !ZNet.instance.IsServer() && LocationFinderPlugin.ServerFullMap.Value)
                SafeStep("import",    () => TryImportWorldLocations());
            SafeStep("uncategorized", LogUncategorizedPrefabs);
            SafeStep("config",        LocationConfig.LoadChecked);

            // _ready is set even with an empty cache, so search and category application work and
            // simply find no locations until live mode or a server reply fills the cache.
            _ready = true;
            // Recomputed after the import step, so a successful import means no live mode.
            bool needsServerData = _locationCache.Count == 0
                                   && ZNet.instance != null && !ZNet.instance.IsServer();
            LocationFinderPlugin.Log.LogInfo(
                $"[LocationFinder] Ready. {_locationCache.Count} world locations cached."
                + (needsServerData ? " (server — no full location list; searching near you)" : ""));

            if (needsServerData)
            {
                // Live mode makes each periodic scan call ScanLiveLocations. RPC_Locations and a
                // successful import in RequestLocationsFromServer turn it off.
                _liveMode = true;
                // A radius of 0 or less means no distance limit in ScanLiveLocations: every loaded
                // location is taken.
                float radius = LocationFinderPlugin.ServerSearchRadius.Value;
                LocationFinderPlugin.Log.LogInfo(
                    "[LocationFinder] Live mode on: locations within "
                    + (radius > 0f ? $"{radius:0}m of you" : "the loaded area")
                    + " are pinned as they load.");
                if (LocationFinderPlugin.ServerFullMap.Value)
                {
                    var requester = LocationPanel.Instance ?? _host;
                    if (requester != null) requester.StartCoroutine(RequestLocationsFromServer());
                }
            }

            // Categories are applied before the scan coroutine starts, so the first pins come from
            // the cache and the scans add bee nests, exclusives, pickables and Quick Find results
            // afterwards.
            SafeStep("apply", ApplyCheckedCategories);
            if (LocationPanel.Instance != null) LocationPanel.Instance.StartCoroutine(ScanAfterSpawn());
            else if (_host != null) _host.StartCoroutine(ScanAfterSpawn());
        }

        /// <summary>
        /// Waits for the local player, polling every 0.5 s, then 2 s more, and runs one scan of
        /// each kind. It keeps scanning until shutdown or until the player is gone. It has no
        /// restart of its own, so a later player needs a new call.
        /// </summary>
        private static IEnumerator ScanAfterSpawn()
        {
            while (Player.m_localPlayer == null) yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(2f);
            LocationFinderPlugin.Log.LogInfo("[LocationFinder] Running post-spawn scan...");
            ScanLoadedBeehivesAndExclusives();
            ScanLoadedPickables();
            // Keep scanning while the player is in-world — catches objects that load in after spawn.
            while (!_shutdown && Player.m_localPlayer != null)
            {
                bool fast = false;
                // Any active Quick Find chest entry shortens the interval from 4 s to 1.5 s. The
                // stability counter in ScanQuick needs two consecutive scans before a chest pin
                // appears, so this halves the wait.
                foreach (var qe in _activeQuick) if (qe.Chest) { fast = true; break; }
                yield return new WaitForSeconds(fast ? 1.5f : 4f);
                if (_shutdown) yield break;
                ScanLoadedBeehivesAndExclusives();
                // Pickable and creature scans run only while a search is active, since both match
                // against _activeTerms.
                if (_activeTerms.Length != 0) ScanLoadedPickables();
            }
        }

        private static void BuildLocationCache()
        {
            // Cleared first so a rebuild does not duplicate entries. With no dictionary, as on a
            // client, the cache is left empty.
            _locationCache.Clear();
            if (_locationDict == null) return;

            foreach (var entry in _locationDict.Values)
            {
                if (entry == null) continue;
                Type entryType = entry.GetType();
                // Field lookups happen on the first non-null entry only. Every later entry is read
                // with the same FieldInfo objects.
                if (_locField == null)
                {
                    _locField = entryType.GetField("m_location");
                    _posField  = entryType.GetField("m_position");
                }
                object locData = _locField?.GetValue(entry);
                if (locData == null) continue;
                Type locType = locData.GetType();
                if (_nameField == null) _nameField = locType.GetField("m_prefabName");
                string prefab = _nameField?.GetValue(locData) as string;
                if (string.IsNullOrEmpty(prefab)) continue;
                // An entry with a null location object or an empty prefab name is skipped. Every
                // cached entry therefore has a non-empty prefab.
                Vector3 pos = (Vector3)_posField.GetValue(entry);
                _locationCache.Add((prefab, pos));
            }

            // Candidates are derived from the fresh cache, so they must be rebuilt every time the
            // cache is replaced.
            RebuildExclusiveCandidates();
            LocationFinderPlugin.Log.LogInfo($"[LocationFinder] Cache built: {_locationCache.Count} entries.");
        }

        private static void RebuildExclusiveCandidates()
        {
            // Every cached entry of a single-instance prefab becomes a candidate. For example,
            // three cached sites of one such prefab give three candidates and three pins until a
            // marker resolves one of them.
            _exclusiveCandidates.Clear();
            foreach (var (prefab, pos) in _locationCache)
                if (_exclusiveLocationPrefabs.Contains(prefab))
                    _exclusiveCandidates.Add((prefab, pos));
        }

        // ── Live mode (dedicated server fallback) ────────────────────────────
        // Without a full location list, locations are discovered as they load around
        // the player: from the location hash on each LocationProxy's ZDO, and from
        // loaded Location components.

        private static bool _liveMode = false;
        /// <summary>
        /// "prefab|x|z" keys of locations already taken in live mode. Each location is added to the
        /// cache once, however many scans see it.
        /// </summary>
        private static readonly HashSet<string> _liveKeys = new HashSet<string>();
        /// <summary>
        /// Stays 0 until EnsureLiveReflection finds the field. While 0, the proxy half of
        /// ScanLiveLocations is skipped.
        /// </summary>
        private static int _zdoLocationHash = 0;          // ZDOVars.s_location, resolved by reflection
        /// <summary>
        /// After one failed lookup the field is not searched for again, so the warning is logged
        /// once per process.
        /// </summary>
        private static bool _liveReflectionFailed = false;
        private static IDictionary _locationsByHash;      // ZoneSystem.m_locationsByHash
        private static FieldInfo _liveNameField;
        /// <summary>
        /// Counts live scans for log throttling. RPC_Locations resets it to 0.
        /// </summary>
        private static int _liveScanCount = 0;

        /// <summary>
        /// The ZRoutedRpc instance the handlers were registered on. A new instance, as after
        /// reconnecting, is registered again. The same instance is never registered twice.
        /// </summary>
        private static ZRoutedRpc _rpcRegisteredOn;

        // Location entries that are single-instance; reserved until the scan confirms where one is.
        private static readonly List<(string prefab, Vector3 pos)> _exclusiveCandidates = new List<(string, Vector3)>();
        /// <summary>
        /// "prefab@x_z::name" keys already logged, so each nearby object is reported once per
        /// candidate site.
        /// </summary>
        private static readonly HashSet<string> _diagnosedNearbyNames = new HashSet<string>();

        // exact-match terms used by the pickable and chest searches
        private static string[] _activeTerms = new string[0];

        // storage chests seen on this client: position -> { position, item prefab names }
        private static readonly Dictionary<string, (Vector3 pos, List<string> items)> _chestRegistry
            = new Dictionary<string, (Vector3, List<string>)>();

        /// <summary>
        /// Replaced as a whole by SetQuickFind. ClearAllPins and RPC_Locations empty it, which
        /// stops ScanQuick until entries are set again.
        /// </summary>
        private static QuickEntry[] _activeQuick = new QuickEntry[0];
        /// <summary>
        /// One cache for three key forms: the plain item name, "creature:" plus prefab, and
        /// "entry:" plus entry id. Only non-null sprites are stored, so misses are looked up again
        /// on the next call.
        /// </summary>
        private static readonly Dictionary<string, Sprite> _spriteCache = new Dictionary<string, Sprite>();
        // Quick Find chest memory: key -> pos + item names; a chest is dropped once it reads empty.
        private static readonly Dictionary<string, (Vector3 pos, List<string> items)> _qfChests
            = new Dictionary<string, (Vector3, List<string>)>();
        // Chest contents from the ZDO itself. The keys (ZDOVars.s_items/s_addedDefaultItems)
        // are pulled by reflection and cached as ints; 0 means unknown.
        private static int _zdoItemsHash = 0;
        /// <summary>
        /// Set once EnsureChestHashes has run, whether or not the fields were found. The lookup is
        /// never repeated.
        /// </summary>
        private static int _zdoRolledHash = 0;
        private static bool _zdoHashTried = false;
        private static int _chestMismatchLogged = 0;
        private static bool _zdoParseWarned = false;
        private static int _chestScanCount = 0;
        /// <summary>
        /// _chestSeen and _chestNatural count one scan and are reset after each chest log.
        /// _chestUnknown keeps counting until RPC_Locations resets it. _chestDiagLogged caps "Chest
        /// noted" lines at 25.
        /// </summary>
        private static int _chestSeen = 0, _chestNatural = 0, _chestDiagLogged = 0, _chestUnknown = 0;
        // stability counter: a brand-new chest pin must survive two consecutive scans before it's added
        private static readonly Dictionary<string, int> _qfStable = new Dictionary<string, int>();

        private static void EnsureLiveReflection()
        {
            // The location hash is looked up once. Success leaves a non-zero value, failure sets
            // _liveReflectionFailed, and either way this block does not run again.
            if (_zdoLocationHash == 0 && !_liveReflectionFailed)
            {
                try
                {
                    Type t = typeof(ZNetView).Assembly.GetType("ZDOVars");
                    FieldInfo f = t?.GetField("s_location",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
                    // The field is static, so GetValue takes a null target. A missing type or
                    // field leaves the value 0 and falls into the failure branch.
                    if (f != null) _zdoLocationHash = (int)f.GetValue(null);
                }
                catch { }
                if (_zdoLocationHash == 0)
                {
                    _liveReflectionFailed = true;
                    LocationFinderPlugin.Log.LogWarning("[LocationFinder] Live discovery unavailable: couldn't find ZDOVars.s_location in this game version.");
                }
            }
            // The hash table is tried on every call while it is still null and ZoneSystem exists,
            // unlike the hash variable, which is tried only once.
            if (_locationsByHash == null && ZoneSystem.instance != null)
            {
                try
                {
                    _locationsByHash = typeof(ZoneSystem).GetField("m_locationsByHash",
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)
                        ?.GetValue(ZoneSystem.instance) as IDictionary;
                }
                catch { }
            }
        }

        private static void ScanLiveLocations(ZNetView[] allViews)
        {
            // Two sources feed the found list. The first is LocationProxy objects whose ZDO
            // carries a location hash, resolved through the hash table to a prefab name. The
            // second is loaded Location components, named by their game object with "(Clone)"
            // removed. Both may report the same location.
            EnsureLiveReflection();
            var found = new List<(string prefab, Vector3 pos)>();
            int proxies = 0, withHash = 0, resolved = 0;
            if (_zdoLocationHash != 0 && _locationsByHash != null)
            {
                foreach (var v in allViews)
                {
                    if (v == null) continue;
                    string name = v.gameObject.name;
                    // Ordinal comparison of the first 13 characters, the length of
                    // "LocationProxy". "LocationProxy(Clone)" passes.
                    if (string.CompareOrdinal(name, 0, "LocationProxy", 0, 13) != 0) continue;
                    proxies++;
                    var zdo = v.GetZDO();
                    if (zdo == null) continue;
                    // A hash of 0 means the ZDO holds no location, and the view is skipped.
                    int hash = zdo.GetInt(_zdoLocationHash, 0);
                    if (hash == 0) continue;
                    withHash++;
                    // Hashes missing from the table are counted in withHash but not in resolved,
                    // which shows in the diagnostic log.
                    if (!_locationsByHash.Contains(hash)) continue;
                    object loc = _locationsByHash[hash];
                    if (loc == null) continue;
                    if (_liveNameField == null) _liveNameField = loc.GetType().GetField("m_prefabName");
                    string prefab = _liveNameField?.GetValue(loc) as string;
                    if (string.IsNullOrEmpty(prefab)) continue;
                    resolved++;
                    found.Add((prefab, v.transform.position));
                }
            }

            int components = 0;
            try
            {
                foreach (var loc in UnityEngine.Object.FindObjectsOfType<Location>())
                {
                    if (loc == null) continue;
                    components++;
                    string prefab = loc.gameObject.name.Replace("(Clone)", "").Trim();
                    if (prefab.Length == 0) continue;
                    found.Add((prefab, loc.transform.position));
                }
            }
            catch (Exception ex)
            {
                if (_liveScanCount == 0)
                    LocationFinderPlugin.Log.LogWarning($"[LocationFinder] Location component scan failed: {ex.Message}");
            }

            _liveScanCount++;
            // Logged for scans 1 to 3 and then every 15th scan, e.g. 15, 30 and 45, to keep a 4 s
            // scan loop from filling the log.
            if (_liveScanCount <= 3 || _liveScanCount % 15 == 0)
                LocationFinderPlugin.Log.LogInfo($"[LocationFinder] Live scan #{_liveScanCount}: {allViews.Length} objects, " +
                    $"{proxies} proxies ({withHash} with hash, {resolved} resolved), " +
                    $"{components} Location components; hashVar={_zdoLocationHash != 0}, " +
                    "hashTable=" + (_locationsByHash != null ? _locationsByHash.Count.ToString() : "null") + ".");

            // The wanted set and labels are built lazily, only once a new location turns up, so a
            // scan that adds nothing skips the category walk.
            HashSet<string> wanted = null;
            Dictionary<string, string> labels = null;
            int added = 0;
            var sample = new List<string>();
            float radius = LocationFinderPlugin.ServerSearchRadius.Value;
            var player = Player.m_localPlayer;
            // The distance test runs only with a positive radius and a local player, and uses x
            // and z only. With radius 500, a location 300 east and 400 north gives 90000 + 160000
            // = 250000, which is not greater than 250000, so it is kept.
            bool limit = radius > 0f && player != null;
            Vector3 center = limit ? player.transform.position : default(Vector3);
            float radiusSq = radius * radius;
            foreach (var (prefab, pos) in found)
            {
                if (limit)
                {
                    float dx = pos.x - center.x;
                    float dz = pos.z - center.z;
                    if (dx * dx + dz * dz > radiusSq) continue;
                }
                // Positions are rounded to whole metres, so one location seen at slightly
                // different positions on later scans still maps to one key.
                string key = $"{prefab}|{Mathf.RoundToInt(pos.x)}|{Mathf.RoundToInt(pos.z)}";
                // HashSet.Add returns false for a key already present. Seen locations stop here
                // before being cached again.
                if (!_liveKeys.Add(key)) continue;
                _locationCache.Add((prefab, pos));
                // Every location is cached whether or not its category is checked.
                // ApplyCheckedCategories can later pin it if its category is switched on.
                if (_exclusiveLocationPrefabs.Contains(prefab)) _exclusiveCandidates.Add((prefab, pos));
                added++;
                if (sample.Count < 6) sample.Add(prefab);
                if (wanted == null) BuildWantedSet(out wanted, out labels);
                if (!wanted.Contains(prefab)) continue;
                // A single-instance prefab that is already resolved is pinned only within 5 m of
                // its confirmed position.
                if (_resolvedExclusivePositions.TryGetValue(prefab, out var resolvedPos)
                    && Vector3.Distance(pos, resolvedPos) > 5f) continue;
                PinLocation(prefab, pos, labels);
            }
            if (added > 0)
                LocationFinderPlugin.Log.LogInfo($"[LocationFinder] Live: {added} new location(s) near you ({string.Join(", ", sample)}" +
                    $"{(added > sample.Count ? ", ..." : "")}); {_locationCache.Count} known.");
        }

        /// <summary>
        /// Returns 0 when the method is missing or the reflected call throws, for example with no
        /// ZNet instance as target. TryImportWorldLocations treats 0 as no world.
        /// </summary>
        private static long WorldUid()
        {
            try
            {
                var m = typeof(ZNet).GetMethod("GetWorldUID", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (m != null) return Convert.ToInt64(m.Invoke(ZNet.instance, null));
            }
            catch { }
            return 0L;
        }

        /// <summary>
        /// Returns an empty string on the same failures, or when the call returns null.
        /// </summary>
        private static string WorldName()
        {
            try
            {
                var m = typeof(ZNet).GetMethod("GetWorldName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (m != null) return m.Invoke(ZNet.instance, null) as string ?? "";
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Exceptions from a step are logged with the step name and swallowed, so WaitForReady
        /// always reaches the point where _ready is set.
        /// </summary>
        private static void SafeStep(string name, Action step)
        {
            try { step(); }
            catch (Exception ex)
            {
                LocationFinderPlugin.Log.LogWarning($"[LocationFinder] Startup step '{name}' failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        private static void TryExportWorldLocations()
        {
            try
            {
                // Saves only with the option on, a non-empty cache and a ZNet that is the server.
                // A client never writes an export.
                if (!LocationFinderPlugin.ExportWorldLocations.Value) return;
                if (_locationCache.Count == 0 || ZNet.instance == null || !ZNet.instance.IsServer()) return;
                long uid = WorldUid();
                string path = LocationSync.ExportPath(BepInEx.Paths.ConfigPath, uid);
                // The file is keyed by world uid under the BepInEx config path.
                // TryImportWorldLocations later finds it by the same uid.
                if (LocationSync.SaveExport(path, uid, WorldName(), _locationCache))
                    LocationFinderPlugin.Log.LogInfo($"[LocationFinder] Saved {_locationCache.Count} locations for world " +
                        "'" + WorldName() + "' to " + Path.GetFileName(path) + ".");
            }
            catch (Exception ex)
            {
                LocationFinderPlugin.Log.LogWarning($"[LocationFinder] Could not save world locations: {ex.Message}");
            }
        }

        private static bool TryImportWorldLocations()
        {
            try
            {
                // Returns true only after replacing the cache with a non-empty list. A missing
                // file, an empty list, a zero uid or an exception all return false and leave the
                // cache untouched.
                if (ZNet.instance == null) return false;
                long uid = WorldUid();
                if (uid == 0L) return false;
                string path = LocationSync.ExportPath(BepInEx.Paths.ConfigPath, uid);
                var loaded = LocationSync.LoadExport(path, uid, out string worldName);
                if (loaded == null || loaded.Count == 0) return false;
                _locationCache.Clear();
                _locationCache.AddRange(loaded);
                // Categories are not applied here. WaitForReady applies them in its own later
                // step, and RequestLocationsFromServer applies them itself.
                RebuildExclusiveCandidates();
                LocationFinderPlugin.Log.LogInfo($"[LocationFinder] Loaded {_locationCache.Count} locations for world '{worldName}' " +
                    "from saved export " + Path.GetFileName(path) + ".");
                return true;
            }
            catch (Exception ex)
            {
                LocationFinderPlugin.Log.LogWarning($"[LocationFinder] Could not read saved world locations: {ex.Message}");
                return false;
            }
        }

        // ── Server location sync ─────────────────────────────────────────────

        private static void EnsureRpcRegistered()
        {
            var rpc = ZRoutedRpc.instance;
            // A null ZRoutedRpc means no session yet. The watch coroutine calls this again a
            // second later.
            if (rpc == null || rpc == _rpcRegisteredOn) return;
            rpc.Register(LocationSync.RpcRequest, new Action<long>(RPC_Request));
            rpc.Register<ZPackage>(LocationSync.RpcResponse, new Action<long, ZPackage>(RPC_Locations));
            _rpcRegisteredOn = rpc;
        }

        private static IEnumerator RpcRegistrationWatch()
        {
            // Retries registration every second until shutdown, so handlers reach a ZRoutedRpc
            // created after BeginInit. Exceptions are swallowed to keep the loop going.
            while (!_shutdown)
            {
                try { EnsureRpcRegistered(); } catch { }
                yield return new WaitForSeconds(1f);
            }
        }

        private static void RPC_Request(long sender)
        {
            // Only the server answers, and only with a non-empty cache. Otherwise no reply is
            // sent, and the client falls back to its retries and live mode.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (_locationCache.Count == 0) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, LocationSync.RpcResponse, LocationSync.Build(_locationCache));
        }

        private static void RPC_Locations(long sender, ZPackage pkg)
        {
            // A thrown exception means the package could not be read. A null result means the
            // format is not the expected one. Both leave the current cache and live mode as they
            // were.
            List<(string, Vector3)> received;
            try { received = LocationSync.Parse(pkg); }
            catch (Exception ex)
            {
                LocationFinderPlugin.Log.LogWarning($"[LocationFinder] Could not read location data from server: {ex.Message}");
                return;
            }
            if (received == null)
            {
                LocationFinderPlugin.Log.LogWarning("[LocationFinder] Server sent location data in an incompatible format — update LocationFinder and LocationFinderServer to matching versions.");
                return;
            }
            // The server's list replaces the cache. Clearing _liveMode also ends the
            // RequestLocationsFromServer loop at its next check.
            _locationCache.Clear();
            _locationCache.AddRange(received);
            _liveMode = false;
            _liveScanCount = 0;
            // Quick Find entries, their cached sprites, remembered chests and stability counts are
            // reset along with the cache. Quick Find stays off until SetQuickFind is called again.
            _activeQuick = new QuickEntry[0];
            _spriteCache.Clear();
            _qfChests.Clear();
            _qfStable.Clear();
            _chestUnknown = 0;
            RebuildExclusiveCandidates();
            LocationFinderPlugin.Log.LogInfo($"[LocationFinder] Received {_locationCache.Count} locations from server.");
            LogUncategorizedPrefabs();
            // Before WaitForReady sets _ready, pins are left for its own apply step.
            if (_ready) ApplyCheckedCategories();
        }

        private static long GetServerPeerId()
        {
            try
            {
                // Three reflected routes are tried in order: ZRoutedRpc.GetServerPeerID, then the
                // server peer's m_uid field, then its GetUID method. The result is 0 when none
                // works or one throws.
                var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                var rpc = ZRoutedRpc.instance;
                MethodInfo getId = rpc?.GetType().GetMethod("GetServerPeerID", flags);
                if (getId != null) return (long)getId.Invoke(rpc, null);
                var net = ZNet.instance;
                MethodInfo getPeer = net?.GetType().GetMethod("GetServerPeer", flags);
                object peer = getPeer?.Invoke(net, null);
                if (peer == null) return 0L;
                FieldInfo uidField = peer.GetType().GetField("m_uid", flags);
                if (uidField != null) return (long)uidField.GetValue(peer);
                MethodInfo getUid = peer.GetType().GetMethod("GetUID", flags);
                if (getUid != null) return (long)getUid.Invoke(peer, null);
            }
            catch { }
            return 0L;
        }

        private static IEnumerator RequestLocationsFromServer()
        {
            int requestsSent = 0;
            // Up to 8 attempts 5 s apart, about 40 s in all. The loop ends early once live mode
            // ends, for example after an RPC_Locations reply; locations found live do not end it.
            for (int attempt = 1; attempt <= 8 && !_shutdown && _liveMode; attempt++)
            {
                // A saved export for this world's uid is tried on every attempt before asking the
                // server. A hit leaves live mode and pins from it at once.
                if (TryImportWorldLocations())
                {
                    _liveMode = false;
                    LogUncategorizedPrefabs();
                    ApplyCheckedCategories();
                    yield break;
                }
                try { EnsureRpcRegistered(); } catch { }
                var rpc = ZRoutedRpc.instance;
                // At most two requests are sent, and later attempts only retry the import. An id
                // of 0 means no server peer was found, and nothing is sent this round.
                long serverId = (requestsSent < 2 && rpc != null) ? GetServerPeerId() : 0L;
                if (serverId != 0L)
                {
                    rpc.InvokeRoutedRPC(serverId, LocationSync.RpcRequest);
                    requestsSent++;
                    LocationFinderPlugin.Log.LogInfo($"[LocationFinder] Requested location data from server ({requestsSent}/2).");
                }
                yield return new WaitForSeconds(5f);
            }
            if (!_shutdown && _liveMode)
                LocationFinderPlugin.Log.LogInfo("[LocationFinder] No full location list for this server world — staying in live mode: locations are pinned as they load around you. For the whole map, load a COPY of this server's world file in single player once (the mod saves its list automatically), then rejoin.");
        }

        // ── Categories ───────────────────────────────────────────────────────

        private static void LogUncategorizedPrefabs()
        {
            // Names are compared case-insensitively against the prefabs of both built-in and user
            // categories, checked or not.
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var cat in LocationConfig.Categories)
                foreach (var p in cat.Prefabs) known.Add(p);
            foreach (var cat in LocationConfig.UserCategories)
                foreach (var p in cat.Prefabs) known.Add(p);

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var missing = new List<string>();
            foreach (var (prefab, _) in _locationCache)
            {
                // Each distinct prefab is tested once, even though the cache holds one entry per
                // instance.
                if (!seen.Add(prefab)) continue;
                if (!known.Contains(prefab)) missing.Add(prefab);
            }
            if (missing.Count == 0)
            {
                LocationFinderPlugin.Log.LogInfo("[LocationFinder] No uncategorized location prefabs found — every location in this world is covered by an existing category.");
                return;
            }
            // Sorted case-insensitively so the logged list is stable from run to run.
            missing.Sort(StringComparer.OrdinalIgnoreCase);
            LocationFinderPlugin.Log.LogInfo($"[LocationFinder] {missing.Count} uncategorized location prefab(s) in this world " +
                "(add these to LocationConfig.cs if you want them pinnable): " + string.Join(", ", missing));
        }

        private static void BuildWantedSet(out HashSet<string> pinnedPrefabs, out Dictionary<string, string> prefabToLabel)
        {
            // Only checked categories count. Built-in categories are walked before user ones, so
            // when both list a prefab the built-in name becomes its label.
            pinnedPrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            prefabToLabel = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var cat in LocationConfig.Categories)
            {
                if (!cat.Checked) continue;
                foreach (var p in cat.Prefabs)
                {
                    pinnedPrefabs.Add(p);
                    if (!prefabToLabel.ContainsKey(p)) prefabToLabel[p] = cat.Name;
                }
            }
            foreach (var cat in LocationConfig.UserCategories)
            {
                if (!cat.Checked) continue;
                foreach (var p in cat.Prefabs)
                {
                    pinnedPrefabs.Add(p);
                    if (!prefabToLabel.ContainsKey(p)) prefabToLabel[p] = cat.Name;
                }
            }
        }

        private static void PinLocation(string prefabName, Vector3 pos, Dictionary<string, string> prefabToLabel)
        {
            // "loc_" keys are separate from "search_" keys, so a location can carry both a
            // category pin and a search pin.
            string key = $"loc_{prefabName}_{Mathf.RoundToInt(pos.x)}_{Mathf.RoundToInt(pos.z)}";
            if (_pins.ContainsKey(key)) return;
            // A prefab with no checked category falls back to its own name as label.
            string label = prefabToLabel.TryGetValue(prefabName, out var catName) ? catName : prefabName;
            // keep a trailing number of the prefab (e.g. variants) in the label
            if (char.IsDigit(prefabName[prefabName.Length - 1]))
            {
                // Walks back over the trailing digits. A prefab ending in 12 under category
                // "Ruins" gets the label "Ruins 12". With no category the label is the prefab
                // name, which already ends in 12, so nothing is appended.
                int start = prefabName.Length - 1;
                while (start > 0 && char.IsDigit(prefabName[start - 1])) start--;
                string suffix = prefabName.Substring(start);
                if (!label.EndsWith(suffix)) label = label + " " + suffix;
            }
            _pins[key] = AddPinWithIcon(pos, label, prefabName, Minimap.PinType.Icon3);
        }

        public static void ApplyCheckedCategories()
        {
            if (!_ready || Minimap.instance == null) return;
            BuildWantedSet(out var wanted, out var labels);

            // Existing "loc_" pins are pruned first, by case-insensitive prefix "loc_" + prefab +
            // "_". A pin stays if any wanted prefab matches that prefix.
            var stale = new List<string>();
            foreach (var kvp in _pins)
            {
                if (!kvp.Key.StartsWith("loc_")) continue;
                bool keep = false;
                foreach (var prefab in wanted)
                    if (kvp.Key.StartsWith("loc_" + prefab + "_", StringComparison.OrdinalIgnoreCase)) { keep = true; break; }
                if (!keep) stale.Add(kvp.Key);
            }
            foreach (var key in stale)
            {
                if (_pins.TryGetValue(key, out var pin)) Minimap.instance.RemovePin(pin);
                _pins.Remove(key);
            }

            LocationFinderPlugin.Log.LogInfo($"[LocationFinder] Applying {wanted.Count} prefab type(s)...");
            // Then every cached instance of a wanted prefab is pinned. PinLocation skips keys
            // already present, so repeated calls do not duplicate pins.
            foreach (var (prefab, pos) in _locationCache)
            {
                if (!wanted.Contains(prefab)) continue;
                if (_resolvedExclusivePositions.TryGetValue(prefab, out var resolvedPos)
                    && Vector3.Distance(pos, resolvedPos) > 5f) continue;
                PinLocation(prefab, pos, labels);
            }
            LocationFinderPlugin.Log.LogInfo($"[LocationFinder] Applied. {_pins.Count} location pin(s) on map.");
            // Writes the checked state every time categories are applied, including the call at
            // the end of WaitForReady.
            LocationConfig.SaveChecked();
        }

        public static void ClearLastPin()
        {
            if (Minimap.instance == null || _pins.Count == 0) return;
            string last = null;
            // Walks all keys and keeps the last one the dictionary enumerates, of any kind:
            // location, search, chest or Quick Find.
            foreach (var key in _pins.Keys) last = key;
            if (last == null) return;
            Minimap.instance.RemovePin(_pins[last]);
            _pins.Remove(last);
            LocationFinderPlugin.Log.LogInfo("[LocationFinder] Last pin cleared.");
        }

        public static void ClearAllPins()
        {
            // Quick Find entries are dropped so ScanQuick does not put its pins straight back.
            // _activeTerms stays, so the periodic scan can pin pickables and creatures again.
            _activeQuick = new QuickEntry[0];
            if (Minimap.instance != null)
                foreach (var pin in _pins.Values)
                    if (pin != null) Minimap.instance.RemovePin(pin);
            _pins.Clear();
            LocationFinderPlugin.Log.LogInfo("[LocationFinder] All pins cleared.");
        }

        public static void Shutdown()
        {
            // _shutdown makes running coroutines exit at their next check, and _initStarted =
            // false lets the next BeginInit run. The pins are dropped from the dictionary here
            // without calls to Minimap.RemovePin.
            _shutdown = true;
            _ready = false;
            _initStarted = false;
            _host = null;
            _locationDict = null;
            _locationCache.Clear();
            _chestRegistry.Clear();
            _qfChests.Clear();
            _qfStable.Clear();
            LastSearchTerm = null;
            _activeTerms = new string[0];
            _nameField = null;
            _posField = null;
            _locField = null;
            _resolvedExclusivePositions.Clear();
            _liveMode = false;
            _liveKeys.Clear();
            _locationsByHash = null;
            _pins.Clear();
            LocationFinderPlugin.Log.LogInfo("[LocationFinder] Shutdown.");
        }

        // ── Search ───────────────────────────────────────────────────────────

        public static string LastSearchTerm { get; private set; }

        /// <summary>Pins locations, chests and loaded pickables for comma-separated terms.
        /// Returns -1 when not ready.</summary>
        public static int SearchAndPin(string input)
        {
            // Returns -1 before init or without a minimap, and 0 for blank input.
            if (!_ready || Minimap.instance == null) return -1;
            if (string.IsNullOrWhiteSpace(input)) return 0;

            // Input is split on commas and trimmed, with empty parts dropped. " Foo , ,Bar" gives
            // two terms, "Foo" and "Bar".
            var terms = new List<string>();
            foreach (var part in input.Split(','))
            {
                string t = part.Trim();
                if (!string.IsNullOrEmpty(t)) terms.Add(t);
            }
            if (terms.Count == 0) return 0;

            LastSearchTerm = string.Join(", ", terms);
            // The terms are kept as active so the periodic scan, RegisterContainer and
            // RegisterPickable keep matching them after this call.
            _activeTerms = terms.ToArray();
            // Pickables and creatures are scanned once for all terms and counted once in the
            // total. The per-term log line repeats that shared count.
            int pickables = ScanLoadedPickables();
            int total = pickables;
            foreach (var term in terms)
            {
                int locs = SearchLocations(term);
                int chests = SearchChests(term);
                total += locs + chests;
                LocationFinderPlugin.Log.LogInfo($"[LocationFinder] Search '{term}': {locs} location(s), {chests} chest(s), {pickables} pickable(s).");
            }
            return total;
        }

        private static int SearchLocations(string searchTerm)
        {
            int added = 0;
            foreach (var (prefab, pos) in _locationCache)
            {
                // Location matching is a case-insensitive substring test, unlike the exact match
                // used for chests and pickables. "Ruin" matches every prefab containing it.
                if (prefab.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) < 0) continue;
                string key = $"search_{prefab}_{Mathf.RoundToInt(pos.x)}_{Mathf.RoundToInt(pos.z)}";
                if (_pins.ContainsKey(key)) continue;
                LocationFinderPlugin.Log.LogInfo($"[LocationFinder] Location hit: '{prefab}'");
                _pins[key] = AddPinWithIcon(pos, prefab, prefab, Minimap.PinType.Icon3);
                added++;
            }
            return added;
        }

        public static void RegisterContainer(Container container)
        {
            if (container == null) return;

            Inventory inv;
            try { inv = container.GetInventory(); }
            catch { return; }
            if (inv == null) return;

            Vector3 pos = container.transform.position;
            // Chests are keyed by rounded x and z only. Two chests rounding to the same spot share
            // one registry entry, and the later call wins.
            string key  = $"{Mathf.RoundToInt(pos.x)}_{Mathf.RoundToInt(pos.z)}";

            var items = new List<string>();
            foreach (var item in inv.GetAllItems())
                if (item?.m_dropPrefab != null)
                    items.Add(item.m_dropPrefab.name);

            // An empty inventory returns before the registry is touched, so a chest already
            // registered keeps its older item list.
            if (items.Count == 0) return;

            _chestRegistry[key] = (pos, items);

            if (_activeTerms.Length == 0 || Minimap.instance == null) return;

            // Auto-pinning needs an exact, case-insensitive match of a drop prefab name with an
            // active term. At most one pin is made per term per chest.
            foreach (var term in _activeTerms)
            {
                foreach (var itemPrefab in items)
                {
                    if (!string.Equals(itemPrefab, term, StringComparison.OrdinalIgnoreCase)) continue;

                    string pinKey = $"chest_{term}_{Mathf.RoundToInt(pos.x)}_{Mathf.RoundToInt(pos.z)}";
                    if (_pins.ContainsKey(pinKey)) break;

                    LocationFinderPlugin.Log.LogInfo($"[LocationFinder] Auto-pin: '{term}' in new chest at {pos}");
                    var pin = AddPinWithIcon(pos, term, term);
                    _pins[pinKey] = pin;
                    break;
                }
            }
        }

        public static int ChestRegistryCount => _chestRegistry.Count;

        // ── Loaded pickable scan ─────────────────────────────────────────────

        private static int ScanLoadedPickables()
        {
            if (_activeTerms.Length == 0 || Minimap.instance == null) return 0;

            Pickable[] pickables = UnityEngine.Object.FindObjectsOfType<Pickable>();
            int added = 0;
            foreach (var p in pickables)
                if (p != null && RegisterPickable(p)) added++;

            try { added += ScanLoadedCreatures(); }
            catch (Exception ex) { LocationFinderPlugin.Log.LogWarning($"[LocationFinder] Creature scan failed: {ex.Message}"); }

            return added;
        }

        /// <summary>Pins live creatures whose prefab name contains a search term,
        /// moves existing pins along, and removes pins of creatures that are gone.</summary>
        private static int ScanLoadedCreatures()
        {
            var alive = new HashSet<string>();
            int added = 0;
            foreach (var c in Character.GetAllCharacters())
            {
                // Players, dead characters and tamed ones are never pinned.
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
                string prefab = c.gameObject.name.Replace("(Clone)", "").Trim();
                string term = null;
                foreach (var t in _activeTerms)
                    if (prefab.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) { term = t; break; }
                if (term == null) continue;
                // Keyed by Unity instance id rather than position, so the pin follows the creature
                // as it moves.
                string key = "creature_" + c.GetInstanceID().ToString();
                alive.Add(key);
                var pos = c.transform.position;
                if (_pins.TryGetValue(key, out var existing)) { if (existing != null) existing.m_pos = pos; }
                else
                {
                    _pins[key] = AddPinWithSprite(pos, prefab, TrophySpriteFor(c));
                    added++;
                }
            }

            // Any "creature_" pin not seen in this pass is removed, with no range test, so a
            // creature that unloads loses its pin.
            List<string> stale = null;
            foreach (var key in _pins.Keys)
                if (key.StartsWith("creature_") && !alive.Contains(key))
                {
                    if (stale == null) stale = new List<string>();
                    stale.Add(key);
                }
            if (stale != null)
            {
                foreach (var key in stale)
                {
                    if (Minimap.instance != null && _pins[key] != null) Minimap.instance.RemovePin(_pins[key]);
                    _pins.Remove(key);
                }
            }
            return added;
        }

        public static void UnregisterPickable(Pickable pickable)
        {
            if (pickable == null || Minimap.instance == null) return;
            // The key is rebuilt from the current name and position. It matches the
            // RegisterPickable key only if the pickable has not moved across a rounding boundary.
            string name = pickable.gameObject.name.Replace("(Clone)", "").Trim();
            Vector3 pos = pickable.transform.position;
            string key = $"pickable_{name}_{Mathf.RoundToInt(pos.x)}_{Mathf.RoundToInt(pos.z)}";
            if (_pins.TryGetValue(key, out var pin))
            {
                Minimap.instance.RemovePin(pin);
                _pins.Remove(key);
            }
        }

        public static bool RegisterPickable(Pickable pickable)
        {
            if (pickable == null || _activeTerms.Length == 0 || Minimap.instance == null) return false;

            try
            {
                // A picked pickable gets no pin. If the field is missing or reading it throws, the
                // pickable is treated as unpicked.
                var f = typeof(Pickable).GetField("m_picked", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null && (bool)f.GetValue(pickable)) return false;
            }
            catch { }

            string name = pickable.gameObject.name.Replace("(Clone)", "").Trim();
            foreach (var term in _activeTerms)
            {
                // The match is exact and case-insensitive. Returns true only when a new pin was
                // added.
                if (!string.Equals(name, term, StringComparison.OrdinalIgnoreCase)) continue;
                Vector3 pos = pickable.transform.position;
                string key = $"pickable_{name}_{Mathf.RoundToInt(pos.x)}_{Mathf.RoundToInt(pos.z)}";
                if (_pins.ContainsKey(key)) return false;
                _pins[key] = AddPinWithIcon(pos, term, term, Minimap.PinType.Icon3);
                LocationFinderPlugin.Log.LogInfo($"[LocationFinder] Pickable pinned: '{term}' at {pos}");
                return true;
            }
            return false;
        }

        public static void RegisterLeviathan(Vector3 pos)
        {
            if (Minimap.instance == null) return;
            // Keyed by rounded position, so repeated calls for one spot add one pin.
            string key = $"leviathan_{Mathf.RoundToInt(pos.x)}_{Mathf.RoundToInt(pos.z)}";
            if (_pins.ContainsKey(key)) return;
            _pins[key] = AddPinWithIcon(pos, "Leviathan", "Chitin", Minimap.PinType.Icon3);
            LocationFinderPlugin.Log.LogInfo($"[LocationFinder] Leviathan pinned at {pos}");
        }

        // ── Periodic world scan ──────────────────────────────────────────────

        private static void ScanLoadedBeehivesAndExclusives()
        {
            if (Minimap.instance == null) return;
            // One FindObjectsOfType pass is shared by the live location scan, the Quick Find scan
            // and the loop below.
            ZNetView[] views = UnityEngine.Object.FindObjectsOfType<ZNetView>();
            if (_liveMode) ScanLiveLocations(views);
            if (_activeQuick.Length != 0) ScanQuick(views);

            foreach (var v in views)
            {
                if (v == null) continue;
                string name = v.gameObject.name.Replace("(Clone)", "").Trim();
                // Bee nests and beehives get their own pin and no other check in this loop.
                if (string.Equals(name, "BeeNest", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "Beehive", StringComparison.OrdinalIgnoreCase))
                { RegisterBeehive(v.transform.position); continue; }

                // A marker resolves its location only once. After that the name falls through to
                // the diagnostic loop like any other object.
                if (_exclusiveSpawnMarkers.TryGetValue(name, out var locPrefab)
                    && !_resolvedExclusivePositions.ContainsKey(locPrefab))
                {
                    ResolveExclusiveLocation(locPrefab, v.transform.position);
                    continue;
                }

                // diagnostics: log live objects seen near unresolved single-instance candidates
                foreach (var (prefab, candPos) in _exclusiveCandidates)
                {
                    // Resolved prefabs are skipped. For the rest, every live object within 40 m of
                    // a candidate site is logged once.
                    if (_resolvedExclusivePositions.ContainsKey(prefab)) continue;
                    if (Vector3.Distance(v.transform.position, candPos) > 40f) continue;
                    string diagKey = $"{prefab}@{Mathf.RoundToInt(candPos.x)}_{Mathf.RoundToInt(candPos.z)}::{name}";
                    if (_diagnosedNearbyNames.Add(diagKey))
                        LocationFinderPlugin.Log.LogInfo($"[LocationFinder] DIAG: near '{prefab}' candidate at {candPos} — " +
                            $"live object '{name}' at {v.transform.position}");
                }
            }
        }

        private static void ResolveExclusiveLocation(string prefabName, Vector3 realPos)
        {
            // The marker must be within 40 m of a candidate of the same prefab, compared
            // case-insensitively. If not, nothing is resolved and no pins are touched.
            bool nearCandidate = false;
            foreach (var (prefab, pos) in _exclusiveCandidates)
            {
                if (!string.Equals(prefab, prefabName, StringComparison.OrdinalIgnoreCase)) continue;
                if (Vector3.Distance(realPos, pos) <= 40f) { nearCandidate = true; break; }
            }
            if (!nearCandidate)
            {
                LocationFinderPlugin.Log.LogWarning($"[LocationFinder] Ignoring '{prefabName}' match at {realPos} — not near any reserved candidate site, refusing to prune.");
                return;
            }

            // Once resolved, "loc_" pins of this prefab more than 5 m from the marker are removed.
            // With candidates at A and B and the marker 3 m from B, A's pin goes and B's stays.
            _resolvedExclusivePositions[prefabName] = realPos;
            var stale = new List<string>();
            foreach (var kvp in _pins)
            {
                if (!kvp.Key.StartsWith("loc_" + prefabName + "_", StringComparison.OrdinalIgnoreCase)) continue;
                if (Vector3.Distance(kvp.Value.m_pos, realPos) > 5f) stale.Add(kvp.Key);
            }
            foreach (var key in stale)
            {
                Minimap.instance.RemovePin(_pins[key]);
                _pins.Remove(key);
            }
            if (stale.Count > 0)
                LocationFinderPlugin.Log.LogInfo($"[LocationFinder] '{prefabName}' found at {realPos} — removed {stale.Count} unused candidate pin(s).");
            else
                LocationFinderPlugin.Log.LogInfo($"[LocationFinder] '{prefabName}' found at {realPos}.");
        }

        public static void RegisterBeehive(Vector3 pos)
        {
            if (Minimap.instance == null) return;
            // Positions with y above 400 get no pin.
            if (pos.y > 400f) return;
            string key = $"beehive_{Mathf.RoundToInt(pos.x)}_{Mathf.RoundToInt(pos.z)}";
            if (_pins.ContainsKey(key)) return;
            _pins[key] = AddPinWithIcon(pos, "Bee Nest", "Honeycomb", Minimap.PinType.Icon3);
            LocationFinderPlugin.Log.LogInfo($"[LocationFinder] Bee Nest pinned at {pos}");
        }

        private static int SearchChests(string itemPrefab)
        {
            // Only chests already in the registry are searched, and a match must be exact and
            // case-insensitive.
            if (Minimap.instance == null) return 0;
            int added = 0;
            foreach (var kvp in _chestRegistry)
            {
                var (pos, items) = kvp.Value;
                bool has = false;
                foreach (var item in items)
                    if (string.Equals(item, itemPrefab, StringComparison.OrdinalIgnoreCase)) { has = true; break; }
                if (!has) continue;
                string key = $"chest_{itemPrefab}_{Mathf.RoundToInt(pos.x)}_{Mathf.RoundToInt(pos.z)}";
                if (_pins.ContainsKey(key)) continue;
                LocationFinderPlugin.Log.LogInfo($"[LocationFinder] Chest hit: '{itemPrefab}' at {pos}");
                _pins[key] = AddPinWithIcon(pos, itemPrefab, itemPrefab, Minimap.PinType.Icon3);
                added++;
            }
            return added;
        }

        // ── Item / pickable sprite lookup ─────────────────────────────────────

        public static Sprite GetSpriteForPrefab(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return null;

            // Pickable prefabs are also tried without their "Pickable_" prefix.
            string pickableBase = prefabName;
            // "Pickable_" is 9 characters, so "Pickable_Foo" is also tried as "Foo".
            if (pickableBase.StartsWith("Pickable_", StringComparison.OrdinalIgnoreCase))
                pickableBase = pickableBase.Substring(9);

            // ZNetScene prefab: the pickable's item, then the prefab's own ItemDrop
            if (ZNetScene.instance != null)
            {
                // Lookup order is the scene prefab by full name, then by base name. Its Pickable's
                // item icon comes first and its own ItemDrop icon second, then ObjectDB items by
                // full name and by base name. Null if all miss.
                var prefab = ZNetScene.instance.GetPrefab(prefabName)
                          ?? ZNetScene.instance.GetPrefab(pickableBase);

                if (prefab != null)
                {
                    var pickable = prefab.GetComponent<Pickable>();
                    if (pickable != null && pickable.m_itemPrefab != null)
                    {
                        var item = pickable.m_itemPrefab.GetComponent<ItemDrop>();
                        if (item?.m_itemData?.m_shared?.m_icons?.Length > 0)
                            return item.m_itemData.m_shared.m_icons[0];
                    }

                    // Fallback: prefab that carries its own ItemDrop
                    var ownItem = prefab.GetComponent<ItemDrop>();
                    if (ownItem?.m_itemData?.m_shared?.m_icons?.Length > 0)
                        return ownItem.m_itemData.m_shared.m_icons[0];
                }
            }

            // ObjectDB item prefabs
            if (ObjectDB.instance != null)
            {
                var itemPrefab = ObjectDB.instance.GetItemPrefab(prefabName)
                              ?? ObjectDB.instance.GetItemPrefab(pickableBase);
                if (itemPrefab != null)
                {
                    var item = itemPrefab.GetComponent<ItemDrop>();
                    if (item?.m_itemData?.m_shared?.m_icons?.Length > 0)
                        return item.m_itemData.m_shared.m_icons[0];
                }
            }

            return null;
        }

        // ── Quick Find ───────────────────────────────────────────────────────

        public static bool IsQuickActive(string id)
        {
            foreach (var e in _activeQuick) if (e.Id == id) return true;
            return false;
        }

        /// <summary>Sprite for a piece/item prefab name (cached). Safe to call when ZNetScene isn't ready.</summary>
        public static Sprite GetCachedSprite(string itemName)
        {
            if (string.IsNullOrEmpty(itemName)) return null;
            // Cached nulls are ignored, and misses are not stored, so a name that fails now is
            // tried again once ZNetScene or ObjectDB load.
            if (_spriteCache.TryGetValue(itemName, out var cached) && cached != null) return cached;
            var s = GetSpriteForPrefab(itemName);
            if (s != null) _spriteCache[itemName] = s;
            return s;
        }

        private static Sprite TrophySpriteFor(Character c)
        {
            string prefab = c.gameObject.name.Replace("(Clone)", "").Trim();
            string key = "creature:" + prefab;
            // Icons are cached per creature prefab, not per instance. The first drop whose prefab
            // name starts with "Trophy" and has an icon is used.
            if (_spriteCache.TryGetValue(key, out var cached) && cached != null) return cached;
            try
            {
                var cd = c.GetComponent<CharacterDrop>();
                if (cd != null && cd.m_drops != null)
                    foreach (var drop in cd.m_drops)
                    {
                        if (drop == null || drop.m_prefab == null) continue;
                        if (!drop.m_prefab.name.StartsWith("Trophy", StringComparison.OrdinalIgnoreCase)) continue;
                        var item = drop.m_prefab.GetComponent<ItemDrop>();
                        var icons = item?.m_itemData?.m_shared?.m_icons;
                        if (icons != null && icons.Length > 0) { _spriteCache[key] = icons[0]; return icons[0]; }
                    }
            }
            catch { }
            return null;
        }

        /// <summary>Sprite for a Quick Find entry: a trophy's icon for creature
        /// entries, the item's icon otherwise. Cached.</summary>
        public static Sprite GetEntryIcon(QuickEntry e)
        {
            string key = "entry:" + e.Id;
            if (_spriteCache.TryGetValue(key, out var cached) && cached != null) return cached;
            Sprite result = null;
            // Non-creature entries use their Icon name. Creature entries take the first ObjectDB
            // item whose name starts with "Trophy" and that the entry matches.
            if (!e.Creature)
                result = GetCachedSprite(e.Icon);
            else if (ObjectDB.instance != null && ObjectDB.instance.m_items != null)
                foreach (var go in ObjectDB.instance.m_items)
                {
                    if (go == null || !go.name.StartsWith("Trophy", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!e.Matches(go.name)) continue;
                    var icons = go.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons;
                    if (icons != null && icons.Length > 0) { result = icons[0]; break; }
                }
            if (result != null) _spriteCache[key] = result;
            return result;
        }

        private static Minimap.PinData AddPinWithSprite(Vector3 pos, string label, Sprite sprite)
        {
            // Always an Icon3 pin. A null sprite leaves the pin with the default Icon3 look.
            var pin = Minimap.instance.AddPin(pos, Minimap.PinType.Icon3, label, false, false, 0L, default);
            if (sprite != null) pin.m_icon = sprite;
            return pin;
        }

        /// <summary>Configure Quick Find entries: removes Quick Find pins of entries
        /// no longer active and scans right away. Returns the number of new pins.</summary>
        public static int SetQuickFind(List<QuickEntry> entries)
        {
            // Entries are copied, so later changes to the caller's list do not reach the scans.
            _activeQuick = entries.ToArray();
            var on = new HashSet<string>();
            // The "|" ends each id prefix, so an active id "ab" gives "qf_ab|" and does not keep
            // pins keyed "qf_abc|1_2".
            foreach (var qe in _activeQuick) on.Add("qf_" + qe.Id + "|");
            var stale = new List<string>();
            foreach (var key in _pins.Keys)
            {
                if (!key.StartsWith("qf_")) continue;
                bool keepIt = false;
                foreach (var prefix in on) if (key.StartsWith(prefix)) { keepIt = true; break; }
                if (!keepIt) stale.Add(key);
            }
            foreach (var key in stale)
            {
                if (Minimap.instance != null && _pins[key] != null) Minimap.instance.RemovePin(_pins[key]);
                _pins.Remove(key);
            }
            // An empty entry list still prunes every Quick Find pin above and then returns 0
            // without scanning.
            if (_activeQuick.Length == 0 || Minimap.instance == null) return 0;
            ZNetView[] views = UnityEngine.Object.FindObjectsOfType<ZNetView>();
            return ScanQuick(views);
        }

        private static int ScanQuick(ZNetView[] views)
        {
            if (_activeQuick.Length == 0 || Minimap.instance == null) return 0;
            int added = 0;
            // Collects every key matched this pass. A "qf_" pin missing from it is a candidate for
            // removal at the end.
            var alive = new HashSet<string>();
            foreach (var v in views)
            {
                if (v == null) continue;
                string name = v.gameObject.name;
                // Only entries that are neither creature nor chest entries match plain objects,
                // and the first match wins.
                QuickEntry match = null;
                foreach (var qe in _activeQuick)
                    if (!qe.Creature && !qe.Chest && qe.Matches(name)) { match = qe; break; }
                if (match == null) continue;
                // skip dropped items and player-build pieces
                if (v.GetComponent<ItemDrop>() != null || IsPlayerBuilt(v)) continue;
                // Player-built pieces, dropped items and picked pickables are skipped before a key
                // is made.
                var pickable = v.GetComponent<Pickable>();
                if (pickable != null && IsPickablePicked(pickable)) continue;
                Vector3 pos = v.transform.position;
                // Keys for objects use rounded position, "qf_<id>|x_z". Chest keys below reuse the
                // chest's "x_z" key. Creature keys use "c" plus the instance id.
                string key = $"qf_{match.Id}|{Mathf.RoundToInt(pos.x)}_{Mathf.RoundToInt(pos.z)}";
                alive.Add(key);
                if (_pins.ContainsKey(key)) continue;
                _pins[key] = AddPinWithSprite(pos, match.Name, GetCachedSprite(match.Icon));
                added++;
            }
            // storage chests holding a matching item: remember each one by its
            // position; the stability counter decides pinning. Chests need their own pass.
            bool wantChests = false;
            // The chest pass runs only when some active entry is a chest entry. NoteChest
            // refreshes _qfChests from every loaded container first.
            foreach (var q in _activeQuick) if (q.Chest) { wantChests = true; break; }
            if (wantChests)
            {
                try
                {
                    foreach (var c in UnityEngine.Object.FindObjectsOfType<Container>()) NoteChest(c);
                }
                catch (Exception ex) { LocationFinderPlugin.Log.LogWarning($"[LocationFinder] Chest scan failed: {ex.Message}"); }

                _chestScanCount++;
                if (_chestScanCount <= 2 || _chestScanCount % 15 == 0)
                    LocationFinderPlugin.Log.LogInfo($"[LocationFinder] Chest scan #{_chestScanCount}: {_chestSeen} containers seen, " +
                        $"{_chestNatural} natural, {_qfChests.Count} remembered, {_chestUnknown} not rolled yet.");
                // Reset after logging, so the next log line reports one scan's counts.
                _chestSeen = 0; _chestNatural = 0;
                // Match remembered chest contents against the active entries.
                foreach (var kvp in _qfChests)
                {
                    foreach (var qe in _activeQuick)
                    {
                        if (!qe.Chest) continue;
                        bool has = false;
                        foreach (var item in kvp.Value.items)
                            if (qe.Matches(item)) { has = true; break; }
                        string key = $"qf_{qe.Id}|{kvp.Key}";
                        if (!has) { _qfStable.Remove(key); continue; }
                        // Counts consecutive scans in which this chest matched the entry. A scan
                        // without a match removes the count. The first sighting gives 1 and no
                        // pin; the next gives 2 and the pin.
                        _qfStable.TryGetValue(key, out int st); _qfStable[key] = ++st;
                        alive.Add(key);
                        // An existing pin that matches again is cleared of its checked mark, so a
                        // refilled chest shows as active.
                        if (_pins.TryGetValue(key, out var existing))
                            { if (existing != null && existing.m_checked) existing.m_checked = false; }
                        else
                        {
                            if (st < 2) continue;   // debounce fresh sightings only
                            _pins[key] = AddPinWithSprite(kvp.Value.pos, qe.Name, GetCachedSprite(qe.Icon));
                            LocationFinderPlugin.Log.LogInfo($"[LocationFinder] Chest pin '{qe.Name}' at {kvp.Value.pos} — contents: {string.Join(", ", kvp.Value.items)}");
                            added++;
                        }
                    }
                }
            }
            // creature entries: live spawned, untamed instances by prefab name
            try
            {
                foreach (var c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
                    string prefab = c.gameObject.name.Replace("(Clone)", "").Trim();
                    QuickEntry match = null;
                    foreach (var qe in _activeQuick)
                        if (qe.Creature && qe.Matches(prefab)) { match = qe; break; }
                    if (match == null) continue;
                    // Creature keys carry "|c" plus the instance id, which the stale check below
                    // uses to tell creature pins from the rest.
                    string key = $"qf_{match.Id}|c{c.GetInstanceID()}";
                    alive.Add(key);
                    var pos = c.transform.position;
                    // The label is the creature's prefab name. Its trophy icon is used, else the
                    // entry's own icon.
                    if (_pins.TryGetValue(key, out var existing)) { if (existing != null) existing.m_pos = pos; }
                    else { _pins[key] = AddPinWithSprite(pos, prefab, TrophySpriteFor(c) ?? GetEntryIcon(match)); added++; }
                }
            }
            catch (Exception ex) { LocationFinderPlugin.Log.LogWarning($"[LocationFinder] Quick Find creature scan failed: {ex.Message}"); }

            // drop Quick Find pins that are gone: creatures no longer alive, and anything
            // within 60 m of the player not seen this scan (emptied chests stay, marked checked)
            var player = Player.m_localPlayer;
            List<string> stalePins = null;
            foreach (var kvp in _pins)
            {
                if (!kvp.Key.StartsWith("qf_") || alive.Contains(kvp.Key)) continue;
                // Detected by the "|c" marker written into creature keys.
                bool creatureKey = kvp.Key.IndexOf("|c", StringComparison.Ordinal) >= 0;
                // Holds for any Quick Find pin within 60 m of the player on the ground plane
                // (squared, 3600). Beyond that range an unseen object may just be unloaded, so its
                // pin is left alone.
                bool nearPlayer = player != null && kvp.Value != null
                    && new Vector2(kvp.Value.m_pos.x - player.transform.position.x, kvp.Value.m_pos.z - player.transform.position.z).sqrMagnitude < 60f * 60f;
                // A chest pin not seen this pass while the player is within 60 m keeps its pin and
                // is only marked checked.
                if (!creatureKey && nearPlayer && IsChestPinKey(kvp.Key))
                {
                    // chest we're standing at is now empty — keep the pin, mark it checked
                    if (kvp.Value != null && !kvp.Value.m_checked)
                    {
                        kvp.Value.m_checked = true;
                        LocationFinderPlugin.Log.LogInfo($"[LocationFinder] Chest now empty, marked checked: {kvp.Key}");
                    }
                    continue;
                }
                // Creature pins go as soon as the creature is missing, at any distance. Other
                // Quick Find pins go only when unseen within 60 m.
                if (creatureKey || nearPlayer)
                {
                    if (stalePins == null) stalePins = new List<string>();
                    stalePins.Add(kvp.Key);
                }
            }
            if (stalePins != null)
            {
                foreach (var key in stalePins)
                {
                    if (_pins[key] != null) Minimap.instance.RemovePin(_pins[key]);
                    _pins.Remove(key);
                    LocationFinderPlugin.Log.LogInfo($"[LocationFinder] Quick Find pin removed: {key}");
                }
            }
            if (added > 0) LocationFinderPlugin.Log.LogInfo($"[LocationFinder] Quick Find: {added} new pin(s).");
            return added;
        }

        private static void EnsureChestHashes()
        {
            if (_zdoHashTried) return;
            // Set before the lookup, so a failure is not retried and the warning is logged once.
            _zdoHashTried = true;
            try
            {
                Type t = typeof(ZNetView).Assembly.GetType("ZDOVars");
                FieldInfo fi = t?.GetField("s_items", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                FieldInfo fr = t?.GetField("s_addedDefaultItems", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (fi != null) _zdoItemsHash = (int)fi.GetValue(null);
                if (fr != null) _zdoRolledHash = (int)fr.GetValue(null);
            }
            catch { }
            // With no items hash, TryReadChestZdo returns false and NoteChest relies on the
            // inventory view alone.
            if (_zdoItemsHash == 0)
                LocationFinderPlugin.Log.LogWarning("[LocationFinder] Chest data hashes not found; using the chest's inventory view.");
        }

        private static string ItemName(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            // The prefab name ("BronzeArmorHelm"); falls back to the shared name without its "$item_" token.
            string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            // TrimStart drops every leading "$", and Replace removes each "item_" in the string.
            if (string.IsNullOrEmpty(name) && item.m_shared != null && !string.IsNullOrEmpty(item.m_shared.m_name))
                name = item.m_shared.m_name.TrimStart('$').Replace("item_", "");
            return name;
        }

        /// <summary>Reads the chest's saved contents from its ZDO. Returns false
        /// if it can't (caller falls back to the inventory view). An empty-but-rolled
        /// chest returns true with an empty list.</summary>
        private static bool TryReadChestZdo(Container c, out List<string> names)
        {
            names = null;
            EnsureChestHashes();
            if (_zdoItemsHash == 0) return false;
            try
            {
                var zdo = c.GetComponent<ZNetView>()?.GetZDO();
                if (zdo == null) return false;
                // The rolled flag is read only when its hash was found. Otherwise a chest with no
                // saved items counts as not there yet.
                bool hasDefaults = _zdoRolledHash != 0 && zdo.GetBool(_zdoRolledHash, false);
                // A missing or empty byte array is authoritative only for a rolled chest: it then
                // returns true with an empty list.
                byte[] data = zdo.GetByteArray(_zdoItemsHash, null);
                if (data == null || data.Length == 0)
                {
                    // rolled-but-saved-empty is authoritative; otherwise not there yet
                    if (!hasDefaults) return false;
                    names = new List<string>();
                    return true;
                }
                // Unpack into a fresh temporary inventory sized like the chest.
                int w = 8, h = 4;
                // Defaults to 8 by 4 when the size fields are not found. Each dimension is at
                // least 1.
                FieldInfo fw = typeof(Container).GetField("m_width", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo fh = typeof(Container).GetField("m_height", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (fw != null) w = Math.Max(1, (int)fw.GetValue(c));
                if (fh != null) h = Math.Max(1, (int)fh.GetValue(c));
                // A detached temporary inventory, so loading the saved bytes does not touch the
                // chest's own inventory.
                var inv = new Inventory("lf_tmp", null, w, h);
                inv.Load(new ZPackage(data));
                names = new List<string>();
                foreach (var it in inv.GetAllItems())
                {
                    string n = ItemName(it);
                    if (!string.IsNullOrEmpty(n)) names.Add(n);
                }
                return true;
            }
            catch (Exception ex)
            {
                if (!_zdoParseWarned)
                {
                    _zdoParseWarned = true;
                    LocationFinderPlugin.Log.LogWarning($"[LocationFinder] Couldn't read chest data ({ex.GetType().Name}: {ex.Message}); using inventory view.");
                }
                return false;
            }
        }

        /// <summary>True for anything a player built; such pieces get no Quick Find pins.</summary>
        private static bool IsPlayerBuilt(UnityEngine.Component c)
        {
            try
            {
                var piece = c.GetComponent<Piece>();
                return piece != null && piece.IsPlacedByPlayer();
            }
            catch { return false; }
        }

        /// <summary>Remember a natural storage chest's contents by position.
        /// Player-built chests are skipped; a chest that reads empty is forgotten.</summary>
        private static void NoteChest(Container c)
        {
            if (c == null) return;
            _chestSeen++;
            if (IsPlayerBuilt(c)) return;       // player chests stay out of every Quick Find path
            _chestNatural++;
            // The inventory view is the base; the ZDO contents, when readable, take precedence.
            Inventory inv;
            // A container whose inventory throws or is null is counted as natural but not
            // recorded.
            try { inv = c.GetInventory(); } catch { return; }
            if (inv == null) return;
            Vector3 pos = c.transform.position;
            // Same "x_z" key form as the chest registry. ScanQuick appends it to "qf_<id>|" for
            // chest pins.
            string key = $"{Mathf.RoundToInt(pos.x)}_{Mathf.RoundToInt(pos.z)}";
            // diagnostics: the chest's ZDO id for the log
            string id = "";
            try { var z = c.GetComponent<ZNetView>()?.GetZDO(); if (z != null) id = $"{z.m_uid}"; } catch { }
            var invNames = new List<string>();
            foreach (var it in inv.GetAllItems()) { string n = ItemName(it); if (!string.IsNullOrEmpty(n)) invNames.Add(n); }
            List<string> items;
            // Readable ZDO contents replace the inventory names. A mismatch between the two is
            // logged at most 20 times in all.
            if (TryReadChestZdo(c, out var zdoNames))
            {
                items = zdoNames;
                if (string.Join(",", zdoNames) != string.Join(",", invNames) && _chestMismatchLogged < 20)
                {
                    _chestMismatchLogged++;
                    LocationFinderPlugin.Log.LogInfo($"[LocationFinder] Chest view mismatch at {pos} (id {id}): inventory shows [{string.Join(", ", invNames)}], " +
                        $"saved data says [{string.Join(", ", zdoNames)}] — trusting saved data.");
                }
            }
            else
            {
                // With the hashes known and no parse failure so far, an unreadable ZDO means
                // contents are not there yet. The chest is counted unknown and forgotten instead
                // of trusting the inventory view.
                if (_zdoItemsHash != 0 && !_zdoParseWarned) { _chestUnknown++; _qfChests.Remove(key); return; }
                items = invNames;
            }
            // Contents are compared as comma-joined names in order, so a reordering also counts as
            // a change.
            bool fresh = !_qfChests.ContainsKey(key);
            if (!fresh && string.Join(",", _qfChests[key].items) != string.Join(",", items))
                LocationFinderPlugin.Log.LogInfo($"[LocationFinder] Chest changed: {c.gameObject.name.Replace("(Clone)","")} at {pos} — now: " + (items.Count == 0 ? "(empty)" : string.Join(", ", items)));
            // A chest that reads empty is dropped from memory. Its stability counts are then
            // removed by ScanQuick on the next pass, since no items match.
            if (items.Count == 0) _qfChests.Remove(key);
            else _qfChests[key] = (pos, items);
            // First sightings with items are logged, up to 25 in all.
            if (fresh && items.Count > 0 && _chestDiagLogged < 25)
            {
                _chestDiagLogged++;
                LocationFinderPlugin.Log.LogInfo($"[LocationFinder] Chest noted: {c.gameObject.name.Replace("(Clone)","")} at {pos} (id {id}) — {string.Join(", ", items)}");
            }
        }

        private static bool IsChestPinKey(string key)
        {
            // Chest pin keys are told apart by id prefix alone. A key counts only while its entry
            // is active and is a chest entry.
            foreach (var e in _activeQuick)
                if (e.Chest && key.StartsWith($"qf_{e.Id}|", StringComparison.Ordinal)) return true;
            return false;
        }

        private static bool IsPickablePicked(Pickable p)
        {
            try
            {
                // Reflected on every call. A missing field or a failed read counts as not picked.
                var f = typeof(Pickable).GetField("m_picked", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                return f != null && (bool)f.GetValue(p);
            }
            catch { return false; }
        }

        private static Minimap.PinData AddPinWithIcon(
            Vector3 pos, string label,
            string iconPrefabName = null,
            Minimap.PinType pinType = Minimap.PinType.Icon3)
        {
            // The label and pin type go to Minimap.AddPin. A missing sprite keeps the type's
            // default icon, and each hit or miss is logged.
            var pin   = Minimap.instance.AddPin(pos, pinType, label,
                            false, false, 0L, default);

            if (!string.IsNullOrEmpty(iconPrefabName))
            {
                var sprite = GetSpriteForPrefab(iconPrefabName);
                if (sprite != null)
                {
                    pin.m_icon = sprite;
                    LocationFinderPlugin.Log.LogInfo($"[LocationFinder] Icon set: '{iconPrefabName}' -> '{sprite.name}'");
                }
                else
                    LocationFinderPlugin.Log.LogInfo($"[LocationFinder] Icon MISS: '{iconPrefabName}'");
            }

            return pin;
        }

        private static FieldInfo FindLocationInstancesField()
        {
            // The non-public field by its known name is tried first.
            var fi = typeof(ZoneSystem).GetField("m_locationInstances",
                BindingFlags.NonPublic | BindingFlags.Instance);
            if (fi != null) return fi;
            // Failing that, the first instance field of a generic type with two arguments whose
            // second type name contains "LocationInstance" is taken. Null if none matches.
            foreach (var f in typeof(ZoneSystem).GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic))
            {
                var ft = f.FieldType;
                if (!ft.IsGenericType) continue;
                var args = ft.GetGenericArguments();
                if (args.Length == 2 && args[1].Name.Contains("LocationInstance")) return f;
            }
            return null;
        }
    }
}
