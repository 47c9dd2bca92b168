using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Signwright
{
    /// <summary>
    /// GameCamera locks and hides the pointer, so the editor frees it while it
    /// is open.
    /// </summary>
    internal static class MouseFree
    {
        public static void Patch(Harmony harmony)
        {
            // Without this type the cursor patches are skipped, but the look axes are still
            // handled below.
            Type camera = AccessTools.TypeByName("GameCamera");

            if (camera != null)
            {
                // The postfix runs after the camera's own frame work and frees the cursor again.
                MethodInfo late = AccessTools.Method(camera, "LateUpdate", null, null);
                if (late != null)
                    harmony.Patch(late, postfix: new HarmonyMethod(typeof(MouseFree), nameof(AfterCamera)));

                // Patch only this type's own methods.
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(camera))
                {
                    // An ordinal match, so every declared method with MouseCapture anywhere in its
                    // name is caught, along with UpdateCursor.
                    if (m.Name.IndexOf("MouseCapture", StringComparison.Ordinal) >= 0 || m.Name == "UpdateCursor")
                        harmony.Patch(m, prefix: new HarmonyMethod(typeof(MouseFree), nameof(SkipCapture)));
                }
            }

            // Zero the look axes while the editor is open so the character does not
            // turn under the pointer that the player is clicking with.
            Type input = AccessTools.TypeByName("ZInput");
            if (input == null) return;
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(input))
            {
                // Only Vector2 returns are patched, since the postfix writes a Vector2 result.
                if (m.Name == "GetMouseDelta" && m.ReturnType == typeof(Vector2))
                    harmony.Patch(m, postfix: new HarmonyMethod(typeof(MouseFree), nameof(ZeroDelta)));
            }
        }

        private static bool SkipCapture()
        {
            // With the editor closed the original runs as usual. Returning false skips it.
            if (!SignEditor.Blocking) return true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return false;
        }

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
}
