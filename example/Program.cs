/*
 * Reads a mode word and option pairs, points Lobby at the plugin's settings folder, then hands
 * control to RunHost or RunClient. The host waits until the requested clients plus itself are
 * connected, adds one player per connected id, lands, and steps a fixed span of simulated time
 * before closing. The client steps until its connection to the host drops. Both loops feed the
 * last printed walls text back into Show, so a line is written only when the walls change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Unity.Netcode;
using UnityEngine;

namespace Example
{
    //
    // The start: plays the host game's part so the plugin can be started and watched, as the host
    // or as a client on this machine. Both print the simulated time and the walls standing
    // whenever they change, so a host and a client can be set side by side.
    //
    public static class Program
    {
        const string Usage =
            "usage: Example host [--clients N] [--port P] [--size WxD] [--seconds S] [--seed K] [--config DIR]\n"
            + "       Example client [--address A] [--port P] [--size WxD] [--config DIR]";

        public static int Main(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>();
            // Pairs start after the mode word at index 1. A repeated option keeps its last value.
            // A trailing option without a value is skipped here and then rejected by the
            // odd-length check below.
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                options[args[i]] = args[i + 1];
            }
            string mode = args.Length > 0 ? args[0] : "";
            // A valid command line is the mode plus whole pairs, so its length is odd. An even
            // length means a value is missing, or there are no arguments at all.
            if ((mode != "host" && mode != "client") || args.Length % 2 == 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            // --size is width x depth, so 4x3 gives width 4 and depth 3. A value with no x throws
            // IndexOutOfRangeException at size[1], and a non-number throws FormatException;
            // neither prints the usage text.
            string[] size = Option(options, "--size", "4x3").Split('x');
            int width = int.Parse(size[0], CultureInfo.InvariantCulture);
            int depth = int.Parse(size[1], CultureInfo.InvariantCulture);
            int port = int.Parse(Option(options, "--port", "7777"), CultureInfo.InvariantCulture);

            Lobby.LoadPlugin(Option(options, "--config", Path.Combine("BepInEx", "config")));
            if (mode == "host")
            {
                RunHost(options, port, width, depth);
            }
            else
            {
                RunClient(Option(options, "--address", "127.0.0.1"), port, width, depth);
            }
            return 0;
        }

        static void RunHost(Dictionary<string, string> options, int port, int width, int depth)
        {
            // --clients counts remote players only. The host's own id is one more entry in
            // ConnectedClientsIds, which is why the wait below is for clients + 1.
            int clients = int.Parse(Option(options, "--clients", "0"), CultureInfo.InvariantCulture);
            float seconds = float.Parse(Option(options, "--seconds", "600"), CultureInfo.InvariantCulture);
            // Without --seed the generator keeps its own starting state, so runs need not repeat.
            if (options.TryGetValue("--seed", out string seed))
            {
                UnityEngine.Random.InitState(int.Parse(seed, CultureInfo.InvariantCulture));
            }

            NetworkManager network = Lobby.StartHost(port);
            Console.WriteLine("Hosting on port " + network.Port + ", waiting for " + clients + " client(s).");
            // Polls every 20 ms with no timeout, so the host waits until enough clients have
            // joined.
            while (network.ConnectedClientsIds.Count < clients + 1)
            {
                Thread.Sleep(20);
            }
            Lobby lobby = new Lobby(network, width, depth);
            foreach (ulong id in network.ConnectedClientsIds)
            {
                lobby.AddPlayer("Player" + id);
            }
            lobby.Land();
            // Starting from null makes the first non-null walls text print.
            string shown = null;
            // The loop runs while frame * FrameSeconds is below seconds. For example, with seconds
            // 2 and a frame length of 0.5 it runs frames 0 to 3, four frames in all.
            for (int frame = 0; frame * Lobby.FrameSeconds < seconds; frame++)
            {
                lobby.Frame(true);
                shown = Show(shown);
            }
            lobby.Close();
            Console.WriteLine("The ship has left and the lobby is closed.");
        }

        static void RunClient(string address, int port, int width, int depth)
        {
            NetworkManager network = Lobby.StartClient(address, port);
            Console.WriteLine("Connected to " + address + ":" + port + " as client " + network.LocalClientId + ".");
            Lobby lobby = new Lobby(network, width, depth);
            string shown = null;
            while (network.IsConnectedClient)
            {
                lobby.Frame(false);
                shown = Show(shown);
                // Runs well ahead of the host's frames, so every change shows before the next one
                // arrives; the pause only leaves the host its share of the machine.
                Thread.Sleep(1);
            }
            lobby.Close();
            Console.WriteLine("The host has gone and the lobby is closed.");
        }

        /// <summary>
        /// string != compares contents, so an equal text built anew in a later frame prints
        /// nothing. The current text is returned so the caller can pass it back next frame.
        /// </summary>
        static string Show(string shown)
        {
            string walls = Lobby.Walls();
            if (walls != shown)
            {
                // The format right-aligns the time in seven characters with one decimal, as in "
                // 12.3", and Invariant keeps the decimal point a dot in any culture.
                Console.WriteLine(FormattableString.Invariant($"{Time.time,7:F1}s  walls: {walls}"));
            }
            return walls;
        }

        static string Option(Dictionary<string, string> options, string name, string fallback)
        {
            return options.TryGetValue(name, out string value) ? value : fallback;
        }
    }
}
