using System.Collections.Generic;
using System.Linq;
using BreathingWalls;
using Example;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class BreathingTests : HostTest
    {
        [Fact]
        public void Landing_MapsTheFacilityAndRollsOnce_AndDoesNothingWhenDisabled()
        {
            Plugin.ChancePerMoon.Value = 0f;
            Lobby lobby = Land();
            lobby.Frame(false);
            Assert.Equal(1, Count("[Info   :BreathingWalls] Mapped the facility: 9 rooms, 12 doorways, 1 exits."));
            Assert.Equal(1, Count("The facility is still this time."));

            Engine.UnloadScene();
            Plugin.ChancePerMoon.Value = 1f;
            Land();
            Assert.Equal(1, Count("The facility is breathing this time."));

            Engine.UnloadScene();
            Plugin.Enabled.Value = false;
            Land();
            Assert.Equal(2, Count("Mapped the facility"));
        }

        [Fact]
        public void Shift_SealsOnlyDoorwaysOutOfSightFarFromTheCrewAndEmpty_UpToTheCap()
        {
            ShiftEveryFiveSeconds(12f, 0.25f);
            Lobby lobby = Land();
            // Alice in the middle room looks east, at doorway 7 and, farther, 4 and 9; 3, 5, 7 and
            // 8 are within HideDistance. Bob, outside, stands in doorway 0.
            Place(lobby.Players[0], 4, Vector3.right);
            PlayerControllerB bob = lobby.AddPlayer("Bob");
            bob.transform.position = new Vector3(10f, 0f, 0f);
            Maze maze = Maze.Current;
            int most = 0;
            Run(lobby, 120f, () =>
            {
                Assert.DoesNotContain(new[] { 0, 3, 4, 5, 7, 8, 9 }, maze.IsSealed);
                most = Mathf.Max(most, maze.SealedCount);
            });
            Assert.Equal(3, most);
        }

        [Fact]
        public void Shift_NeverCutsAPlayerOffFromTheExits_AndReopensSealedDoorways()
        {
            ShiftEveryFiveSeconds(5f, 1f);
            Plugin.WallsPerShift.Value = 12;
            Lobby lobby = Land();
            // Room 6 has only doorway 6 to the exit while the big door on 10 is shut.
            Place(lobby.Players[0], 6, Vector3.forward);
            Maze maze = Maze.Current;
            HashSet<int> sealedOnce = new HashSet<int>();
            HashSet<int> reopened = new HashSet<int>();
            Run(lobby, 100f, () =>
            {
                Assert.True(maze.Reach(true)[6] && maze.Reach(false)[6]);
                for (int c = 0; c < maze.ConnectionCount; c++)
                {
                    if (maze.IsSealed(c))
                    {
                        sealedOnce.Add(c);
                    }
                    else if (sealedOnce.Contains(c))
                    {
                        reopened.Add(c);
                    }
                }
            });
            Assert.NotEmpty(reopened);
        }

        [Fact]
        public void Shift_SealsTheDoorwayJustCrossedFirst()
        {
            Plugin.FirstShiftDelay.Value = 2f;
            Plugin.HideDistance.Value = 5f;
            Plugin.WallsPerShift.Value = 1;
            Lobby lobby = Land();
            Run(lobby, 0.5f);
            // Alice crosses doorway 0 into room 1, then, with no doorway crossed, is in room 8,
            // looking north with the whole facility behind her; 0 is now the farthest of all.
            Place(lobby.Players[0], 1, Vector3.forward);
            Run(lobby, 0.5f);
            Place(lobby.Players[0], 8, Vector3.forward);
            Maze maze = Maze.Current;
            Run(lobby, 2f);
            Assert.Equal(new[] { 0 }, Enumerable.Range(0, maze.ConnectionCount).Where(maze.IsSealed));
        }

        /// <summary>
        /// The first shift comes a few frames after landing, once the test has placed its players.
        /// </summary>
        static void ShiftEveryFiveSeconds(float hideDistance, float maxSealedFraction)
        {
            Plugin.FirstShiftDelay.Value = 0.1f;
            Plugin.ShiftIntervalMin.Value = 5f;
            Plugin.ShiftIntervalMax.Value = 5f;
            Plugin.HideDistance.Value = hideDistance;
            Plugin.MaxSealedFraction.Value = maxSealedFraction;
        }

        [Fact]
        public void WayOut_APlayerCutOffGetsTheFewestSealedDoorwaysOpened()
        {
            Lobby lobby = Land();
            // Room 8 is left with doorway 9 and the locked 11; past 9, room 5 has only 4 and 7.
            Place(lobby.Players[0], 8, Vector3.forward);
            Maze maze = Maze.Current;
            foreach (int c in new[] { 9, 4, 7 })
            {
                Net.BroadcastWall(maze, c, true);
            }
            Run(lobby, 1.1f);
            Assert.Equal(1, Count("[Info   :BreathingWalls] Opening 2 wall(s) to give Alice a way out."));
            Assert.False(maze.IsSealed(9));
            Assert.Equal(1, maze.SealedCount);
            Assert.True(maze.Reach(true)[8]);
        }
    }
}
