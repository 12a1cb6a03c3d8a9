/*
 * Maps the generated facility into a graph whose nodes are tiles and whose edges are doorway
 * connections, each numbered by its position in the dungeon's connection list, and tracks which
 * connections are sealed. Current builds the map or reuses the cached one. The constructor numbers
 * the tiles, links usable connections to both of their tiles, attaches nearby locks and big doors,
 * and finds the exit tiles. Reach and WallsBlockingExit search that graph from or toward the exit
 * tiles. SetSealed is the only method that changes sealed state and the wall objects that go with
 * it.
 */
using System.Collections.Generic;
using System.Reflection;
using DunGen;
using GameNetcodeStuff;
using UnityEngine;

namespace BreathingWalls
{
    //
    // The generated facility as rooms joined by doorways. Built once and cached against the
    // dungeon it was built from.
    //
    internal class Maze
    {
        /// <summary>
        /// The one cached map, used on host and clients alike; it is null until a finished dungeon
        /// is found.
        /// </summary>
        private static Maze current;

        internal static Maze Current
        {
            get
            {
                RoundManager round = RoundManager.Instance;
                Dungeon dungeon = null;
                if (round != null && round.dungeonCompletedGenerating && round.dungeonGenerator != null
                    && round.dungeonGenerator.Generator != null)
                {
                    dungeon = round.dungeonGenerator.Generator.CurrentDungeon;
                }
                // With no finished dungeon the cache is dropped, so no map outlives its dungeon.
                if (dungeon == null)
                {
                    current = null;
                    return null;
                }
                // A new instance is made only when the dungeon object changes. Breathing.HostTick
                // compares maps by reference, so a rebuild is what it treats as a new facility and
                // resets for.
                if (current == null || current.Dungeon != dungeon)
                {
                    current = new Maze(dungeon);
                    Plugin.Log.LogInfo("Mapped the facility: " + current.tiles.Count + " rooms, "
                        + current.usableCount + " doorways, " + current.exitTiles.Count + " exits.");
                }
                return current;
            }
        }

        internal static void Forget() => current = null;

        internal readonly Dungeon Dungeon;

        private readonly List<Tile> tiles = new List<Tile>();
        private readonly Dictionary<Tile, int> tileIndex = new Dictionary<Tile, int>();
        private readonly Bounds[] tileBounds;
        /// <summary>
        /// For each tile index, the numbers of the usable connections touching it; every usable
        /// connection appears in the lists of both of its tiles.
        /// </summary>
        private readonly List<int>[] tileConnections;

        /// <summary>
        /// The arrays from doorways through bigDoors run in parallel, indexed by connection number,
        /// and that same number is what Net sends between machines.
        /// </summary>
        private readonly Doorway[] doorways;
        /// <summary>
        /// tileA and tileB hold the tile indexes at the two ends of a connection, or -1 when the
        /// doorway or its tile is unknown.
        /// </summary>
        private readonly int[] tileA;
        private readonly int[] tileB;
        private readonly bool[] sealedShut;
        private readonly Wall[] walls;
        private readonly List<DoorLock>[] locks;
        private readonly List<TerminalAccessibleObject>[] bigDoors;

        private readonly List<int> exitTiles = new List<int>();
        private int usableCount;
        /// <summary>
        /// SetSealed keeps this equal to the number of true entries in sealedShut.
        /// </summary>
        private int sealedCount;

        //
        // How a big door tells us it is shut: its own "isDoorOpen" field, looked up once by
        // reflection.
        //
        private static readonly FieldInfo BigDoorOpenField =
            typeof(TerminalAccessibleObject).GetField("isDoorOpen",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        private Maze(Dungeon dungeon)
        {
            Dungeon = dungeon;
            // Null tiles are skipped and repeats are ignored, so each tile gets exactly one index.
            foreach (Tile tile in dungeon.AllTiles)
            {
                if (tile != null && !tileIndex.ContainsKey(tile))
                {
                    tileIndex[tile] = tiles.Count;
                    tiles.Add(tile);
                }
            }
            tileBounds = new Bounds[tiles.Count];
            tileConnections = new List<int>[tiles.Count];
            for (int i = 0; i < tiles.Count; i++)
            {
                tileBounds[i] = BoundsOf(tiles[i]);
                tileConnections[i] = new List<int>();
            }

            // Connection numbers are positions in this copy and stay fixed for the life of the
            // map.
            List<DoorwayConnection> connections = new List<DoorwayConnection>(dungeon.Connections);
            int count = connections.Count;
            doorways = new Doorway[count];
            tileA = new int[count];
            tileB = new int[count];
            sealedShut = new bool[count];
            walls = new Wall[count];
            locks = new List<DoorLock>[count];
            bigDoors = new List<TerminalAccessibleObject>[count];
            for (int c = 0; c < count; c++)
            {
                Doorway a = connections[c] != null ? connections[c].A : null;
                Doorway b = connections[c] != null ? connections[c].B : null;
                // A connection's wall is placed at side A's doorway, falling back to side B when A
                // is missing.
                doorways[c] = a != null ? a : b;
                tileA[c] = TileOf(a);
                tileB[c] = TileOf(b);
                locks[c] = new List<DoorLock>();
                bigDoors[c] = new List<TerminalAccessibleObject>();
                // Unusable connections still get array slots, which keeps the numbering aligned
                // with the dungeon's list, but they are never linked to tiles, so Reach and
                // WallsBlockingExit never cross them.
                if (IsUsable(c))
                {
                    tileConnections[tileA[c]].Add(c);
                    tileConnections[tileB[c]].Add(c);
                    usableCount++;
                }
            }

            // Locks and big doors are matched to the nearest doorway by where they are.
            foreach (DoorLock doorLock in Object.FindObjectsOfType<DoorLock>())
            {
                // A lock must be strictly within 3 meters of a usable doorway; locks farther from
                // every doorway are ignored and never block a route.
                int c = NearestConnection(doorLock.transform.position, 3f);
                if (c >= 0)
                {
                    locks[c].Add(doorLock);
                }
            }
            foreach (TerminalAccessibleObject door in Object.FindObjectsOfType<TerminalAccessibleObject>())
            {
                if (!door.isBigDoor)
                {
                    continue;
                }
                int c = NearestConnection(door.transform.position, 4f);
                if (c >= 0)
                {
                    bigDoors[c].Add(door);
                }
            }

            // exitTiles may still be empty here; HasExits, Reach and WallsBlockingExit search
            // again while it stays empty.
            FindExits();
        }

        internal int ConnectionCount => doorways.Length;
        internal int UsableCount => usableCount;
        internal int SealedCount => sealedCount;
        internal bool HasExits
        {
            get
            {
                if (exitTiles.Count == 0)
                {
                    // The search is repeated on every call while no exit tile is known, so
                    // entrances found later still count.
                    FindExits();
                }
                return exitTiles.Count > 0;
            }
        }

        /// <summary>
        /// A connection is usable when it has a doorway and joins two different known tiles; only
        /// usable ones are counted, linked into the graph or matched with locks.
        /// </summary>
        internal bool IsUsable(int c) => doorways[c] != null && tileA[c] >= 0 && tileB[c] >= 0 && tileA[c] != tileB[c];
        internal bool IsSealed(int c) => sealedShut[c];

        //
        // Seals or opens one doorway, raising or lowering its wall. Net calls this on the host and
        // on every client, so each keeps the same walls.
        //
        internal void SetSealed(int c, bool sealedShut)
        {
            // A change to the state it already has would raise a second wall or lower none.
            if (this.sealedShut[c] == sealedShut)
            {
                return;
            }
            this.sealedShut[c] = sealedShut;
            if (sealedShut)
            {
                sealedCount++;
                // Raise is given the doorway picked in the constructor; the returned wall is kept
                // so that opening the doorway can lower it.
                walls[c] = Wall.Raise(doorways[c]);
                return;
            }
            sealedCount--;
            // The wall removes itself once it has settled back into the floor.
            if (walls[c] != null)
            {
                walls[c].Lower();
            }
            walls[c] = null;
        }

        /// <summary>
        /// The collider of the wall standing at c, or null when none stands there.
        /// </summary>
        internal Collider WallCollider(int c) => walls[c] != null ? walls[c].Collider : null;

        internal void Measure(int c, out Vector3 center, out Vector3 size, out Quaternion rotation)
        {
            Wall.Measure(doorways[c], out center, out size, out rotation);
        }

        //
        // The room a point is in, or failing that the nearest tile.
        //
        internal int TileAt(Vector3 point)
        {
            int best = -1;
            float bestScore = float.MaxValue;
            // A tile that contains the point scores its squared distance from centre divided by
            // its squared extents, minus 10, which lies between -10 and -9; a tile that doesn't
            // contain it scores its squared distance, 0 or more. A containing tile therefore
            // always wins, and among overlapping ones the tile the point sits most centrally in
            // wins. For example, the exact centre scores -10, a corner about -9, and a point 2 m
            // outside scores 4. The result is -1 only when the map has no tiles.
            for (int i = 0; i < tileBounds.Length; i++)
            {
                Bounds b = tileBounds[i];
                float score = b.Contains(point)
                    ? (b.center - point).sqrMagnitude / Mathf.Max(0.01f, b.extents.sqrMagnitude) - 10f
                    : b.SqrDistance(point);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }
            return best;
        }

        internal int ConnectionBetween(int from, int to)
        {
            // Returns -1 for a negative tile and when the two tiles share no usable connection,
            // such as when a player passed through more than one tile between samples. Otherwise
            // it returns the first matching connection.
            if (from < 0 || to < 0)
            {
                return -1;
            }
            foreach (int c in tileConnections[from])
            {
                if (Other(c, from) == to)
                {
                    return c;
                }
            }
            return -1;
        }

        //
        // Every tile reachable from an exit. Sealed doorways are never crossed; locked or shut
        // doors are not crossed when respectDoors is set.
        //
        internal bool[] Reach(bool respectDoors, int alsoSealed = -1)
        {
            // alsoSealed counts one extra connection as sealed without changing any state, so a
            // caller can test a seal before making it.
            if (exitTiles.Count == 0)
            {
                FindExits();
            }
            // Breadth-first from every exit tile at once; with no exit tiles, nothing is marked
            // and every entry is false.
            bool[] seen = new bool[tiles.Count];
            Queue<int> queue = new Queue<int>();
            foreach (int tile in exitTiles)
            {
                seen[tile] = true;
                queue.Enqueue(tile);
            }
            while (queue.Count > 0)
            {
                int tile = queue.Dequeue();
                foreach (int c in tileConnections[tile])
                {
                    if (c == alsoSealed || sealedShut[c] || (respectDoors && DoorBlocked(c)))
                    {
                        continue;
                    }
                    int next = Other(c, tile);
                    if (!seen[next])
                    {
                        seen[next] = true;
                        queue.Enqueue(next);
                    }
                }
            }
            return seen;
        }

        //
        // The sealed doorways standing between a tile and the nearest exit, fewest first, or null
        // when no exit can be reached. Blocked doors are not crossed when respectDoors is set.
        //
        internal List<int> WallsBlockingExit(int fromTile, bool respectDoors)
        {
            if (fromTile < 0 || !HasExits)
            {
                return null;
            }

            int n = tiles.Count;
            int[] cost = new int[n];
            int[] via = new int[n];
            bool[] done = new bool[n];
            for (int i = 0; i < n; i++)
            {
                cost[i] = int.MaxValue;
                via[i] = -1;
            }
            // A 0-1 breadth-first search. Crossing a sealed doorway costs 1 and an open one 0, so
            // zero-cost steps go to the front of the list and one-cost steps to the back, and
            // tiles come off in order of how many sealed doorways lie on their way. A tile can be
            // queued more than once; done skips the later copies.
            LinkedList<int> open = new LinkedList<int>();
            cost[fromTile] = 0;
            open.AddFirst(fromTile);
            while (open.Count > 0)
            {
                int tile = open.First.Value;
                open.RemoveFirst();
                if (done[tile])
                {
                    continue;
                }
                done[tile] = true;
                // The first exit tile taken off has the fewest sealed crossings, and its route is
                // walked back through via, keeping only the sealed connections. Example: fromTile
                // reaches X through an open doorway and the exit through a sealed one, so the cost
                // is 1 and the list holds that one connection. If fromTile is itself an exit, the
                // list is empty.
                if (exitTiles.Contains(tile))
                {
                    List<int> blocking = new List<int>();
                    int step = tile;
                    while (step != fromTile)
                    {
                        if (sealedShut[via[step]])
                        {
                            blocking.Add(via[step]);
                        }
                        step = Other(via[step], step);
                    }
                    return blocking;
                }
                foreach (int c in tileConnections[tile])
                {
                    // Unlike in Reach, sealed doorways are crossed here at a cost; only blocked
                    // doors are skipped.
                    if (respectDoors && DoorBlocked(c))
                    {
                        continue;
                    }
                    int next = Other(c, tile);
                    int addition = sealedShut[c] ? 1 : 0;
                    if (cost[tile] + addition < cost[next])
                    {
                        cost[next] = cost[tile] + addition;
                        via[next] = c;
                        if (addition == 0)
                        {
                            open.AddFirst(next);
                        }
                        else
                        {
                            open.AddLast(next);
                        }
                    }
                }
            }
            // Reached when every exit is cut off by blocked doors or is not connected through
            // usable connections at all.
            return null;
        }

        /// <summary>
        /// Assumes tile is one of c's two ends; for any other tile it returns tileA[c].
        /// </summary>
        private int Other(int c, int tile) => tileA[c] == tile ? tileB[c] : tileA[c];

        //
        // Locked doors and shut big doors block the way.
        //
        private bool DoorBlocked(int c)
        {
            foreach (DoorLock doorLock in locks[c])
            {
                if (doorLock != null && doorLock.isLocked)
                {
                    return true;
                }
            }
            // If the field is not found, big doors never count as blocking; when it is found, its
            // value is cast to bool.
            if (BigDoorOpenField != null)
            {
                foreach (TerminalAccessibleObject door in bigDoors[c])
                {
                    if (door != null && !(bool)BigDoorOpenField.GetValue(door))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private int TileOf(Doorway doorway)
        {
            if (doorway == null)
            {
                return -1;
            }
            // Falls back to the nearest Tile component above the doorway in the hierarchy; a tile
            // that was not indexed in the constructor gives -1.
            Tile tile = doorway.Tile != null ? doorway.Tile : doorway.GetComponentInParent<Tile>();
            return tile != null && tileIndex.TryGetValue(tile, out int i) ? i : -1;
        }

        private int NearestConnection(Vector3 point, float within)
        {
            int best = -1;
            // Starting from within means a match must be strictly closer than within, and on a tie
            // the lower connection number is kept.
            float bestDistance = within;
            for (int c = 0; c < doorways.Length; c++)
            {
                if (!IsUsable(c))
                {
                    continue;
                }
                float distance = Vector3.Distance(doorways[c].transform.position, point);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = c;
                }
            }
            return best;
        }

        private void FindExits()
        {
            exitTiles.Clear();
            foreach (EntranceTeleport entrance in Object.FindObjectsOfType<EntranceTeleport>())
            {
                // Entrances flagged isEntranceToBuilding are skipped. Each remaining one marks the
                // tile under its entrancePoint, or under its own position when that is unset, and
                // a tile is added only once.
                if (entrance == null || entrance.isEntranceToBuilding)
                {
                    continue;
                }
                Vector3 at = entrance.entrancePoint != null ? entrance.entrancePoint.position : entrance.transform.position;
                int tile = TileAt(at);
                if (tile >= 0 && !exitTiles.Contains(tile))
                {
                    exitTiles.Add(tile);
                }
            }
        }

        private static Bounds BoundsOf(Tile tile)
        {
            // Placement bounds are used unless they are nearly zero-sized. Otherwise a zero-size
            // box at the tile's position grows to cover every child renderer, so that position is
            // always inside it.
            if (tile.Placement != null && tile.Placement.Bounds.size.sqrMagnitude > 0.01f)
            {
                return tile.Placement.Bounds;
            }
            Bounds bounds = new Bounds(tile.transform.position, Vector3.zero);
            foreach (Renderer renderer in tile.GetComponentsInChildren<Renderer>())
            {
                bounds.Encapsulate(renderer.bounds);
            }
            return bounds;
        }
    }
}
