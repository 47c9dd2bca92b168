using HarmonyLib;
using UnityEngine;

namespace Signwright;

// The plank carries its own characterLimit and refuses anything longer, so the mod raises it
// on every sign as it wakes.
[HarmonyPatch(typeof(Sign), "Awake")]
internal static class SignAwakePatch
{
    /// <summary>
    /// Harmony calls this after the vanilla Awake, so the raised limit overwrites whatever the
    /// prefab set.
    /// </summary>
    private static void Postfix(Sign __instance)
    {
        if (__instance != null) __instance.m_characterLimit = Plugin.Limit();
    }
}

[HarmonyPatch(typeof(Sign), "SetText")]
internal static class SignSetTextPatch
{
    private static void Prefix(Sign __instance, ref string __0)
    {
        // The limit is raised again here because SetText can run on a sign whose Awake patch has
        // not applied yet.
        if (__instance != null) __instance.m_characterLimit = Plugin.Limit();

        // Pass the text in already clamped to the limit.
        if (__0 == null) __0 = "";
        var limit = Plugin.Limit();
        // With a limit of 400, a 450-character string is cut to its first 400 characters before
        // the vanilla method sees it.
        if (__0.Length > limit) __0 = __0.Substring(0, limit);
    }

    private static void Postfix(Sign __instance, string __0)
    {
        // Like the vanilla method, nothing is stored where the ward refuses building.
        if (__instance == null || __0 == null || !Ward.Allows(__instance.transform.position)) return;
        var zdo = ZdoAccess.Zdo(__instance);
        if (zdo == null) return;
        // Writes only when the stored value differs, so a matching save does not rewrite the
        // stored text.
        if (ZdoAccess.Read(zdo, "") != __0) ZdoAccess.Write(__instance, __0);
    }
}

// Using the sign opens the editor instead of the vanilla text box; holding the key does nothing.
[HarmonyPatch(typeof(Sign), "Interact")]
internal static class SignInteractPatch
{
    private static bool Prefix(Sign __instance, object[] __args, ref bool __result)
    {
        if (Plugin.IsHeadless() || Plugin.ReplaceEditor == null || !Plugin.ReplaceEditor.Value) return true;

        // The hold flag is found as the first bool argument, so this keeps working whatever
        // position it takes in the signature.
        var hold = false;
        if (__args != null)
            foreach (var a in __args)
                if (a is bool b) { hold = b; break; }
        if (hold) { __result = false; return false; }

        // When building is not allowed here, the interaction is reported as failed and the vanilla
        // box does not open either.
        if (__instance == null || !Ward.Allows(__instance.transform.position))
        {
            __result = false;
            return false;
        }

        // Without the editor component the vanilla text box is the fallback.
        if (SignEditor.Instance == null) return true;
        SignEditor.Instance.Open(__instance);
        __result = true;
        return false;
    }
}

[HarmonyPatch(typeof(Sign), "UpdateText")]
internal static class SignUpdateTextPatch
{
    /// <summary>
    /// Returning false skips the vanilla refresh, so the stored text does not overwrite the draft
    /// being typed.
    /// </summary>
    private static bool Prefix(Sign __instance)
    {
        // The editor applies its own draft while it is open.
        return !SignEditor.IsEditing(__instance);
    }

    private static void Postfix(Sign __instance)
    {
        if (__instance == null) return;
        if (SignEditor.IsEditing(__instance)) { SignEditor.ApplyDraft(__instance); return; }

        var zdo = ZdoAccess.Zdo(__instance);
        if (zdo == null) return;
        var store = Markup.RenderNewlines(ZdoAccess.Read(zdo, __instance.m_defaultText ?? ""));

        // Repair the label if it shows a raw \n or was cut short.
        var widget = ReadWidget(__instance);
        if (widget == store) return;
        // Only a label with a literal backslash-n or one shorter than the stored text is
        // rewritten; any other difference is left alone.
        if (widget.IndexOf("\\n", System.StringComparison.Ordinal) >= 0 || widget.Length < store.Length)
            WriteWidget(__instance, store);
    }

    public static string ReadWidget(Sign sign)
    {
        // The widget is reached by reflection and its text property looked up by name, so both
        // lookups may come back empty.
        var f = AccessTools.Field(typeof(Sign), "m_textWidget");
        var w = f != null ? f.GetValue(sign) : null;
        if (w == null) return "";
        var p = w.GetType().GetProperty("text");
        return p != null ? p.GetValue(w, null) as string ?? "" : "";
    }

    public static void WriteWidget(Sign sign, string text)
    {
        var f = AccessTools.Field(typeof(Sign), "m_textWidget");
        var w = f != null ? f.GetValue(sign) : null;
        if (w == null) return;
        var p = w.GetType().GetProperty("text");
        if (p != null && p.CanWrite) p.SetValue(w, text, null);
    }
}
