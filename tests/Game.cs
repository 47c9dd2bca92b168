using System;
using System.IO;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Signwright.Tests
{
    // Harmony's patches and the editor are process-wide, so every test shares one game with the plug-in
    // loaded, driven by the example's commands.
    internal static class Game
    {
        public static readonly World Host;
        public static readonly string Log;

        static Game()
        {
            if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            Host = new World();
            Console.SetOut(console);
            Log = log.ToString();
        }

        // The editor and the game's box closed, no ward, the player in the world and the sign holding text.
        public static World Fresh(string text = "")
        {
            Host.Run("hold JoyButtonB");
            Host.Run("release JoyButtonB");
            Host.Run("ward off");
            Host.Run("player Ragnar");
            Host.Sign.SetText(text);
            return Host;
        }

        public static string Stored => Host.Sign.GetComponent<ZNetView>().GetZDO().GetString("text");

        public static string Label => Host.Sign.m_textWidget.text;

        public static string Drawn => Host.Run("screen");

        public static string Command(string command) => Host.Run(command);

        // Runs each command in turn.
        public static void Play(params string[] commands)
        {
            foreach (string command in commands) Host.Run(command);
        }
    }
}
