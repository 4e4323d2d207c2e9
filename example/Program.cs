using System;
using System.Collections.Generic;
using TimeDilation;
using Unity.Netcode;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Plays BepInEx's part (loading the plug-in) and the game's part (a host's landing, then
    /// player 2's PC landing on the same moon), and prints what the plug-in did.
    /// Usage: dotnet run --project example -- [seed] [levelId] [planet]
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int seed = args.Length > 0 ? int.Parse(args[0]) : 12;
            int levelId = args.Length > 1 ? int.Parse(args[1]) : 5;
            string planet = args.Length > 2 ? args[2] : "56 Vow";

            // BepInEx loads the plug-in: its Awake binds the config, patches and starts Runner.
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();

            Console.WriteLine("--- the host's PC, players 1 and 2 connected");
            var host = new CustomMessagingManager();
            NetworkManager.Singleton = new NetworkManager
            {
                IsListening = true, IsServer = true, IsConnectedClient = true,
                CustomMessagingManager = host, ConnectedClientsIds = new List<ulong> { 0, 1, 2 },
            };
            Land(seed, levelId, planet);
            Frames(5f);
            PrintDay();
            foreach (var m in host.Sent)
                Console.WriteLine($"sent {m.Name} to client {m.ClientId} ({m.Bytes.Length} bytes)");
            Console.WriteLine($"clock resyncs for players without the plug-in: {TimeOfDay.Instance.SyncCalls}");
            StartOfRound.Instance.EndOfGame();
            Console.WriteLine($"after EndOfGame: clock multiplier {TimeOfDay.Instance.globalTimeSpeedMultiplier}");

            Console.WriteLine("--- player 2's PC, a client on the same moon");
            var client = new CustomMessagingManager();
            NetworkManager.Singleton = new NetworkManager
            {
                IsListening = true, IsServer = false, IsConnectedClient = true,
                CustomMessagingManager = client, ConnectedClientsIds = new List<ulong> { 2 },
            };
            Land(seed, levelId, planet);
            // The network hands player 2 what the host sent it.
            foreach (var m in host.Sent)
            {
                if (m.ClientId == 2)
                    client.Deliver(m.Name, NetworkManager.ServerClientId, m.Bytes);
            }
            Frames(5f);
            PrintDay();
            foreach (var m in client.Sent)
                Console.WriteLine($"sent {m.Name} to client {m.ClientId} ({m.Bytes.Length} bytes)");
        }

        /// <summary>The game's landing: the round, its clock and chat, the level load, then the
        /// ship down and the day clock started.</summary>
        private static void Land(int seed, int levelId, string planet)
        {
            var level = new SelectableLevel { levelID = levelId, sceneName = "Level" + levelId, PlanetName = planet };
            StartOfRound.Instance = new StartOfRound { currentLevel = level, randomMapSeed = seed, inShipPhase = false };
            TimeOfDay.Instance = new TimeOfDay { timeUntilDeadline = 2160.5f };
            HUDManager.Instance = new HUDManager();
            new RoundManager().GenerateNewFloor();
            StartOfRound.Instance.shipHasLanded = true;
            TimeOfDay.Instance.currentDayTimeStarted = true;
        }

        private static void Frames(float seconds)
        {
            for (float t = 0f; t < seconds; t += 0.1f)
                Engine.Frame(0.1f);
        }

        private static void PrintDay()
        {
            Console.WriteLine($"day: kind {DilationState.Kind}, {DilationState.DayPercent}%, speed {DilationState.Speed}, planet {DilationState.Planet}, lore \"{DilationState.Lore}\"");
            Console.WriteLine($"clock multiplier: {TimeOfDay.Instance.globalTimeSpeedMultiplier}");
            foreach (string line in HUDManager.Instance.Chat)
                Console.WriteLine($"chat: {line}");
        }
    }
}
