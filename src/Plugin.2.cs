/*
 * BepInEx entry point. It binds the two settings, installs the attribute and reflection-based
 * Harmony patches, and on a machine with graphics adds the SignEditor component to its own
 * GameObject.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Signwright;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony id for every patch installed in Awake.
    /// </summary>
    public const string Guid = "com.signwright.valheim";
    public const string Name = "Signwright";
    public const string Version = "1.1.18";

    public static ConfigEntry<int> CharacterLimit;
    public static ConfigEntry<bool> ReplaceEditor;

    public static Plugin Instance { get; private set; }
    public static BepInEx.Logging.ManualLogSource Log { get; private set; }

    private void Awake()
    {
        Instance = this;
        Log = Logger;

        // The AcceptableValueRange holds config-file values to 50..800.
        CharacterLimit = Config.Bind("General", "CharacterLimit", 400,
            new ConfigDescription("Cap for a wood sign, counted the way C# string.Length counts (UTF-16). Vanilla is 50. A few hundred is enough for a colored multi-line sign. This is not unlimited, and the plank does not grow.",
                new AcceptableValueRange<int>(50, 800)));

        ReplaceEditor = Config.Bind("General", "ReplaceEditor", true,
            "Open the Signwright editor on the wood sign. Turn this off to keep the vanilla text box, still with the longer limit.");

        var harmony = new Harmony(Guid);
        // Attribute patches in the assembly, such as those on Sign, go in first, and the
        // reflection-based patch classes follow.
        harmony.PatchAll(typeof(Plugin).Assembly);
        TextClamp.Patch(harmony);
        MouseFree.Patch(harmony);
        KeyGuard.Patch(harmony);

        // Headless servers get no editor component.
        if (!IsHeadless()) gameObject.AddComponent<SignEditor>();

        Logger.LogInfo($"{Name} {Version} ready. CharacterLimit={CharacterLimit.Value}. Headless={IsHeadless()}.");
    }

    // A server has no graphics device, so there is no panel to build.
    public static bool IsHeadless() => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

    public static int Limit()
    {
        // Falls back to the default 400 if the setting is not bound yet, then clamps again, so
        // 1000 gives 800 and 10 gives 50.
        var n = CharacterLimit != null ? CharacterLimit.Value : 400;
        if (n < 50) n = 50;
        if (n > 800) n = 800;
        return n;
    }
}
