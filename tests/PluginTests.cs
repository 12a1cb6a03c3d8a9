/*
 * Checks the plugin's life cycle around a host lobby. It covers the config file it writes and
 * reloads after an edit, and its message handler registration when a round starts. It also checks
 * what leaving the moon and unloading the scene leave behind. Most assertions count log lines or
 * read private state, either by reflection or through the manager's handler dictionary.
 */
using System;
using System.IO;
using System.Reflection;
using BreathingWalls;
using Example;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PluginTests : HostTest
    {
        [Fact]
        public void Load_WritesEverySettingWithItsDescription_AndUsesAnEditAtTheNextLoad()
        {
            Assert.Contains("[Info   :BreathingWalls] BreathingWalls 1.2.0 loaded.", LoadLog);
            string path = Path.Combine(ConfigFolder, "taldador.breathingwalls.cfg");
            string[] lines = File.ReadAllLines(path);
            string[] keys =
            {
                "Enabled", "ChancePerMoon", "FirstShiftDelay", "MinSecondsBetweenShifts", "MaxSecondsBetweenShifts",
                "WallsPerShift", "MaxSealedFraction", "HideDistance", "SealRoutesTaken", "Volume", "AudibleBreathing", "CameraShake",
            };
            foreach (string key in keys)
            {
                int at = Array.FindIndex(lines, line => line.StartsWith(key + " = "));
                // Every setting needs a "## " description two lines above it and a default-value
                // line just above it. When a key is missing, FindIndex gives -1, and the at >= 2
                // check makes the assertion fail with the key's name instead of throwing on a bad
                // index.
                Assert.True(at >= 2 && lines[at - 2].StartsWith("## ") && lines[at - 1].StartsWith("# Default value: "), key);
            }

            // The default 10 becomes 12.5. All patches under the plugin's id are removed first, so
            // the reload starts from an unpatched state.
            File.WriteAllText(path, File.ReadAllText(path).Replace("HideDistance = 10", "HideDistance = 12.5"));
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            Lobby.LoadPlugin(ConfigFolder);
            Assert.Equal(12.5f, Plugin.HideDistance.Value);

            // The patches are back in: the host's own player's Update maps the facility.
            Land();
            // Exactly one mapping line shows that the reload applied the patches again.
            Assert.Equal(1, Count("Mapped the facility: 9 rooms, 12 doorways, 1 exits."));
        }

        [Fact]
        public void LobbyStart_RegistersTheWallHandler_OncePerMessagingManager()
        {
            Lobby lobby = Land();
            CustomMessagingManager first = lobby.Network.CustomMessagingManager;
            Assert.True(first.handlers.ContainsKey("BreathingWalls.Wall"));

            // Another start on the same manager leaves its one registration alone.
            new GameObject("StartOfRound").AddComponent<StartOfRound>();
            // The extra StartOfRound runs its start on this frame, yet the manager still holds a
            // single handler.
            lobby.Frame(false);
            Assert.Single(first.handlers);

            Engine.UnloadScene();
            // The new lobby has a new messaging manager, which needs and gets its own
            // registration.
            Lobby next = Land();
            Assert.True(next.Network.CustomMessagingManager.handlers.ContainsKey("BreathingWalls.Wall"));
        }

        [Fact]
        public void RoundEnd_LeavingRollsAgainAtTheNextLanding_AndTeardownForgetsTheMapAndHandler()
        {
            Lobby lobby = Land();
            // Leaving and landing again, each followed by a frame, logs the roll line twice. So
            // the roll is made again at the second landing and not carried over.
            lobby.Ship.ShipLeave();
            lobby.Frame(false);
            lobby.Land();
            lobby.Frame(false);
            Assert.Equal(2, Count("The facility is breathing this time."));

            // The manager is kept so its handlers can be checked after the unload.
            CustomMessagingManager messaging = lobby.Network.CustomMessagingManager;
            Engine.UnloadScene();
            // The private static current field must be null once the scene is gone.
            Assert.Null(typeof(Maze).GetField("current", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
            Assert.Empty(messaging.handlers);
        }
    }
}
