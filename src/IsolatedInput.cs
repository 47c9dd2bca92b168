/*
 * Installs Harmony patches, found by reflection on game and Unity types looked up by name, that
 * cut the game off from mouse and keyboard while the sign panel is open. The patches stay in place
 * for the whole session, and each one checks SignEditor.Blocking on every call and does nothing
 * when it is false. MouseFree unlocks and shows the cursor and zeroes mouse deltas. KeyGuard makes
 * button, key, axis and scroll reads come back empty and stops player input, but hands a cancel
 * press to SignEditor.QueueCancel. Types or methods that are not found are skipped.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Signwright;

// Frees the cursor and zeroes mouse look while the sign panel is open.
internal static class MouseFree
{
    public static void Patch(Harmony harmony)
    {
        // A missing GameCamera or ZInput type, or a missing LateUpdate, just leaves those patches
        // out.
        var gameCamera = AccessTools.TypeByName("GameCamera");
        if (gameCamera != null)
        {
            var late = AccessTools.Method(gameCamera, "LateUpdate");
            if (late != null)
                harmony.Patch(late,
                    postfix: new HarmonyMethod(typeof(MouseFree), nameof(AfterCamera)));

            // Matches by substring, so every declared method whose name contains MouseCapture gets
            // the prefix, plus the one named exactly UpdateCursor.
            foreach (var m in AccessTools.GetDeclaredMethods(gameCamera))
                if (m.Name.IndexOf("MouseCapture", StringComparison.Ordinal) >= 0 || m.Name == "UpdateCursor")
                    harmony.Patch(m, prefix: new HarmonyMethod(typeof(MouseFree), nameof(SkipCapture)));
        }

        var zInput = AccessTools.TypeByName("ZInput");
        if (zInput == null) return;

        // Only overloads returning Vector2 are patched, because ZeroDelta writes a Vector2 result.
        foreach (var m in AccessTools.GetDeclaredMethods(zInput))
            if (m.Name == "GetMouseDelta" && m.ReturnType == typeof(Vector2))
                harmony.Patch(m, postfix: new HarmonyMethod(typeof(MouseFree), nameof(ZeroDelta)));
    }

    /// <summary>
    /// Prefix: returning false skips the camera's own capture logic while the panel is open, and
    /// returning true leaves it untouched otherwise.
    /// </summary>
    private static bool SkipCapture()
    {
        if (!SignEditor.Blocking) return true;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        return false;
    }

    /// <summary>
    /// Postfix on LateUpdate, so the cursor is unlocked and visible again after the camera's frame
    /// update has run, whatever that update set.
    /// </summary>
    private static void AfterCamera()
    {
        if (!SignEditor.Blocking) return;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    private static void ZeroDelta(ref Vector2 __result)
    {
        if (SignEditor.Blocking) __result = Vector2.zero;
    }
}

// Swallows button and key reads, scroll and axes, and player input while the sign is open.
internal static class KeyGuard
{
    public static void Patch(Harmony harmony)
    {
        // One prefix instance is shared by every button and key patch.
        var deny = new HarmonyMethod(typeof(KeyGuard), nameof(Deny));
        var zInput = AccessTools.TypeByName("ZInput");
        if (zInput != null)
            foreach (var m in AccessTools.GetDeclaredMethods(zInput))
            {
                // Every declared ZInput method is offered to both helpers, and each helper ignores
                // names and return types it does not handle.
                TryPatch(harmony, m, deny);
                TryQuietScroll(harmony, m);
            }

        // Reads through the Unity input manager have to go quiet too.
        var unityInput = AccessTools.TypeByName("UnityEngine.Input");
        if (unityInput != null)
        {
            foreach (var m in unityInput.GetMethods(BindingFlags.Static | BindingFlags.Public))
            {
                TryPatch(harmony, m, deny);
                TryQuietScroll(harmony, m);
            }

            // The scroll getter is also handed over by its accessor name, get_mouseScrollDelta,
            // which TryQuietScroll matches explicitly.
            var delta = unityInput.GetProperty("mouseScrollDelta");
            var getBody = delta != null ? delta.GetGetMethod() : null;
            if (getBody != null) TryQuietScroll(harmony, getBody);
        }

        var block = new HarmonyMethod(typeof(KeyGuard), nameof(BlockTakeInput));
        foreach (var typeName in new[] { "Player", "PlayerController" })
        {
            var player = AccessTools.TypeByName(typeName);
            if (player == null) continue;
            foreach (var m in AccessTools.GetDeclaredMethods(player))
            {
                // Only a bool-returning TakeInput is patched, as BlockTakeInput supplies a bool
                // result. A failure is logged and the loop moves on.
                if (m.Name != "TakeInput" || m.ReturnType != typeof(bool)) continue;
                try { harmony.Patch(m, prefix: block); }
                catch (Exception e) { Plugin.Log?.LogWarning($"Could not block {typeName}.TakeInput: {e.Message}"); }
            }
        }

        // Report text input as visible while the editor is open.
        var textInput = AccessTools.TypeByName("TextInput");
        var isVisible = textInput != null
            ? AccessTools.Method(textInput, "IsVisible")
            : null;
        if (isVisible != null && isVisible.ReturnType == typeof(bool))
        {
            try
            {
                harmony.Patch(isVisible,
                    postfix: new HarmonyMethod(typeof(KeyGuard), nameof(PretendTyping)));
            }
            catch (Exception e) { Plugin.Log?.LogWarning($"Could not mark the editor as typing: {e.Message}"); }
        }
    }

    private static void TryQuietScroll(Harmony harmony, MethodInfo method)
    {
        if (method == null) return;
        var name = method.Name;
        // GetAxis and GetAxisRaw are caught whatever axis name is passed, so every axis reads 0
        // while blocking, not only the scroll wheel.
        var axis = name == "GetAxis" || name == "GetAxisRaw";
        var wheel = name.IndexOf("Scroll", StringComparison.OrdinalIgnoreCase) >= 0
                    || name == "get_mouseScrollDelta";
        if (!axis && !wheel) return;

        HarmonyMethod post = null;
        // The postfix's ref parameter must match the return type. A method returning anything
        // else, such as bool, is left alone.
        if (method.ReturnType == typeof(float)) post = new HarmonyMethod(typeof(KeyGuard), nameof(QuietFloat));
        else if (method.ReturnType == typeof(Vector2)) post = new HarmonyMethod(typeof(KeyGuard), nameof(QuietVector));
        if (post == null) return;

        try
        {
            harmony.Patch(method, postfix: post);
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning($"Could not quiet scroll on {method.DeclaringType}.{name}: {e.Message}");
        }
    }

    private static void QuietFloat(ref float __result)
    {
        if (SignEditor.Blocking) __result = 0f;
    }

    private static void QuietVector(ref Vector2 __result)
    {
        if (SignEditor.Blocking) __result = Vector2.zero;
    }

    private static void TryPatch(Harmony harmony, MethodInfo method, HarmonyMethod deny)
    {
        // Only the six bool reads named below are denied, and every other method passed in by the
        // loops is ignored.
        if (method == null || method.ReturnType != typeof(bool)) return;
        var name = method.Name;
        if (name != "GetButton" && name != "GetButtonDown" && name != "GetButtonUp"
            && name != "GetKey" && name != "GetKeyDown" && name != "GetKeyUp") return;
        try
        {
            harmony.Patch(method,
                prefix: deny,
                postfix: new HarmonyMethod(typeof(KeyGuard), nameof(SwallowCancel)));
        }
        catch (Exception e)
        {
            var owner = method.DeclaringType != null ? method.DeclaringType.ToString() : "";
            Plugin.Log?.LogWarning($"Could not quiet {owner}.{name}: {e.Message}");
        }
    }

    /// <summary>
    /// Prefix: returning false skips the original read and reports false, so the game sees no
    /// press. A cancel read is let through so SwallowCancel can see its real result.
    /// </summary>
    private static bool Deny(object[] __args, ref bool __result)
    {
        if (!SignEditor.Blocking) return true;
        // The gamepad's B button still has to close the panel.
        if (IsCancel(__args)) return true;

        __result = false;
        return false;
    }

    /// <summary>
    /// Postfix: runs after the read that Deny let through. A real cancel press on a Down read is
    /// hidden from the game and queued for the editor instead, while held GetButton or GetKey reads
    /// of it pass through unchanged. When Deny skipped the original, __result is false and this
    /// returns at once.
    /// </summary>
    private static void SwallowCancel(MethodBase __originalMethod, object[] __args, ref bool __result)
    {
        if (!SignEditor.Blocking || !__result || __originalMethod == null || !IsCancel(__args)) return;
        var name = __originalMethod.Name;
        if (name != "GetButtonDown" && name != "GetKeyDown") return;

        __result = false;
        SignEditor.QueueCancel();
    }

    private static bool IsCancel(object[] args)
    {
        if (args == null || args.Length == 0 || args[0] == null) return false;
        // A string argument is a button name, and only JoyButtonB, in any letter case, counts.
        if (args[0] is string s) return string.Equals(s, "JoyButtonB", StringComparison.OrdinalIgnoreCase);
        if (args[0] is KeyCode virtualKey)
        {
            // Button 1 on any joystick.
            var c = (int)virtualKey;
            // Unity numbers joystick button KeyCodes from 330 to 509 in blocks of 20, so button 1
            // lands on remainder 11: 331 % 20 = 11 is a cancel, and 330 % 20 = 10 is not.
            return c >= 330 && c <= 509 && c % 20 == 11;
        }

        return false;
    }

    /// <summary>
    /// Prefix on TakeInput: while blocking, the original is skipped and false is returned, so the
    /// player takes no input.
    /// </summary>
    private static bool BlockTakeInput(ref bool __result)
    {
        if (!SignEditor.Blocking) return true;
        __result = false;
        return false;
    }

    /// <summary>
    /// Postfix: while blocking, TextInput.IsVisible reports true whatever the real state is.
    /// </summary>
    private static void PretendTyping(ref bool __result)
    {
        if (SignEditor.Blocking) __result = true;
    }
}
