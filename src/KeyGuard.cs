using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Signwright
{
    /// <summary>
    /// The editor opens over a world that is still running, so without
    /// this your own keystrokes drive both.
    /// 
    /// So the button and key questions are answered false while the editor
    /// is open - both where the game asks through ZInput and where anything
    /// asks UnityEngine.Input directly.
    /// 
    /// One exception, and the deliberate one: CANCEL passes through the
    /// prefix, and its press is handed to the editor so it can close.
    /// </summary>
    internal static class KeyGuard
    {
        public static void Patch(Harmony harmony)
        {
            // One prefix is shared by every button and key method patched below.
            var deny = new HarmonyMethod(typeof(KeyGuard), nameof(Deny));

            // ZInput is where the game's own buttons are asked about - it
            // handles more than one input device, so the Input class alone
            // was not shutting it up
            var zinput = AccessTools.TypeByName("ZInput");
            if (zinput != null)
            {
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(zinput))
                {
                    // Every method goes to both helpers, but they never overlap: TryPatch takes
                    // only bool returns and TryQuietScroll only float or Vector2.
                    TryPatch(harmony, m, deny);
                    TryQuietScroll(harmony, m);
                }
            }

            // And the real device, for everything that asks UnityEngine.Input
            // directly rather than through ZInput - which catches what slips past.
            var input = AccessTools.TypeByName("UnityEngine.Input");
            if (input != null)
            {
                foreach (MethodInfo m in input.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    TryPatch(harmony, m, deny);
                    TryQuietScroll(harmony, m);
                }
                // Scroll also has its own property, apart from GetAxis.
                var scrollGetter = input.GetProperty("mouseScrollDelta")?.GetGetMethod();
                if (scrollGetter != null) TryQuietScroll(harmony, scrollGetter);
            }

            // The player takes no input of its own while the editor is open.
            var block = new HarmonyMethod(typeof(KeyGuard), nameof(BlockTakeInput));
            foreach (string name in new[] { "Player", "PlayerController" })
            {
                var player = AccessTools.TypeByName(name);
                if (player == null) continue;
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(player))
                {
                    // Only a TakeInput that returns bool can be answered false by the prefix;
                    // anything else of that name is left alone.
                    if (m.Name != "TakeInput" || m.ReturnType != typeof(bool)) continue;
                    try { harmony.Patch(m, prefix: block); }
                    catch (Exception ex) { Plugin.Log?.LogWarning($"Could not block {name}.TakeInput: {ex.Message}"); }
                }
            }

            // Typing has to look ACTIVE to the game while the editor is up:
            // TextInput.IsVisible answers true for as long as it is open.
            var typing = AccessTools.TypeByName("TextInput");
            var visible = typing != null ? AccessTools.Method(typing, "IsVisible") : null;
            if (visible != null && visible.ReturnType == typeof(bool))
            {
                try { harmony.Patch(visible, postfix: new HarmonyMethod(typeof(KeyGuard), nameof(PretendTyping))); }
                catch (Exception ex) { Plugin.Log?.LogWarning($"Could not mark the editor as typing: {ex.Message}"); }
            }
        }

        /// <summary>
        /// Scroll, for GetAxis, GetAxisRaw and anything named for the wheel.
        /// QUIETED, not SWALLOWED: the value goes to zero instead, so a reader
        /// hears "nothing" rather than a push.
        /// </summary>
        private static void TryQuietScroll(Harmony harmony, MethodInfo method)
        {
            if (method == null) return;
            string name = method.Name;
            // GetAxis and GetAxisRaw are zeroed for every axis name, not only scroll, because the
            // method name cannot tell which axis is being asked for.
            bool axis = name == "GetAxis" || name == "GetAxisRaw";
            bool wheel = name.IndexOf("Scroll", StringComparison.OrdinalIgnoreCase) >= 0
                      || name == "get_mouseScrollDelta";
            if (!axis && !wheel) return;

            HarmonyMethod postfix = null;
            if (method.ReturnType == typeof(float))
                postfix = new HarmonyMethod(typeof(KeyGuard), nameof(QuietFloat));
            else if (method.ReturnType == typeof(Vector2))
                postfix = new HarmonyMethod(typeof(KeyGuard), nameof(QuietVector));
            if (postfix == null) return;

            try { harmony.Patch(method, postfix: postfix); }
            catch (Exception ex) { Plugin.Log?.LogWarning($"Could not quiet scroll on {method.DeclaringType}.{name}: {ex.Message}"); }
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
            // The string and KeyCode overloads share these names. Both get through here and are
            // told apart later by IsCancel.
            if (method == null || method.ReturnType != typeof(bool)) return;
            string name = method.Name;
            if (name != "GetButton" && name != "GetButtonDown" && name != "GetButtonUp"
                && name != "GetKey" && name != "GetKeyDown" && name != "GetKeyUp") return;
            try
            {
                // Cancel is the one allowed through the prefix; the postfix then
                // takes its press for the editor.
                harmony.Patch(method, prefix: deny, postfix: new HarmonyMethod(typeof(KeyGuard), nameof(SwallowCancel)));
            }
            catch (Exception ex) { Plugin.Log?.LogWarning($"Could not quiet {method.DeclaringType}.{name}: {ex.Message}"); }
        }

        /// <summary>
        /// Runs before the method, so swallowing it here means the call never
        /// happens at all - the answer is simply false.
        /// </summary>
        private static bool Deny(object[] __args, ref bool __result)
        {
            // Outside the editor every call runs untouched.
            if (!SignEditor.Blocking) return true;
            if (IsCancel(__args)) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// The press that closes the editor arrives here, is queued for the
        /// editor, and reads as not pressed to whoever asked.
        /// </summary>
        private static void SwallowCancel(MethodBase __originalMethod,
            object[] __args, ref bool __result)
        {
            if (!SignEditor.Blocking || !__result) return;
            if (__originalMethod == null || !IsCancel(__args)) return;
            // Only the DOWN is borrowed. UP must keep reporting.
            string name = __originalMethod.Name;
            // GetButton and GetButtonUp keep their true answer, so holding or releasing cancel
            // still reaches the caller.
            if (name != "GetButtonDown" && name != "GetKeyDown") return;
            __result = false;
            // Each swallowed down-press queues one cancel.
            SignEditor.QueueCancel();
        }

        // Recognised by what the press IS, not by which method asked - by
        // button name, or by key code.
        private static bool IsCancel(object[] args)
        {
            // Parameterless overloads arrive with an empty array and never count as cancel.
            if (args == null || args.Length == 0 || args[0] == null) return false;
            string word = args[0] as string;
            if (word != null)
                return string.Equals(word, "JoyButtonB", StringComparison.OrdinalIgnoreCase);
            if (!(args[0] is KeyCode code)) return false;
            // Button 1 of any joystick: joystick key codes start at 330,
            // twenty buttons per joystick.
            int k = (int)code;
            // For example, 331 % 20 and 351 % 20 both give 11, while 330 is button 0 and gives 10.
            // 509 is the last code accepted.
            return k >= 330 && k <= 509 && k % 20 == 11;
        }

        // The player takes no input of its own while the editor is open.
        private static bool BlockTakeInput(ref bool __result)
        {
            if (!SignEditor.Blocking) return true;
            // Returning false skips the original TakeInput, so its caller gets false.
            __result = false;
            return false;
        }

        private static void PretendTyping(ref bool __result)
        {
            // Outside the editor the game's own answer stands.
            if (SignEditor.Blocking) __result = true;
        }
    }
}
