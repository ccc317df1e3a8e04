/*
 * Harmony patches that tie game object lifecycles to WorldMapPinner and let the LocationPanel take
 * over input. Zone system Start and Awake begin pinner init, and OnDestroy shuts it down.
 * Containers, leviathans and pickables are registered as they wake, and a pickable is unregistered
 * after Interact. Most prefixes skip the original method while the panel blocks input, and the
 * ones that take an instance only do so for the local player. The minimap hooks test whether the
 * mouse is over the panel, and SetMapMode tests whether the panel is visible. The camera patch
 * saves look angles when blocking starts and restores them when it ends, and the map-table patch
 * switches pin saving on only around a write.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using LocationFinder.Core;
using LocationFinder.UI;

namespace LocationFinder.Patches;

/// <summary>
/// Runs after Hud.Awake, so each Hud GameObject gets its own LocationPanel component.
/// </summary>
[HarmonyPatch(typeof(Hud), "Awake")]
public static class Patch_HudAwake
{
    [HarmonyPostfix]
    public static void Postfix(Hud __instance)
    {
        __instance.gameObject.AddComponent<LocationPanel>();
        LocationFinderPlugin.Log.LogInfo("Location Finder UI attached.");
    }
}

[HarmonyPatch(typeof(ZoneSystem), "Start")]
public static class Patch_ZoneSystemStart
{

    [HarmonyPostfix]
    public static void Postfix(ZoneSystem __instance)
    {
        // User categories are loaded before BeginInit on every ZoneSystem start.
        LocationConfig.LoadUserCategories();
        WorldMapPinner.BeginInit(__instance);
    }
}

/// <summary>
/// Together with the Start patch, BeginInit is reached twice for the same ZoneSystem: once from
/// Awake and again from Start.
/// </summary>
[HarmonyPatch(typeof(ZoneSystem), "Awake")]
public static class Patch_ZoneSystemAwake
{
    [HarmonyPostfix]
    public static void Postfix(ZoneSystem __instance) => WorldMapPinner.BeginInit(__instance);
}

[HarmonyPatch(typeof(ZoneSystem), "OnDestroy")]
public static class Patch_ZoneSystemOnDestroy
{
    [HarmonyPostfix]
    public static void Postfix() => WorldMapPinner.Shutdown();
}

[HarmonyPatch(typeof(Container), "Awake")]
public static class Patch_ContainerAwake
{
    [HarmonyPostfix]
    public static void Postfix(Container __instance)
    {
        // The coroutine runs on the container itself, so it stops if the container is destroyed.
        // The null check after the wait also catches a destroyed object through Unity's overloaded
        // equality.
        if (__instance != null) __instance.StartCoroutine(IndexAfterLoad(__instance));
    }

    private static IEnumerator IndexAfterLoad(Container container)
    {
        // Registration waits 0.1 seconds of scaled game time after Awake.
        yield return new WaitForSeconds(0.1f);
        if (container != null) WorldMapPinner.RegisterContainer(container);
    }
}

[HarmonyPatch(typeof(Leviathan), "Awake")]
public static class Patch_LeviathanAwake
{
    [HarmonyPostfix]
    public static void Postfix(Leviathan __instance)
    {
        // Only the position at Awake time is passed, so later movement of the leviathan is not
        // reported from here.
        if (__instance != null) WorldMapPinner.RegisterLeviathan(__instance.transform.position);
    }
}

[HarmonyPatch(typeof(Pickable), "Awake")]
public static class Patch_PickableAwake
{
    [HarmonyPostfix]
    public static void Postfix(Pickable __instance)
    {
        if (__instance != null) WorldMapPinner.RegisterPickable(__instance);
    }
}

[HarmonyPatch(typeof(Pickable), "Interact")]
public static class Patch_PickableInteract
{
    [HarmonyPostfix]
    public static void Postfix(Pickable __instance)
    {
        // The postfix does not look at Interact's outcome, so the pickable is unregistered after
        // every Interact call on it.
        if (__instance != null) WorldMapPinner.UnregisterPickable(__instance);
    }
}

[HarmonyPatch(typeof(Player), "Update")]
public static class Patch_PlayerUpdate
{
    [HarmonyPrefix]
    public static bool Prefix(Player __instance)
    {
        // Other players always run normally. Returning false skips the original Update only for
        // the local player, and only while the panel blocks input.
        if (__instance != Player.m_localPlayer) return true;
        if (LocationPanel.Instance != null && LocationPanel.Instance.IsBlockingInput) return false;
        return true;
    }
}

[HarmonyPatch(typeof(Player), "FixedUpdate")]
public static class Patch_PlayerFixedUpdate
{
    [HarmonyPrefix]
    public static bool Prefix(Player __instance)
    {
        // Uses the same gate as Update: the local player's FixedUpdate is skipped entirely while
        // blocking.
        if (__instance != Player.m_localPlayer) return true;
        if (LocationPanel.Instance != null && LocationPanel.Instance.IsBlockingInput) return false;
        return true;
    }
}

[HarmonyPatch(typeof(Player), "TakeInput")]
public static class Patch_PlayerTakeInput
{
    [HarmonyPrefix]
    public static bool Prefix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return true;
        if (LocationPanel.Instance != null && LocationPanel.Instance.IsBlockingInput) return false;
        return true;
    }
}

[HarmonyPatch(typeof(Humanoid), "StartAttack")]
public static class Patch_HumanoidStartAttack
{
    [HarmonyPrefix]
    public static bool Prefix(Humanoid __instance, ref bool __result)
    {
        // Reference comparison with the local player lets every other Humanoid through. When
        // skipping, __result is forced to false so callers see the attack as not started.
        if (__instance != Player.m_localPlayer) return true;
        if (LocationPanel.Instance != null && LocationPanel.Instance.IsBlockingInput)
        {
            __result = false;
            return false;
        }
        return true;
    }
}

[HarmonyPatch(typeof(Humanoid), "UpdateEquipment")]
public static class Patch_HumanoidUpdateEquipment
{
    [HarmonyPrefix]
    public static bool Prefix(Humanoid __instance)
    {
        if (__instance != Player.m_localPlayer) return true;
        if (LocationPanel.Instance != null && LocationPanel.Instance.IsBlockingInput) return false;
        return true;
    }
}

[HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
public static class Patch_GameCameraUpdateCamera
{
    /// <summary>
    /// Holds the previous call's blocking state, so angles are saved only on the first blocking
    /// frame and restored only on the first frame after blocking ends.
    /// </summary>
    private static bool _wasBlocking = false;
    /// <summary>
    /// Looked up once by reflection. If a field is missing, the null-forgiving access throws inside
    /// the try below, and the empty catch leaves the angles unsaved or unrestored.
    /// </summary>
    private static readonly FieldInfo? s_yawField = typeof(Player).GetField("m_lookYaw", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo? s_pitchField = typeof(Player).GetField("m_lookPitch", BindingFlags.Instance | BindingFlags.NonPublic);
    private static Quaternion _savedYaw;
    private static float _savedPitch;
    private static Player? _savedFor;

    [HarmonyPrefix]
    public static bool Prefix()
    {
        bool blocking = LocationPanel.Instance != null && LocationPanel.Instance.IsBlockingInput;
        if (blocking)
        {
            if (!_wasBlocking && Player.m_localPlayer != null)
            {
                try {
                    // _savedFor is set only after both reads succeed. If the pitch read fails, it
                    // stays null, because it was never set or was cleared on the last restore, and
                    // no restore happens later.
                    _savedYaw = (Quaternion)s_yawField!.GetValue(Player.m_localPlayer)!;
                    _savedPitch = (float)s_pitchField!.GetValue(Player.m_localPlayer)!;
                    _savedFor = Player.m_localPlayer;
                } catch { }
            }
            _wasBlocking = true;
            // Skipping UpdateCamera freezes the view, and ResetInputAxes zeroes axes and buttons
            // for this frame so mouse motion is not picked up while blocking.
            Input.ResetInputAxes();
            return false;
        }
        else
        {
            if (_wasBlocking)
            {
                _wasBlocking = false;
                // Only the player whose angles were saved gets them back, and only once.
                if (Player.m_localPlayer != null && Player.m_localPlayer == _savedFor)
                {
                    try {
                        s_yawField!.SetValue(Player.m_localPlayer, _savedYaw);
                        s_pitchField!.SetValue(Player.m_localPlayer, _savedPitch);
                    } catch { }
                }
                // Cleared even when the local player changed meanwhile, so saved angles never
                // carry over to a different player.
                _savedFor = null;
                // Axes are reset once more on the first unblocked frame before UpdateCamera runs
                // again.
                Input.ResetInputAxes();
            }
            return true;
        }
    }
}

[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
public static class Patch_GameCameraMouseCapture
{
    [HarmonyPrefix]
    public static bool Prefix()
    {
        // While blocking, the camera's own mouse-capture handling is skipped.
        if (LocationPanel.Instance != null && LocationPanel.Instance.IsBlockingInput) return false;
        return true;
    }
}

[HarmonyPatch(typeof(Chat), "Update")]
public static class Patch_ChatUpdate
{
    [HarmonyPrefix]
    public static bool Prefix()
    {
        if (LocationPanel.Instance != null && LocationPanel.Instance.IsBlockingInput) return false;
        return true;
    }
}

[HarmonyPatch(typeof(Chat), "HasFocus")]
public static class Patch_ChatHasFocus
{
    [HarmonyPostfix]
    public static void Postfix(ref bool __result)
    {
        // Chat.Update is also skipped while blocking, and this postfix makes HasFocus report false
        // for the same period.
        if (LocationPanel.Instance != null && LocationPanel.Instance.IsBlockingInput)
            __result = false;
    }
}

[HarmonyPatch(typeof(Menu), "Update")]
public static class Patch_MenuUpdate
{
    [HarmonyPrefix]
    public static bool Prefix()
    {
        if (LocationPanel.Instance != null && LocationPanel.Instance.IsBlockingInput) return false;
        return true;
    }
}

[HarmonyPatch(typeof(Terminal), "Update")]
public static class Patch_TerminalUpdate
{
    [HarmonyPrefix]
    public static bool Prefix()
    {
        if (LocationPanel.Instance != null && LocationPanel.Instance.IsBlockingInput) return false;
        return true;
    }
}

[HarmonyPatch(typeof(Minimap), "Update")]
public static class Patch_MinimapUpdate
{
    [HarmonyPrefix]
    public static bool Prefix()
    {
        // Minimap.Update always runs; while blocking, it only sees cleared input axes.
        if (LocationPanel.Instance != null && LocationPanel.Instance.IsBlockingInput)
            Input.ResetInputAxes();
        return true;
    }
}

[HarmonyPatch(typeof(Minimap), "SetMapMode")]
public static class Patch_MinimapSetMapMode
{
    [HarmonyPrefix]
    public static bool Prefix()
    {
        // Gated on IsVisible, not IsBlockingInput, so any map-mode change is refused while the
        // panel is shown.
        if (LocationPanel.Instance != null && LocationPanel.Instance.IsVisible) return false;
        return true;
    }
}

[HarmonyPatch(typeof(Minimap), "UpdateMap")]
public static class Patch_MinimapUpdateMap
{
    [HarmonyPrefix]
    public static bool Prefix()
    {
        // This and the click handlers below are skipped only while the mouse is over the panel, so
        // pointer actions there don't reach the map.
        if (LocationPanel.Instance != null && LocationPanel.Instance.IsMouseOverPanel) return false;
        return true;
    }
}

[HarmonyPatch(typeof(Minimap), "OnMapLeftDown")]
public static class Patch_MinimapOnMapLeftDown
{
    [HarmonyPrefix]
    public static bool Prefix()
    {
        if (LocationPanel.Instance != null && LocationPanel.Instance.IsMouseOverPanel) return false;
        return true;
    }
}

[HarmonyPatch(typeof(Minimap), "OnMapLeftUp")]
public static class Patch_MinimapOnMapLeftUp
{
    [HarmonyPrefix]
    public static bool Prefix()
    {
        if (LocationPanel.Instance != null && LocationPanel.Instance.IsMouseOverPanel) return false;
        return true;
    }
}

[HarmonyPatch(typeof(Minimap), "OnMapDblClick")]
public static class Patch_MinimapOnMapDblClick
{
    [HarmonyPrefix]
    public static bool Prefix()
    {
        if (LocationPanel.Instance != null && LocationPanel.Instance.IsMouseOverPanel) return false;
        return true;
    }
}

[HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
public static class Patch_MinimapOnMapLeftClick
{
    [HarmonyPrefix]
    public static bool Prefix()
    {
        if (LocationPanel.Instance != null && LocationPanel.Instance.IsMouseOverPanel) return false;
        return true;
    }
}

[HarmonyPatch(typeof(Minimap), "OnMapMiddleClick")]
public static class Patch_MinimapOnMapMiddleClick
{
    [HarmonyPrefix]
    public static bool Prefix()
    {
        if (LocationPanel.Instance != null && LocationPanel.Instance.IsMouseOverPanel) return false;
        return true;
    }
}

/// <summary>
/// No target is named in the attribute; the method is chosen at runtime by TargetMethod.
/// </summary>
[HarmonyPatch]
public static class Patch_MinimapOnMapRightClick
{
    private static MethodBase? _target;
    private static bool _searched;

    /// <summary>
    /// Searches at most once and caches the result, including a null. Exact names are tried first
    /// in the listed order, each needing a void, parameterless method; then any such method whose
    /// name contains "RightClick" in any case. For example, without OnMapRightClick but with
    /// RemovePinUnderPointer, the latter is chosen.
    /// </summary>
    private static MethodBase? Find()
    {
        if (_searched) return _target;
        _searched = true;
        // DeclaredOnly restricts the search to methods declared on Minimap itself, leaving out
        // inherited ones.
        const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;

        foreach (var name in new[] { "OnMapRightClick", "RemovePinUnderPointer" })
        {
            foreach (var m in typeof(Minimap).GetMethods(all))
            {
                if (m.Name == name && m.ReturnType == typeof(void) && m.GetParameters().Length == 0)
                {
                    _target = m;
                    return _target;
                }
            }
        }

        foreach (var m in typeof(Minimap).GetMethods(all))
        {
            if (m.Name.IndexOf("RightClick", StringComparison.OrdinalIgnoreCase) >= 0 && m.ReturnType == typeof(void) && m.GetParameters().Length == 0 && !m.IsGenericMethod)
            {
                _target = m;
                return _target;
            }
        }

        return null;
    }

    /// <summary>
    /// Returning false makes Harmony skip this patch class instead of failing, so nothing reaches
    /// SafePatch's warning when no method matches.
    /// </summary>
    [HarmonyPrepare]
    public static bool Prepare() => Find() != null;

    [HarmonyTargetMethod]
    public static MethodBase? TargetMethod() => Find();

    [HarmonyPrefix]
    public static bool Prefix()
    {
        if (LocationPanel.Instance != null && LocationPanel.Instance.IsMouseOverPanel) return false;
        return true;
    }
}

[HarmonyPatch(typeof(MapTable), "OnWrite")]
public static class Patch_MapTableOnWrite
{
    /// <summary>
    /// A void prefix never skips OnWrite; it only switches pin saving on first, and only when
    /// ShareToMapTable is enabled.
    /// </summary>
    [HarmonyPrefix]
    public static void Prefix()
    {
        if (LocationFinderPlugin.ShareToMapTable != null && LocationFinderPlugin.ShareToMapTable.Value)
            WorldMapPinner.SetPinsSaved(true);
    }

    /// <summary>
    /// Runs after OnWrite whether or not it threw. Returning __exception rethrows the same
    /// exception, or none when it is null.
    /// </summary>
    [HarmonyFinalizer]
    public static Exception? Finalizer(Exception? __exception)
    {
        // Reset to false unconditionally, even when sharing was off and the prefix never set it.
        WorldMapPinner.SetPinsSaved(false);
        return __exception;
    }
}
