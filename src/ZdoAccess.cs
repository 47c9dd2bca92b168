/*
 * Reaches the game's sign storage by reflection rather than direct calls. It finds the sign's
 * network view, its ZDO, and the string getter and setter overloads, trying a string-keyed
 * overload before an int-keyed one that takes TextHash. Ward decides whether a position may be
 * edited by calling a PrivateArea.CheckAccess overload found at run time, and allows the edit when
 * none is found or the call throws. TextClamp installs Harmony prefixes that cut text writes to
 * Plugin.Limit and raise a sign editor's length argument to that same limit, so the two agree.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Signwright
{
    /// <summary>
    /// Reflection access to the sign's text in its ZDO and to ZDO ownership.
    /// </summary>
    internal static class ZdoAccess
    {
        /// <summary>
        /// Resolved once when the type loads; if the field is absent, Nview and everything built on
        /// it return null, and Write does nothing.
        /// </summary>
        private static readonly FieldInfo NviewField = AccessTools.Field(typeof(Sign), "m_nview");

        // Valheim's hash of "text", for the int-keyed Set/GetString overloads.
        public const int TextHash = -871206003;

        public static object Nview(Sign sign)
        {
            return NviewField == null ? null : NviewField.GetValue(sign);
        }

        public static object Zdo(Sign sign)
        {
            object nview = Nview(sign);
            if (nview == null) return null;
            // The method is looked up on the view's runtime type on every call, and a missing
            // GetZDO gives null rather than an exception.
            MethodInfo m = AccessTools.Method(nview.GetType(), "GetZDO");
            return m == null ? null : m.Invoke(nview, null);
        }

        public static string Read(object zdo, string fallback)
        {
            // With no ZDO the fallback is returned. A null fallback and a null result both become
            // an empty string, so callers never get null.
            if (zdo == null) return fallback ?? "";
            foreach (MethodInfo m in zdo.GetType().GetMethods())
            {
                if (m.Name != "GetString") continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length != 2 || ps[0].ParameterType != typeof(string) || ps[1].ParameterType != typeof(string)) continue; // GetString(string,string)
                return (string)m.Invoke(zdo, new object[] { "text", fallback ?? "" }) ?? "";
            }
            // This loop runs only when no GetString(string,string) exists; the int-keyed overload
            // is matched on its first parameter and called with TextHash.
            foreach (MethodInfo m in zdo.GetType().GetMethods())
            {
                if (m.Name != "GetString") continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length != 2 || ps[0].ParameterType != typeof(int)) continue;
                return (string)m.Invoke(zdo, new object[] { TextHash, fallback ?? "" }) ?? "";
            }
            return fallback ?? "";
        }

        public static void Write(Sign sign, string text)
        {
            object nview = Nview(sign);
            object zdo = Zdo(sign);
            // Both the view and the ZDO must resolve; otherwise the write is skipped without any
            // message.
            if (nview == null || zdo == null) return;

            MethodInfo claim = AccessTools.Method(nview.GetType(), "ClaimOwnership");
            // A parameterless ClaimOwnership is invoked on the view before Set. If it has any
            // other signature, the call is skipped and the value is still set.
            if (claim != null && claim.GetParameters().Length == 0) claim.Invoke(nview, null);

            foreach (MethodInfo m in zdo.GetType().GetMethods())
            {
                if (m.Name != "Set") continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length != 2 || ps[0].ParameterType != typeof(string) || ps[1].ParameterType != typeof(string)) continue; // Set(string,string)
                // The string-keyed Set wins when present, and the method returns after the first
                // match, so the int-keyed loop runs only otherwise. Once TextClamp.Patch has run,
                // this call also passes through its prefix, which can shorten the text.
                m.Invoke(zdo, new object[] { "text", text });
                return;
            }
            foreach (MethodInfo m in zdo.GetType().GetMethods())
            {
                if (m.Name != "Set") continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length != 2 || ps[0].ParameterType != typeof(int) || ps[1].ParameterType != typeof(string)) continue;
                m.Invoke(zdo, new object[] { TextHash, text });
                return;
            }
        }
    }

    /// <summary>
    /// The write gate: Valheim's <c>PrivateArea</c> ward check. Resolved by name; the
    /// shortest static <c>CheckAccess</c> overload taking a position first is called,
    /// with default values for its other parameters.
    /// </summary>
    internal static class Ward
    {
        public static bool Allows(Vector3 position)
        {
            try
            {
                Type privateArea = AccessTools.TypeByName("PrivateArea");
                if (privateArea == null) return true; // no ward system, nothing to gate on
                MethodInfo[] candidates = AccessTools.GetDeclaredMethods(privateArea)
                    .Where(m => m.Name == "CheckAccess" && m.IsStatic).ToArray();
                // Pick the overload with a position first and the fewest parameters.
                MethodInfo method = null;
                foreach (var m in candidates)
                {
                    var ps = m.GetParameters();
                    if (ps.Length >= 1 && ps[0].ParameterType == typeof(Vector3))
                    {
                        // Only a strictly shorter parameter list replaces the choice, so on a tie
                        // the first overload returned by reflection is kept.
                        if (method == null || ps.Length < method.GetParameters().Length)
                            method = m;
                    }
                }
                if (method == null) return true; // no usable overload, fail open

                ParameterInfo[] parameters = method.GetParameters();
                object[] args = new object[parameters.Length];
                args[0] = position;
                // Remaining arguments get defaults: 0 for float, false for bool, the zero value
                // for other structs, and null for reference types, which the array already holds.
                // For a CheckAccess(Vector3, float, bool, bool) this passes position, 0, false,
                // false.
                for (int i = 1; i < parameters.Length; i++)
                {
                    if (parameters[i].ParameterType == typeof(float)) args[i] = 0f;
                    else if (parameters[i].ParameterType == typeof(bool)) args[i] = false;
                    else if (parameters[i].ParameterType.IsValueType)
                        args[i] = Activator.CreateInstance(parameters[i].ParameterType);
                }
                // The result is cast to bool; a non-bool return throws and lands in the catch,
                // which allows the edit.
                return (bool)method.Invoke(null, args);
            }
            catch (Exception e)
            {
                // A failing ward check allows the edit.
                Plugin.Log?.LogWarning("Ward check failed, allowing edit: " + e.Message);
                return true;
            }
        }
    }

    /// <summary>
    /// Sign text length: writes of the text key are cut to the plugin's limit, and the
    /// text input's length limit is raised to it when a sign is being edited.
    /// </summary>
    internal static class TextClamp
    {
        public static void Patch(Harmony harmony)
        {
            // ZDO.Set / ZDOExtraData.Set overloads whose last parameter is a string.
            foreach (string typeName in new[] { "ZDO", "ZDOExtraData" })
            {
                Type t = AccessTools.TypeByName(typeName);
                if (t == null) continue;
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(t))
                {
                    if (m.Name != "Set") continue;
                    var ps = m.GetParameters();
                    if (ps.Length == 0) continue;
                    // Every Set whose last parameter is a string gets the same prefix, whatever
                    // its key type; Prefix itself decides whether the key is the text key.
                    if (ps[ps.Length - 1].ParameterType != typeof(string)) continue;
                    harmony.Patch(m, prefix: new HarmonyMethod(typeof(TextClamp), nameof(Prefix)));
                }
            }
            // The text input box used for editing signs.
            Type textInput = AccessTools.TypeByName("TextInput");
            if (textInput == null) return;
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(textInput))
            {
                if (m.Name != "RequestText") continue;
                // Every RequestText overload is patched; RequestPrefix checks for a Sign argument
                // before changing anything.
                harmony.Patch(m, prefix: new HarmonyMethod(typeof(TextClamp), nameof(RequestPrefix)));
            }
        }

        // Writes of the text key are cut to the plugin's limit.
        private static void Prefix(object[] __args)
        {
            try
            {
                if (__args == null) return;
                bool writesText = false;
                for (int i = 0; i < __args.Length; i++)
                {
                    // The key may arrive as the string "text" or as the int TextHash, and any
                    // argument matching either marks the call.
                    if (__args[i] as string == "text") { writesText = true; break; }
                    if (__args[i] is int hash && hash == ZdoAccess.TextHash) { writesText = true; break; }
                }
                if (!writesText) return;
                int limit = Plugin.Limit();
                // The scan starts from the last argument, where these Set overloads take their
                // string value, and skips the key itself. The first string longer than the limit
                // is cut and the scan stops; with a limit of 100, a 150-character value keeps its
                // first 100 characters.
                for (int i = __args.Length - 1; i >= 0; i--)
                {
                    string val = __args[i] as string;
                    if (val == null) continue;
                    if (val == "text") continue;
                    if (val.Length <= limit) continue;
                    __args[i] = val.Substring(0, limit);
                    break;
                }
            }
            catch (Exception e)
            {
                // Any error leaves the arguments as they were, so the write goes ahead uncut.
                Plugin.Log?.LogWarning("Sign text clamp skipped: " + e.Message);
            }
        }

        private static void RequestPrefix(object[] __args)
        {
            if (__args == null) return;
            bool hasSign = false;
            for (int i = 0; i < __args.Length; i++)
                if (__args[i] is Sign) { hasSign = true; break; }
            // Text requests that carry no Sign keep their own length limits.
            if (!hasSign) return;
            int limit = Plugin.Limit();
            for (int i = 0; i < __args.Length; i++)
            {
                if (!(__args[i] is int maxLen)) continue;
                // Only positive values below the plugin's limit are raised, and zero, negative and
                // larger values pass unchanged. Every int argument is checked this way, not just
                // the first.
                if (maxLen > 0 && maxLen < limit) __args[i] = limit;
            }
        }
    }
}
