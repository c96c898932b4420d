using System;
using System.IO;
using AegisDome;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AegisDome.Tests
{
    /// <summary>
    /// Starts the stand-in game and the plug-in as the example does, in a folder of its own (with
    /// an optional config file), and drives it by host commands, returning what they print.
    /// </summary>
    public sealed class GameSession : IDisposable
    {
        private readonly string m_previousDirectory = Directory.GetCurrentDirectory();
        private readonly string m_directory = Directory.CreateTempSubdirectory("aegisdome").FullName;

        public GameSession(string? config = null)
        {
            Directory.SetCurrentDirectory(m_directory);
            if (config != null)
            {
                Directory.CreateDirectory("BepInEx/config");
                File.WriteAllText("BepInEx/config/com.dalnono.aegisdome.cfg", config);
            }
            StartOutput = Capture(() =>
            {
                var manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
                manager.AddComponent<AegisDomePlugin>();
                Game.Login();
            });
        }

        public string StartOutput { get; }

        public string Run(params string[] lines) => Capture(() => Host.Run(new StringReader(string.Join("\n", lines))));

        /// <summary>Builds a stone at (x, z), stands by it and saves a square zone of that half-width.</summary>
        public string Zone(float x, float z, float half)
        {
            return Run($"walk {x} {z}", $"build AegisDome_Runestone {x} {z}", "use", "press PencilSquareBtn",
                $"click {x - half} {z - half}", $"click {x + half} {z - half}", $"click {x + half} {z + half}", $"click {x - half} {z + half}",
                $"click {x - half + 1} {z - half + 1}", "key Escape");
        }

        public void Dispose()
        {
            Capture(Game.Quit);
            Directory.SetCurrentDirectory(m_previousDirectory);
            Directory.Delete(m_directory, true);
        }

        private static string Capture(Action action)
        {
            TextWriter previous = System.Console.Out;
            var writer = new StringWriter();
            System.Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(previous);
            }
            return writer.ToString();
        }
    }
}
