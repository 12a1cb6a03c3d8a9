// Stand-in for the dungeon generator (DunGen), which cannot be had here: the generated facility as
// tiles joined by doorway connections. RoundManager.GenerateNewFloor builds one.
using System.Collections.Generic;
using UnityEngine;

namespace DunGen
{
    public class Dungeon : MonoBehaviour
    {
        public readonly List<Tile> AllTiles = new List<Tile>();
        public readonly List<DoorwayConnection> Connections = new List<DoorwayConnection>();
    }

    public class TilePlacementData
    {
        public Bounds Bounds;
    }

    public class Tile : MonoBehaviour
    {
        public TilePlacementData Placement;
    }

    public class DoorwaySocket
    {
        public Vector2 Size;
    }

    public class Doorway : MonoBehaviour
    {
        public Tile Tile;
        public DoorwaySocket Socket;
    }

    public class DoorwayConnection
    {
        public Doorway A;
        public Doorway B;
    }

    public class DungeonGenerator
    {
        public Dungeon CurrentDungeon;
    }

    public class RuntimeDungeon : MonoBehaviour
    {
        public readonly DungeonGenerator Generator = new DungeonGenerator();
    }
}
