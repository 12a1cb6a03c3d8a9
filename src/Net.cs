/*
 * Carries wall changes from the host to clients as named messages over Unity Netcode.
 * BroadcastWall sends a 9-byte message to every other connected client and then applies the change
 * to the host's own map. OnWallReceived applies it on each client after checking that it came from
 * the server and fits the local map. The handler is registered in OnLobbyStarted and removed in
 * OnLobbyEnded, which the StartOfRound patches call.
 */
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace BreathingWalls
{
    //
    // One message name for every wall change, sent from the host to the crew ("a doorway
    // closed/opened").
    //
    internal static class Net
    {
        private const string WallMessage = "BreathingWalls.Wall";
        /// <summary>
        /// Bytes 0 to 3 hold the connection number, 4 to 7 the host's connection count, and byte 8
        /// is 1 for sealed and 0 for open. Both ends use BitConverter's machine byte order.
        /// </summary>
        private const int PayloadSize = 9;

        private static CustomMessagingManager registeredWith;

        internal static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        internal static void OnLobbyStarted()
        {
            NetworkManager nm = NetworkManager.Singleton;
            // The stored manager stops the handler from being registered twice with the same
            // manager.
            if (nm == null || nm.CustomMessagingManager == null || nm.CustomMessagingManager == registeredWith)
            {
                return;
            }
            registeredWith = nm.CustomMessagingManager;
            registeredWith.RegisterNamedMessageHandler(WallMessage, OnWallReceived);
        }

        internal static void OnLobbyEnded()
        {
            if (registeredWith != null)
            {
                try
                {
                    registeredWith.UnregisterNamedMessageHandler(WallMessage);
                }
                catch (System.Exception)
                {
                    // The manager may already be gone by the time the lobby object is destroyed.
                }
                registeredWith = null;
            }
        }

        internal static void BroadcastWall(Maze maze, int connection, bool sealedShut)
        {
            byte[] payload = new byte[PayloadSize];
            System.Buffer.BlockCopy(System.BitConverter.GetBytes(connection), 0, payload, 0, 4);
            System.Buffer.BlockCopy(System.BitConverter.GetBytes(maze.ConnectionCount), 0, payload, 4, 4);
            payload[8] = sealedShut ? (byte)1 : (byte)0;
            SendToOthers(payload);
            maze.SetSealed(connection, sealedShut);
        }

        private static void OnWallReceived(ulong senderClientId, FastBufferReader reader)
        {
            // Messages from anyone but the server, or with fewer than 9 bytes left to read, are
            // dropped.
            if (senderClientId != NetworkManager.ServerClientId || reader.Length - reader.Position < PayloadSize)
            {
                return;
            }
            byte[] payload = new byte[PayloadSize];
            reader.ReadBytesSafe(ref payload, PayloadSize, 0);
            int connection = System.BitConverter.ToInt32(payload, 0);
            int countOnHost = System.BitConverter.ToInt32(payload, 4);
            Maze maze = Maze.Current;
            // Comparing connection counts is the layout check. A map with a different number of
            // connections, or an index out of range, is refused rather than sealing some other
            // doorway.
            if (maze == null || maze.ConnectionCount != countOnHost || connection < 0 || connection >= countOnHost)
            {
                Plugin.Log.LogWarning("Ignored a wall change for a facility layout that doesn't match this one.");
                return;
            }
            maze.SetSealed(connection, payload[8] != 0);
        }

        private static void SendToOthers(byte[] payload)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null)
            {
                return;
            }
            foreach (ulong clientId in nm.ConnectedClientsIds)
            {
                if (clientId == nm.LocalClientId)
                {
                    continue;
                }
                // Each client gets its own writer, disposed in finally even if sending throws;
                // ReliableSequenced makes wall changes arrive in the order they were sent.
                FastBufferWriter writer = new FastBufferWriter(payload.Length, Allocator.Temp);
                try
                {
                    writer.WriteBytesSafe(payload, payload.Length, 0);
                    nm.CustomMessagingManager.SendNamedMessage(WallMessage, clientId, writer, NetworkDelivery.ReliableSequenced);
                }
                finally
                {
                    writer.Dispose();
                }
            }
        }
    }
}
