/*
 * Tests the wall-change network message against a host lobby. One test starts the example program
 * as two separate client processes and reads their standard output. The other feeds hand-built
 * payloads straight into the host's messaging manager. Client launches a process and streams each
 * output line into a blocking collection. Await runs host frames while draining that collection,
 * so messages only travel while Await is running. Both clients are killed in a finally block, so a
 * failed wait leaves no child process running.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using BreathingWalls;
using Example;
using Xunit;

namespace Tests
{
    public class NetTests : HostTest
    {
        [Fact]
        public void Sync_AWallChangeRaisesTheSameDoorwayOnAClient_AndOneForAnotherLayoutIsDropped()
        {
            Plugin.Enabled.Value = false;
            Lobby lobby = Land();
            using Process same = Client(lobby, "3x3", out BlockingCollection<string> sameLines);
            using Process other = Client(lobby, "4x3", out BlockingCollection<string> otherLines);
            try
            {
                // Each client must print its starting state before the broadcast is sent, so the
                // change cannot go out before a client has joined.
                Await(lobby, sameLines, "walls: none");
                Await(lobby, otherLines, "walls: none");
                // This seals doorway 5 on the host. The matching client must then print the same
                // wall list that Lobby.Walls() gives for the host.
                Net.BroadcastWall(Maze.Current, 5, true);
                Await(lobby, sameLines, "walls: " + Lobby.Walls());
                Await(lobby, otherLines, "[Warning:BreathingWalls] Ignored a wall change for a facility layout that doesn't match this one.");
            }
            finally
            {
                same.Kill();
                other.Kill();
            }
        }

        [Fact]
        public void WallMessages_AreDropped_WhenShortOrNotFromTheServer()
        {
            Lobby lobby = Land();
            // The nine bytes are an int doorway index (4) at offset 0, the current maze's
            // connection count at offset 4, and a seal flag of 1 at offset 8.
            byte[] payload = new byte[9];
            BitConverter.GetBytes(4).CopyTo(payload, 0);
            BitConverter.GetBytes(Maze.Current.ConnectionCount).CopyTo(payload, 4);
            payload[8] = 1;

            // The full payload comes from sender 1, which is not the server. Sender 0 then sends
            // only the first eight bytes, which is too short. Neither message may seal the
            // doorway.
            lobby.Network.CustomMessagingManager.Receive(1, "BreathingWalls.Wall", payload);
            lobby.Network.CustomMessagingManager.Receive(0, "BreathingWalls.Wall", payload[..8]);
            Assert.False(Maze.Current.IsSealed(4));
            // Only the full nine bytes from sender 0 are applied.
            lobby.Network.CustomMessagingManager.Receive(0, "BreathingWalls.Wall", payload);
            Assert.True(Maze.Current.IsSealed(4));
        }

        /// <summary>
        /// The example as a client of this host, in a process of its own.
        /// </summary>
        static Process Client(Lobby lobby, string size, out BlockingCollection<string> lines)
        {
            // ArgumentList passes each entry as a single argument without quoting. Each layout
            // size gets its own config folder under ConfigFolder.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), "client", "--port",
                lobby.Network.Port.ToString(), "--size", size, "--config", Path.Combine(ConfigFolder, size) })
            {
                start.ArgumentList.Add(arg);
            }
            Process client = Process.Start(start);
            BlockingCollection<string> received = new BlockingCollection<string>();
            // A null Data arrives when the stream closes. It is stored as an empty string so
            // Await's EndsWith never runs on null.
            client.OutputDataReceived += (sender, e) => received.Add(e.Data ?? "");
            // The handler is attached before reading starts, so no early line is missed.
            client.BeginOutputReadLine();
            lines = received;
            return client;
        }

        /// <summary>
        /// Runs the host's frames until the client prints a line that ends with the text.
        /// </summary>
        static void Await(Lobby lobby, BlockingCollection<string> lines, string ending)
        {
            // Each pass runs one host frame and then takes lines, waiting up to 5 ms for each.
            // Lines that don't match are thrown away, so a later Await never sees them. The wait
            // fails after 30 seconds.
            Stopwatch waited = Stopwatch.StartNew();
            while (waited.Elapsed < TimeSpan.FromSeconds(30))
            {
                lobby.Frame(false);
                while (lines.TryTake(out string line, 5))
                {
                    if (line.EndsWith(ending))
                    {
                        return;
                    }
                }
            }
            Assert.Fail("The client never printed: " + ending);
        }
    }
}
