/*
 * After each Sign's Awake, replaces its character limit with Plugin.Limit, the clamped configured
 * cap.
 */
using HarmonyLib;
using UnityEngine;

namespace Signwright
{
    [HarmonyPatch(typeof(Sign), "Awake")]
    internal static class SignAwakePatch
    {
        private static void Postfix(Sign __instance)
        {
            if (__instance != null) __instance.m_characterLimit = Plugin.Limit();
        }
    }
}
