using System.Linq;
using BreathingWalls;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class MazeTests : HostTest
    {
        [Fact]
        public void TileAt_GivesTheRoomAPointIsIn_ElseTheNearest()
        {
            Land();
            Maze maze = Maze.Current;
            Assert.Equal(4, maze.TileAt(new Vector3(25f, 1f, 18f)));
            Assert.Equal(2, maze.TileAt(new Vector3(80f, 1f, -5f)));
        }

        [Fact]
        public void Reach_AndWallsBlockingExit_HonourSealsAndTheShutDoorsOnlyWhenAsked()
        {
            Land();
            Maze maze = Maze.Current;
            // Room 8 is joined by doorway 9 to room 5 and by the locked 11 to room 7.
            maze.SetSealed(9, true);
            maze.SetSealed(9, true);
            Assert.Equal(1, maze.SealedCount);
            Assert.False(maze.Reach(true)[8]);
            Assert.True(maze.Reach(false)[8]);
            Assert.Empty(maze.WallsBlockingExit(8, false));
            Assert.Equal(new[] { 9 }, maze.WallsBlockingExit(8, true));

            // Past 9, room 5 leaves by 4 or 7: two seals at the least, never three.
            maze.SetSealed(4, true);
            maze.SetSealed(7, true);
            Assert.Equal(2, maze.WallsBlockingExit(8, true).Count);
            Assert.Contains(9, maze.WallsBlockingExit(8, true));
            Assert.Null(maze.WallsBlockingExit(-1, true));

            // Room 6 lies behind the big door on 10 once 6 is sealed; opening it lets the way through.
            maze.SetSealed(6, true);
            Assert.False(maze.Reach(true)[6]);
            Object.FindObjectsOfType<TerminalAccessibleObject>().Single().SetDoorOpen(true);
            Assert.True(maze.Reach(true)[6]);
            Assert.False(maze.Reach(true, 10)[6]);
        }

        [Fact]
        public void BreathFullness_IsStillOutsideTheBreath_AndEasesInAndOut()
        {
            Assert.Equal(0f, Synth.BreathFullness(0.1f));
            Assert.Equal(0.5f, Synth.BreathFullness(1.05f), 4);
            Assert.Equal(1f, Synth.BreathFullness(2.2f));
            Assert.Equal(0.5f, Synth.BreathFullness(3.5f), 4);
            Assert.Equal(0f, Synth.BreathFullness(4.5f));
        }
    }
}
