// Stand-in for the host game's own classes, which cannot be had here: the players, the ship's
// state, the round and its generated facility, the network and HUD managers, and the facility's
// locks, big doors and exits. They hold the game's state and do no more than the plugin needs.
// The methods that the plugin patches are never inlined, so that no direct call skips a patch.
using System;
using System.Runtime.CompilerServices;
using DunGen;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Audio;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public string playerUsername = "Player";
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public Camera gameplayCamera;
        public AudioSource movementAudio;

        void Awake()
        {
            gameObject.layer = LayerMask.NameToLayer("Player");
            BoxCollider body = gameObject.AddComponent<BoxCollider>();
            body.center = Vector3.up;
            body.size = new Vector3(0.8f, 2f, 0.8f);
            GameObject eyes = new GameObject("Camera");
            eyes.transform.SetParent(transform, false);
            eyes.transform.localPosition = Vector3.up * 1.6f;
            gameplayCamera = eyes.AddComponent<Camera>();
            movementAudio = gameObject.AddComponent<AudioSource>();
            movementAudio.outputAudioMixerGroup = new AudioMixerGroup { name = "SFX" };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update()
        {
        }
    }
}

public enum ScreenShakeType
{
    Small,
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;

    public bool inShipPhase = true;
    public bool shipHasLanded;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public int collidersAndRoomMaskAndDefault = LayerMask.GetMask("Colliders", "Room", "Default");
    public AudioListener audioListener;

    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave()
    {
        shipHasLanded = false;
        inShipPhase = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }
}

public class RoundManager : MonoBehaviour
{
    const float RoomSpacing = 20f;

    public static RoundManager Instance;

    public bool dungeonCompletedGenerating;
    public RuntimeDungeon dungeonGenerator;

    void Awake() => Instance = this;

    /// <summary>
    /// The same facility every time for a size: a grid of rooms 20 m apart, a connection between
    /// each pair of neighbours (east, then north, row by row), the exit in room 0, and a locked
    /// door and a shut big door on the last two connections.
    /// </summary>
    public void GenerateNewFloor(int width, int depth)
    {
        Dungeon dungeon = new GameObject("Dungeon").AddComponent<Dungeon>();
        DoorwaySocket socket = new DoorwaySocket { Size = new Vector2(2f, 3f) };
        for (int i = 0; i < width * depth; i++)
        {
            Tile tile = Place<Tile>("Room " + i, dungeon.transform, new Vector3(i % width, 0f, i / width) * RoomSpacing);
            tile.Placement = new TilePlacementData { Bounds = new Bounds(tile.transform.position + Vector3.up * 3f, new Vector3(RoomSpacing, 6f, RoomSpacing)) };
            MeshRenderer wall = Place<MeshRenderer>("Wall", tile.transform, tile.transform.position + new Vector3(0f, 3f, RoomSpacing * 0.5f - 0.25f));
            wall.transform.localScale = new Vector3(RoomSpacing, 6f, 0.5f);
            wall.sharedMaterial = new Material(Shader.Find("HDRP/Lit")) { name = "Concrete" };
            dungeon.AllTiles.Add(tile);
        }
        for (int i = 0; i < width * depth; i++)
        {
            if (i % width + 1 < width)
            {
                Connect(dungeon, socket, dungeon.AllTiles[i], dungeon.AllTiles[i + 1], Vector3.right);
            }
            if (i / width + 1 < depth)
            {
                Connect(dungeon, socket, dungeon.AllTiles[i], dungeon.AllTiles[i + width], Vector3.forward);
            }
        }
        EntranceTeleport exit = Place<EntranceTeleport>("Exit", dungeon.AllTiles[0].transform, dungeon.AllTiles[0].transform.position);
        exit.entrancePoint = exit.transform;
        int count = dungeon.Connections.Count;
        if (count >= 2)
        {
            Place<DoorLock>("Locked door", dungeon.transform, dungeon.Connections[count - 1].A.transform.position).isLocked = true;
            Place<TerminalAccessibleObject>("Big door", dungeon.transform, dungeon.Connections[count - 2].A.transform.position).isBigDoor = true;
        }
        dungeonGenerator = gameObject.AddComponent<RuntimeDungeon>();
        dungeonGenerator.Generator.CurrentDungeon = dungeon;
        dungeonCompletedGenerating = true;
    }

    /// <summary>
    /// A doorway on each side of the wall between two rooms, each facing into its own room.
    /// </summary>
    static void Connect(Dungeon dungeon, DoorwaySocket socket, Tile a, Tile b, Vector3 direction)
    {
        Vector3 at = a.transform.position + direction * (RoomSpacing * 0.5f);
        Doorway doorwayA = Place<Doorway>("Doorway", a.transform, at);
        Doorway doorwayB = Place<Doorway>("Doorway", b.transform, at);
        doorwayA.transform.rotation = Quaternion.LookRotation(-direction, Vector3.up);
        doorwayB.transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
        doorwayA.Tile = a;
        doorwayB.Tile = b;
        doorwayA.Socket = socket;
        doorwayB.Socket = socket;
        dungeon.Connections.Add(new DoorwayConnection { A = doorwayA, B = doorwayB });
    }

    static T Place<T>(string name, Transform parent, Vector3 position) where T : Component
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.position = position;
        return go.AddComponent<T>();
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public PlayerControllerB localPlayerController;

    void Awake() => Instance = this;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;

    void Awake() => Instance = this;

    public void ShakeCamera(ScreenShakeType shakeType) => Console.WriteLine("[HUD] Camera shake: " + shakeType);
}

public class DoorLock : MonoBehaviour
{
    public bool isLocked;
}

public class TerminalAccessibleObject : MonoBehaviour
{
    public bool isBigDoor;
    bool isDoorOpen;

    public void SetDoorOpen(bool open) => isDoorOpen = open;
}

public class EntranceTeleport : MonoBehaviour
{
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
}
