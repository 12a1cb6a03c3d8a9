using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BreathingWalls;
using Example;
using UnityEngine;
using Xunit;

// Harmony's patches and the plugin's statics belong to the process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    //
    // The host game's part for the tests, through the example's lobby: the plugin is loaded once,
    // and each test starts from an empty scene with every setting at its default, a breathing
    // facility, the same random numbers and its own copy of what is printed.
    //
    public abstract class HostTest : IDisposable
    {
        protected static readonly string ConfigFolder = Path.Combine(AppContext.BaseDirectory, "config");
        protected static readonly string LoadLog;
        static readonly TextWriter Standard = Console.Out;
        readonly StringWriter output = new StringWriter();

        static HostTest()
        {
            // Each run starts as a first install, with no cfg file.
            if (Directory.Exists(ConfigFolder))
            {
                Directory.Delete(ConfigFolder, true);
            }
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            Lobby.LoadPlugin(ConfigFolder);
            Console.SetOut(Standard);
            LoadLog = log.ToString();
        }

        protected HostTest()
        {
            Engine.UnloadScene();
            foreach (FieldInfo field in typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            {
                if (field.GetValue(null) is ConfigEntryBase entry)
                {
                    entry.BoxedValue = entry.DefaultValue;
                }
            }
            Plugin.ChancePerMoon.Value = 1f;
            UnityEngine.Random.InitState(7);
            Console.SetOut(output);
        }

        protected string Output => output.ToString();

        protected int Count(string text) => Regex.Matches(Output, Regex.Escape(text)).Count;

        /// <summary>
        /// A 3 by 3 facility (connections 0 to 11, the lock on 11 and the big door on 10), landed,
        /// with Alice at the exit in room 0, mapped on its first frame.
        /// </summary>
        protected static Lobby Land(int width = 3, int depth = 3)
        {
            Lobby lobby = new Lobby(Lobby.StartHost(0), width, depth);
            lobby.AddPlayer("Alice");
            lobby.Land();
            lobby.Frame(false);
            return lobby;
        }

        protected static void Run(Lobby lobby, float seconds, Action afterEachFrame = null)
        {
            for (float t = 0f; t < seconds; t += Lobby.FrameSeconds)
            {
                lobby.Frame(false);
                afterEachFrame?.Invoke();
            }
        }

        /// <summary>
        /// Room r of a 3 by 3 facility, facing the given way.
        /// </summary>
        protected static void Place(Component player, int room, Vector3 facing)
        {
            player.transform.position = new Vector3(room % 3, 0f, room / 3) * 20f;
            player.transform.rotation = Quaternion.LookRotation(facing, Vector3.up);
        }

        public void Dispose()
        {
            Engine.UnloadScene();
            Console.SetOut(Standard);
        }
    }
}
