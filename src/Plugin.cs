/*
 * Plugin entry point. It binds the config entries, applies the Harmony patches, and adds the
 * editor component unless the game runs without graphics. Other classes read the static config
 * entries, Limit, Instance and Log, which are set only once Awake has run.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Signwright
{
    // Raises the 50 character cap on wood signs.
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID identifies the plugin to BepInEx and also names the Harmony instance.
        /// </summary>
        public const string Guid = "com.signwright.valheim";
        public const string Name = "Signwright";
        public const string Version = "1.1.19";

        public static ConfigEntry<int> CharacterLimit;
        public static ConfigEntry<bool> ReplaceEditor;
        public static ConfigEntry<float> UiScale;
        public static ConfigEntry<bool> ValheimFont;
        public static ConfigEntry<int> WindowX;
        public static ConfigEntry<int> WindowY;

        public static Plugin Instance { get; private set; }
        public static BepInEx.Logging.ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // The acceptable range has BepInEx hold the stored value between 50 and 800.
            CharacterLimit = Config.Bind("General", "CharacterLimit", 400,
                new ConfigDescription(
                    "Cap for a wood sign, counted the way C# string.Length counts (UTF-16). Vanilla is 50. A few hundred is enough for a colored multi-line sign. This is not unlimited, and the plank does not grow.",
                    new AcceptableValueRange<int>(50, 800)));

            ReplaceEditor = Config.Bind("General", "ReplaceEditor", true,
                "Open the Signwright editor on the wood sign. Turn this off to keep the vanilla text box, still with the longer limit.");

            UiScale = Config.Bind("Window", "Scale", 1.0f,
                new ConfigDescription(
                    "Size of the editor window. 1 is normal. The window still shrinks to fit small screens.",
                    new AcceptableValueRange<float>(0.6f, 2.0f)));

            ValheimFont = Config.Bind("Window", "ValheimFont", true,
                "Use Valheim's own font in the editor. Turn this off if any label looks wrong.");

            WindowX = Config.Bind("Window", "X", 40, "Where the editor window was left, from the left edge. Set by dragging the window.");
            WindowY = Config.Bind("Window", "Y", 40, "Where the editor window was left, from the top edge. Set by dragging the window.");

            // PatchAll applies the attribute-driven patches in this assembly, such as
            // SignAwakePatch. The three calls after it apply patches by hand.
            var harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);
            TextClamp.Patch(harmony);
            MouseFree.Patch(harmony);
            KeyGuard.Patch(harmony);

            // A dedicated server has no window, so there is no editor to show.
            // SystemInfo.graphicsDeviceType reads Null there.
            if (!IsHeadless())
                gameObject.AddComponent<SignEditor>();

            Logger.LogInfo($"{Name} {Version} ready. CharacterLimit={CharacterLimit.Value}. Headless={IsHeadless()}.");
        }

        public static bool IsHeadless()
        {
            return SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
        }

        public static int Limit()
        {
            // Clamps again and falls back to 400 when the entry is not yet bound, so callers get a
            // usable limit even before Awake.
            return Mathf.Clamp(CharacterLimit != null ? CharacterLimit.Value : 400, 50, 800);
        }

    }
}
