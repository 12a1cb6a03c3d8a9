using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace BreathingWalls
{
    /// <summary>
    /// All state here is static and bound to one Maze object. When Maze.Current hands back a
    /// different object, HostTick wipes the state and rolls again.
    /// </summary>
    internal static class Breathing
    {
        //
        // Host only. Nothing here touches the level generator, and everything is reset when the
        // facility changes.
        //
        private const float RouteMemorySeconds = 180f;
        /// <summary>
        /// A candidate doorway scores an extra 1 when its nearest player inside is within this many
        /// meters but beyond HideDistance.
        /// </summary>
        private const float NoticeDistance = 35f;
        /// <summary>
        /// Past 60 m a player never counts as seeing a wall, whatever lies between them.
        /// </summary>
        private const float SightDistance = 60f;
        /// <summary>
        /// 0.5 is the cosine of 60 degrees. A point counts as in front within about 60 degrees
        /// either side of the flat facing direction, so 120 degrees in all.
        /// </summary>
        private const float FacingDot = 0.5f;

        private static Maze maze;
        private static readonly List<PlayerControllerB> inside = new List<PlayerControllerB>();
        /// <summary>
        /// Each player's room at the last route check. A change between two adjacent rooms marks
        /// their doorway as crossed.
        /// </summary>
        private static readonly Dictionary<PlayerControllerB, int> lastTile = new Dictionary<PlayerControllerB, int>();
        private static readonly Dictionary<int, float> crossedAt = new Dictionary<int, float>();
        private static bool aliveThisMoon;
        private static float nextShift;
        private static float nextSafetyCheck;
        private static float nextRouteCheck;

        /// <summary>
        /// Called from ShipLeave and lobby teardown. Clearing maze makes the next HostTick treat
        /// the facility as new, with a fresh roll and a fresh first-shift delay.
        /// </summary>
        internal static void Reset()
        {
            maze = null;
            inside.Clear();
            lastTile.Clear();
            crossedAt.Clear();
        }

        internal static void HostTick()
        {
            StartOfRound round = StartOfRound.Instance;
            if (!Plugin.Enabled.Value || round == null || round.inShipPhase || !round.shipHasLanded
                || round.allPlayerScripts == null)
            {
                return;
            }
            Maze current = Maze.Current;
            if (current == null || !current.HasExits)
            {
                return;
            }
            if (current != maze)
            {
                // A new facility: start over and roll whether it is alive this time.
                Reset();
                maze = current;
                // FirstShiftDelay 60 at Time.time 100 puts the first shift at 160. A negative
                // setting becomes 0.
                nextShift = Time.time + Mathf.Max(0f, Plugin.FirstShiftDelay.Value);
                // Random.value lies in 0 to 1, so a chance of 0.3 makes about three facilities in
                // ten alive. Nothing is rolled again until the facility changes.
                aliveThisMoon = Random.value < Mathf.Clamp01(Plugin.ChancePerMoon.Value);
                Plugin.Log.LogInfo(aliveThisMoon
                    ? "The facility is breathing this time."
                    : "The facility is still this time.");
            }
            if (!aliveThisMoon)
            {
                return;
            }

            // Rebuilt every frame, so every check below sees only living, controlled players who
            // are inside right now.
            inside.Clear();
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                if (IsInside(player))
                {
                    inside.Add(player);
                }
            }

            float now = Time.time;
            // Order matters. Crossings are recorded before scoring, and a cut-off player gets a
            // way out before any new seals are chosen.
            if (now >= nextRouteCheck)
            {
                nextRouteCheck = now + 0.25f;
                RememberRoutes();
            }
            if (now >= nextSafetyCheck)
            {
                nextSafetyCheck = now + 1f;
                KeepExitsReachable();
            }
            if (now >= nextShift)
            {
                // Rescheduled even when nobody is inside, so an empty facility waits a whole new
                // interval rather than shifting the moment someone enters.
                nextShift = now + Interval();
                if (inside.Count > 0)
                {
                    Shift();
                }
            }
        }

        //
        // Picking this round's changes: some doorways shut, some open again, each only where nobody
        // can see and nothing stands, and the exits never cut off.
        //
        private static void Shift()
        {
            // 40 usable doorways at a fraction of 0.35 allow at most 14 sealed. When the cap comes
            // to 0, nothing happens.
            int wallsPerShift = Mathf.Max(1, Plugin.WallsPerShift.Value);
            int maxSealed = Mathf.FloorToInt(maze.UsableCount * Mathf.Clamp01(Plugin.MaxSealedFraction.Value));
            if (maxSealed <= 0)
            {
                return;
            }

            // Mostly sealing, so the facility grows more closed as the crew drifts in. But not only
            // sealing: a facility that never gives anything back just walls the crew in.
            int toOpen = maze.SealedCount == 0 ? 0
                : maze.SealedCount >= maxSealed ? wallsPerShift
                : Random.Range((wallsPerShift + 1) / 2, wallsPerShift + 1);
            // toOpen is how many sealed doorways the loop below opens. It is none while nothing is
            // sealed and wallsPerShift at the cap. Otherwise it is random: with wallsPerShift 4,
            // Random.Range(2, 5) gives 2 to 4.
            List<int> sealedDoorways = new List<int>();
            for (int c = 0; c < maze.ConnectionCount; c++)
            {
                if (maze.IsSealed(c))
                {
                    sealedDoorways.Add(c);
                }
            }
            // Shuffled so reopening draws from all sealed doorways, not the lowest indices first.
            Shuffle(sealedDoorways);
            int done = 0;
            foreach (int c in sealedDoorways)
            {
                if (done >= toOpen)
                {
                    break;
                }
                maze.Measure(c, out Vector3 center, out Vector3 size, out _);
                // The wall's own collider is ignored so it cannot hide itself from the line of
                // sight.
                if (!AnyoneCanSee(center, size, maze.WallCollider(c)))
                {
                    Net.BroadcastWall(maze, c, false);
                    done++;
                }
            }

            // toSeal is how many doorways this loop may seal. The loop also stops once SealedCount
            // reaches maxSealed.
            int toSeal = wallsPerShift;
            foreach (int c in SealCandidates())
            {
                if (toSeal <= 0 || maze.SealedCount >= maxSealed)
                {
                    break;
                }
                maze.Measure(c, out Vector3 center, out Vector3 size, out Quaternion rotation);
                // No wall stands here yet, so nothing is ignored in the sight test. A player or
                // enemy in the opening also blocks sealing.
                if (AnyoneCanSee(center, size, null) || SomethingInDoorway(center, size, rotation))
                {
                    continue;
                }
                // Without this, the first unlucky shift walls off half the crew from the exits,
                // and nobody is having that.
                if (!SafeToSeal(c))
                {
                    continue;
                }
                Net.BroadcastWall(maze, c, true);
                toSeal--;
            }
        }

        //
        // The doorways worth sealing, best first.
        //
        private static List<int> SealCandidates()
        {
            // Only usable, open doorways at least HideDistance from every player inside are
            // scored. Scores fall in bands: +2 for a recent crossing, +1 for a player within
            // NoticeDistance, plus a random 0 to 1 that orders doorways within a band. So 2.4
            // ranks above 1.9, which ranks above 0.7.
            List<int> scored = new List<int>();
            Dictionary<int, float> score = new Dictionary<int, float>();
            for (int c = 0; c < maze.ConnectionCount; c++)
            {
                if (!maze.IsUsable(c) || maze.IsSealed(c))
                {
                    continue;
                }
                maze.Measure(c, out Vector3 center, out _, out _);
                float near = NearestInsideDistance(center);
                if (near < Plugin.HideDistance.Value)
                {
                    continue;
                }
                float wanted = Random.value;
                if (near < NoticeDistance)
                {
                    wanted += 1f;
                }
                if (Plugin.SealRoutesTaken.Value && crossedAt.TryGetValue(c, out float crossed)
                    && Time.time - crossed < RouteMemorySeconds)
                {
                    wanted += 2f;
                }
                score[c] = wanted;
                scored.Add(c);
            }
            // Sorted high to low. Shift walks the list until its budget or the cap runs out.
            scored.Sort((a, b) => score[b].CompareTo(score[a]));
            return scored;
        }

        //
        // Would anyone still have a way to the exits with this doorway shut? Checked both with and
        // without the doors and locks in the way.
        //
        private static bool SafeToSeal(int c)
        {
            // Each pair compares reach now with reach if c were also shut. Sealing is refused if
            // any player's room would lose its way out under either rule, or if a player's room is
            // unknown.
            bool[] reachable = maze.Reach(true);
            bool[] still = maze.Reach(true, c);
            bool[] reachableOpen = maze.Reach(false);
            bool[] stillOpen = maze.Reach(false, c);
            foreach (PlayerControllerB player in inside)
            {
                int tile = maze.TileAt(player.transform.position);
                if (tile < 0 || ((reachable[tile] && !still[tile]) || (reachableOpen[tile] && !stillOpen[tile])))
                {
                    return false;
                }
            }
            return true;
        }

        //
        // When somebody is cut off from the exits, open the sealed doorways on their shortest way
        // out.
        //
        private static void KeepExitsReachable()
        {
            // The door-respecting pass runs first. A player still cut off when locks and big doors
            // are ignored is handled in the second pass.
            foreach (bool respectDoors in new[] { true, false })
            {
                bool[] reachable = maze.Reach(respectDoors);
                foreach (PlayerControllerB player in inside)
                {
                    int tile = maze.TileAt(player.transform.position);
                    if (tile < 0 || reachable[tile])
                    {
                        continue;
                    }
                    List<int> blocking = maze.WallsBlockingExit(tile, respectDoors);
                    // Null means no exit is reachable even through sealed doorways, for example
                    // behind a shut door in the first pass. An empty list means the route is
                    // already open.
                    if (blocking == null || blocking.Count == 0)
                    {
                        continue;
                    }
                    Plugin.Log.LogInfo("Opening " + blocking.Count + " wall(s) to give " + player.playerUsername
                        + " a way out.");
                    foreach (int c in blocking)
                    {
                        Net.BroadcastWall(maze, c, false);
                    }
                    // Recomputed so later players in the same pass see the doorways just opened.
                    reachable = maze.Reach(respectDoors);
                }
            }
        }

        private static void RememberRoutes()
        {
            foreach (PlayerControllerB player in inside)
            {
                int tile = maze.TileAt(player.transform.position);
                // Only a move between two rooms joined directly by a doorway counts. Skipping a
                // room within one 0.25 s step records nothing.
                if (lastTile.TryGetValue(player, out int previous) && previous != tile)
                {
                    int c = maze.ConnectionBetween(previous, tile);
                    if (c >= 0)
                    {
                        crossedAt[c] = Time.time;
                    }
                }
                lastTile[player] = tile;
            }
        }

        //
        // Can anyone see this wall now? Eyes, then chest height, against the level geometry; nobody
        // sees what they are more than sight distance away from, or what is behind them. The
        // given collider does not count as blocking the view.
        //
        private static bool AnyoneCanSee(Vector3 center, Vector3 size, Collider ignore)
        {
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            // A second sample point sits 35% of the wall's height below its center, so a wall
            // glimpsed under a low obstruction still counts.
            Vector3 chest = center + Vector3.down * (size.y * 0.35f);
            foreach (PlayerControllerB player in inside)
            {
                Vector3 eye = player.gameplayCamera != null
                    ? player.gameplayCamera.transform.position
                    : player.transform.position + Vector3.up * 1.6f;
                float distance = Vector3.Distance(eye, center);
                // Anyone within HideDistance counts as seeing, whatever their facing or any
                // obstruction.
                if (distance < Plugin.HideDistance.Value)
                {
                    return true;
                }
                if (distance > SightDistance || !Facing(player, center - eye))
                {
                    continue;
                }
                if (Visible(eye, center, mask, ignore) || Visible(eye, chest, mask, ignore))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool Facing(PlayerControllerB player, Vector3 toPoint)
        {
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            toPoint.y = 0f;
            // With no horizontal direction, such as a point straight above, the player counts as
            // facing it.
            if (forward.sqrMagnitude < 0.001f || toPoint.sqrMagnitude < 0.001f)
            {
                return true;
            }
            return Vector3.Dot(forward.normalized, toPoint.normalized) > FacingDot;
        }

        private static bool Visible(Vector3 eye, Vector3 point, int mask, Collider ignore)
        {
            // Only the first hit matters. The line counts as clear when it hits nothing or first
            // hits the ignored collider.
            return !Physics.Linecast(eye, point, out RaycastHit hit, mask, QueryTriggerInteraction.Ignore)
                || (ignore != null && hit.collider == ignore);
        }

        //
        // Is a player or enemy standing in the doorway? Nothing is sealed over them.
        //
        private static bool SomethingInDoorway(Vector3 center, Vector3 size, Quaternion rotation)
        {
            int mask = LayerMask.GetMask("Enemies", "Player");
            // Half-extents cover the doorway's width and height, plus 1.5 m either side of its
            // plane, 3 m deep in all. Triggers count.
            Vector3 half = new Vector3(size.x * 0.5f, size.y * 0.5f, 1.5f);
            return Physics.CheckBox(center, half, rotation, mask, QueryTriggerInteraction.Collide);
        }

        private static float NearestInsideDistance(Vector3 point)
        {
            // float.MaxValue when nobody is inside. Distances are measured from the player's feet,
            // not the eyes.
            float best = float.MaxValue;
            foreach (PlayerControllerB player in inside)
            {
                best = Mathf.Min(best, Vector3.Distance(point, player.transform.position));
            }
            return best;
        }

        private static bool IsInside(PlayerControllerB player)
        {
            return player != null && player.isPlayerControlled && !player.isPlayerDead && player.isInsideFactory;
        }

        private static float Interval()
        {
            // Never below 5 s. A maximum under the minimum fixes the wait at the minimum. Settings
            // of 25 and 60 give a wait anywhere from 25 to 60 s.
            float min = Mathf.Max(5f, Plugin.ShiftIntervalMin.Value);
            return Random.Range(min, Mathf.Max(min, Plugin.ShiftIntervalMax.Value));
        }

        private static void Shuffle(List<int> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                // Fisher-Yates shuffle. Integer Random.Range excludes its upper bound, so j runs 0
                // to i.
                int j = Random.Range(0, i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }
    }
}
