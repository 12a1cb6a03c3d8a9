using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Example
{
    //
    // The host game's part around the plugin: the lobby with its network, ship, round, HUD and
    // players, on the stand-in engine. The tests drive the plugin through it too.
    //
    public class Lobby
    {
        public const float FrameSeconds = 1f / 30f;
        const float WalkSpeed = 1.5f;
        /// <summary>
        /// Each player sets off this much later than the one before, so they spread out.
        /// </summary>
        const float WalkStagger = 20f;

        public readonly NetworkManager Network;
        public readonly StartOfRound Ship;
        public readonly RoundManager Round;
        public readonly List<PlayerControllerB> Players = new List<PlayerControllerB>();
        readonly List<Vector3> route = new List<Vector3>();
        float landedAt;

        /// <summary>
        /// Loads the plugin's assembly from beside this program and starts it, as the mod loader
        /// does, with its cfg file in the given folder.
        /// </summary>
        public static void LoadPlugin(string configFolder)
        {
            Paths.ConfigPath = configFolder;
            Chainloader.LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "BreathingWalls.dll")));
        }

        /// <summary>
        /// The network comes first, so that the lobby's start finds it. The facility is generated
        /// at once, the same for the same size on every machine.
        /// </summary>
        public Lobby(NetworkManager network, int width, int depth)
        {
            Network = network;
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            new GameObject("HUDManager").AddComponent<HUDManager>();
            Ship = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            Round = new GameObject("RoundManager").AddComponent<RoundManager>();
            Round.GenerateNewFloor(width, depth);
            // From the exit through every room, row by row in alternating directions so each step
            // crosses one doorway, and back the same way.
            for (int z = 0; z < depth; z++)
            {
                for (int i = 0; i < width; i++)
                {
                    route.Add(new Vector3(z % 2 == 0 ? i : width - 1 - i, 0f, z) * 20f);
                }
            }
            route.AddRange(Enumerable.Reverse(route).ToList());
        }

        public static NetworkManager StartHost(int port)
        {
            NetworkManager network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            network.StartHost(port);
            return network;
        }

        public static NetworkManager StartClient(string address, int port)
        {
            NetworkManager network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            network.StartClient(address, port);
            return network;
        }

        /// <summary>
        /// The first player added is this machine's own.
        /// </summary>
        public PlayerControllerB AddPlayer(string name)
        {
            PlayerControllerB player = new GameObject(name).AddComponent<PlayerControllerB>();
            player.playerUsername = name;
            player.isPlayerControlled = true;
            Players.Add(player);
            Ship.allPlayerScripts = Players.ToArray();
            if (GameNetworkManager.Instance.localPlayerController == null)
            {
                GameNetworkManager.Instance.localPlayerController = player;
            }
            return player;
        }

        /// <summary>
        /// The ship lands and the crew goes inside, at the exit.
        /// </summary>
        public void Land()
        {
            Ship.inShipPhase = false;
            Ship.shipHasLanded = true;
            landedAt = Time.time;
            foreach (PlayerControllerB player in Players)
            {
                player.isInsideFactory = true;
                player.transform.position = route[0];
            }
        }

        /// <summary>
        /// One frame. After landing, every player walks the route, each a little behind the one
        /// before, and waits at the exit at the end.
        /// </summary>
        public void Frame(bool walk)
        {
            for (int k = 0; walk && k < Players.Count; k++)
            {
                float distance = Math.Max(0f, Time.time - landedAt - k * WalkStagger) * WalkSpeed;
                for (int leg = 0; leg + 1 < route.Count; leg++)
                {
                    Vector3 step = route[leg + 1] - route[leg];
                    if (distance <= step.magnitude)
                    {
                        Players[k].transform.position = route[leg] + step.normalized * distance;
                        if (step.sqrMagnitude > 0f)
                        {
                            Players[k].transform.rotation = Quaternion.LookRotation(step, Vector3.up);
                        }
                        break;
                    }
                    distance -= step.magnitude;
                }
            }
            Engine.Step(FrameSeconds);
        }

        /// <summary>
        /// The walls standing in the scene, by the position of their doorway on the floor, in
        /// order. A wall that is being lowered no longer stands; only the plugin's own field tells,
        /// so it is read there. The sealed walls then show alike on the host and every client,
        /// though each machine staggers its walls' movements at random.
        /// </summary>
        public static string Walls()
        {
            List<string> walls = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>()
                .Where(wall => wall.GetType() == WallType && (bool)Rising.GetValue(wall))
                .Select(wall => FormattableString.Invariant($"({wall.transform.position.x:F0}, {wall.transform.position.z:F0})"))
                .OrderBy(text => text, StringComparer.Ordinal)
                .ToList();
            return walls.Count == 0 ? "none" : string.Join(" ", walls);
        }

        static readonly Type WallType = Type.GetType("BreathingWalls.Wall, BreathingWalls");
        static readonly FieldInfo Rising = WallType.GetField("rising", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// The round ends and the lobby is torn down, which destroys everything in the scene.
        /// </summary>
        public void Close()
        {
            Ship.ShipLeave();
            Engine.UnloadScene();
        }
    }
}
