/*
 * Registers a BepInEx plugin for the Valheim process. When the plugin wakes, it binds its config
 * settings, applies its Harmony patches and loads assets. The HUD and zone-system lifecycle
 * patches are applied directly, so a failure there throws out of Awake; the rest go through
 * SafePatch, which logs a warning and carries on. The static Log and config entries are set once
 * in Awake and read by the patch classes. WorldMapPinner.Shutdown is called on application quit
 * and on plugin destroy, and destroy also removes this instance's patches.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using LocationFinder.Core;
using LocationFinder.Patches;
using LocationFinder.UI;

namespace LocationFinder;

[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
[BepInProcess("valheim.exe")]
public class LocationFinderPlugin : BaseUnityPlugin
{
    public const string PluginGUID    = "TelmeRa.LocationFinder";
    public const string PluginName    = "Location Finder";
    public const string PluginVersion = "1.0.50";

    /// <summary>
    /// Assigned at the start of Awake, so code that logs through it (such as the HUD patch) relies
    /// on Awake having run first.
    /// </summary>
    public static BepInEx.Logging.ManualLogSource Log = null!;

    public static ConfigEntry<KeyCode> PanelKey        = null!;
    public static ConfigEntry<float>   ServerSearchRadius = null!;
    public static ConfigEntry<bool>    ServerFullMap      = null!;
    public static ConfigEntry<bool>    ExportWorldLocations = null!;
    public static ConfigEntry<bool>    ShareToMapTable      = null!;

    /// <summary>
    /// Patches are applied under PluginGUID as the Harmony id, which is what UnpatchSelf in
    /// OnDestroy removes.
    /// </summary>
    private readonly Harmony _harmony = new(PluginGUID);

    private void Awake()
    {
        Log = Logger;

        // Config.Bind returns the value already stored in the config file when the key exists; the
        // default here is used only when it is absent.
        PanelKey = Config.Bind("General", "PanelKey", KeyCode.Quote,
            "Key to open/close the Location Finder panel (default: ' key)");

        ServerSearchRadius = Config.Bind("Servers", "ServerSearchRadius", 400f,
            "On a SERVER, locations are pinned as they load near you, within this many meters of your character. Private and player-hosted worlds always find everything world-wide and ignore this. 0 = no limit (everything the game has loaded around you).");

        ServerFullMap = Config.Bind("Servers", "ServerFullMap", false,
            "Advanced. On a server, also try to load the WHOLE map (from a saved world export or a server-side component) instead of only searching near you. Off by default.");

        ExportWorldLocations = Config.Bind("Servers", "ExportWorldLocations", false,
            "Advanced. Only needed with ServerFullMap. Saves each world's location list to the config folder whenever you load it locally (e.g. a copy of a server's world file), so it can be loaded when you join that same world on a server.");

        ShareToMapTable = Config.Bind("Sharing", "ShareToMapTable", false,
            "If true, when you record your map on a Cartography Table, Location Finder's pins are included so friends (even without the mod) can copy them onto their own maps. Your own saved pins are not affected; the mod's pins stay session-only for you.");

        // Shutdown is reached from here and again from OnDestroy, so it may run more than once
        // while the game exits.
        Application.quitting += OnQuitting;

        // These three are patched without a try/catch. If one fails, the exception leaves Awake,
        // and the later patches and the asset load never run.
        _harmony.CreateClassProcessor(typeof(Patch_HudAwake)).Patch();
        _harmony.CreateClassProcessor(typeof(Patch_ZoneSystemStart)).Patch();
        _harmony.CreateClassProcessor(typeof(Patch_ZoneSystemOnDestroy)).Patch();
        // ZoneSystem.Awake feeds the same BeginInit as Start, but only as an optional patch.
        SafePatch(typeof(Patch_ZoneSystemAwake));

        SafePatch(typeof(Patch_GameCameraUpdateCamera));
        SafePatch(typeof(Patch_GameCameraMouseCapture));
        SafePatch(typeof(Patch_PlayerUpdate));
        SafePatch(typeof(Patch_PlayerFixedUpdate));
        SafePatch(typeof(Patch_PlayerTakeInput));
        SafePatch(typeof(Patch_HumanoidStartAttack));
        SafePatch(typeof(Patch_HumanoidUpdateEquipment));
        
        SafePatch(typeof(Patch_ChatUpdate));
        SafePatch(typeof(Patch_ChatHasFocus));
        SafePatch(typeof(Patch_MenuUpdate));
        SafePatch(typeof(Patch_TerminalUpdate));
        
        SafePatch(typeof(Patch_MinimapUpdate));
        SafePatch(typeof(Patch_MinimapSetMapMode));
        
        SafePatch(typeof(Patch_MinimapUpdateMap));
        SafePatch(typeof(Patch_MinimapOnMapLeftDown));
        SafePatch(typeof(Patch_MinimapOnMapLeftUp));
        SafePatch(typeof(Patch_MinimapOnMapDblClick));
        SafePatch(typeof(Patch_MinimapOnMapLeftClick));
        SafePatch(typeof(Patch_MinimapOnMapMiddleClick));
        SafePatch(typeof(Patch_MinimapOnMapRightClick));

        SafePatch(typeof(Patch_ContainerAwake));
        SafePatch(typeof(Patch_LeviathanAwake));
        SafePatch(typeof(Patch_PickableAwake));
        SafePatch(typeof(Patch_PickableInteract));

        SafePatch(typeof(Patch_MapTableOnWrite));

        // Assets load after every patch has been attempted. The log line shows the bound key
        // value, not the default.
        LocationFinder.Core.Assets.Load();
        Log.LogInfo($"{PluginName} {PluginVersion} loaded. Press {PanelKey.Value} to open.");
    }

    /// <summary>
    /// Catches any exception from building or applying the patch and logs only its message. A
    /// missing game method then disables just that one patch class.
    /// </summary>
    private void SafePatch(System.Type patchType)
    {
        try
        {
            _harmony.CreateClassProcessor(patchType).Patch();
        }
        catch (System.Exception ex)
        {
            Log.LogWarning($"[LocationFinder] Optional patch {patchType.Name} failed: {ex.Message}");
        }
    }

    private void OnQuitting()
    {
        LocationFinder.Core.WorldMapPinner.Shutdown();
    }

    private void OnDestroy()
    {
        LocationFinder.Core.WorldMapPinner.Shutdown();
        // Unpatching comes after Shutdown, so the pinner is stopped while the patches are still in
        // place.
        _harmony.UnpatchSelf();
    }
}
