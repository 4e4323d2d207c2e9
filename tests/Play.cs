using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// The plug-in's state is static and Awake patches, so there is one load per test process and
// no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TimeDilation.Tests
{
    /// <summary>Plays BepInEx's part and the game's part for the tests, as the example does.</summary>
    internal static class Play
    {
        internal const string ConfigPath = "BepInEx/config/" + Plugin.Guid + ".cfg";
        private static readonly StringWriter _log = new StringWriter();
        internal static readonly string LoadLog;

        static Play()
        {
            // A value the user already put in the file, which must win over the default.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, "[Range]\nLongDayMaxPercent = 60\n");
            Console.SetOut(_log);
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            LoadLog = Log;
        }

        internal static string Log => _log.ToString();

        /// <summary>Leaves the last test's round and session, puts the settings back to their
        /// defaults and clears the log.</summary>
        internal static void Reset()
        {
            StartOfRound.Instance?.OnDestroy();
            NetworkManager.Singleton = null;
            Frames(0.3f);
            StartOfRound.Instance = null;
            TimeOfDay.Instance = null;
            HUDManager.Instance = null;
            Plugin.Enabled.Value = true;
            Plugin.ShowInGame.Value = true;
            Plugin.ResyncClock.Value = true;
            Plugin.Excluded.Value = "";
            Odds(15, 5);
            Plugin.SlowMin.Value = 10; Plugin.SlowMax.Value = 35;
            Plugin.FastMin.Value = 10; Plugin.FastMax.Value = 30;
            _log.GetStringBuilder().Clear();
        }

        internal static void Odds(int longDay, int shortDay)
        {
            Plugin.SlowChance.Value = longDay;
            Plugin.FastChance.Value = shortDay;
        }

        internal static void LongRange(int percent) => Plugin.SlowMin.Value = Plugin.SlowMax.Value = percent;

        /// <summary>What a restart of the game does to a clock resync that a failing call turned
        /// off.</summary>
        internal static void Restart()
            => typeof(ClockAssist).GetField("_failed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);

        internal static CustomMessagingManager Host(params ulong[] clients) => Connect(true, clients.Prepend(0UL).ToList());

        internal static CustomMessagingManager Client() => Connect(false, new List<ulong>());

        private static CustomMessagingManager Connect(bool server, List<ulong> clients)
        {
            var messages = new CustomMessagingManager();
            NetworkManager.Singleton = new NetworkManager
            {
                IsListening = true, IsServer = server, IsConnectedClient = true,
                CustomMessagingManager = messages, ConnectedClientsIds = clients,
            };
            return messages;
        }

        /// <summary>The round on a moon, its clock and chat, without the level load.</summary>
        internal static void Round(int seed, int levelId, string planet, bool planetHasTime = true, string scene = "Level")
        {
            var level = new SelectableLevel { levelID = levelId, sceneName = scene, PlanetName = planet, planetHasTime = planetHasTime };
            StartOfRound.Instance = new StartOfRound { currentLevel = level, randomMapSeed = seed, inShipPhase = false, shipHasLanded = true };
            TimeOfDay.Instance = new TimeOfDay { currentDayTimeStarted = true, timeUntilDeadline = 1000.75f, globalTime = 50f };
            HUDManager.Instance = new HUDManager();
        }

        /// <summary>A landing: the round, then the level load that the plug-in hooks.</summary>
        internal static void Land(int seed, int levelId, string planet = "56 Vow", bool planetHasTime = true, string scene = "Level")
        {
            Round(seed, levelId, planet, planetHasTime, scene);
            new RoundManager().GenerateNewFloor();
        }

        internal static void Frames(float seconds)
        {
            for (int i = 0; i < Math.Round(seconds * 10); i++)
                Engine.Frame(0.1f);
        }

        /// <summary>What the network carries: an int32 length, then the payload.</summary>
        internal static byte[] Envelope(byte[] payload) => BitConverter.GetBytes(payload.Length).Concat(payload).ToArray();

        /// <summary>A host's day for one landing.</summary>
        internal static DayMessage Message(int seed, int levelId, int kind, int percent, float speed, string lore = "Lore.")
            => new DayMessage
            {
                Active = true, Seed = seed, LevelId = levelId, HasPlanet = true,
                Kind = kind, DayPercent = percent, Speed = speed, Lore = lore,
            };

        internal static byte[] Day(int seed, int levelId, int kind, int percent, float speed, string lore = "Lore.")
            => Envelope(Wire.EncodeDay(Message(seed, levelId, kind, percent, speed, lore)));

        internal static byte[] Hello(string version = Plugin.Version) => Envelope(Wire.EncodeHello(version));

        /// <summary>The days this PC sent to one client, decoded.</summary>
        internal static List<DayMessage> DaysSent(CustomMessagingManager messages, ulong clientId)
            => messages.Sent.Where(m => m.Name == Net.DayMsg && m.ClientId == clientId)
                .Select(m => { Wire.TryDecodeDay(m.Bytes.Skip(4).ToArray(), out var day, out _); return day; })
                .ToList();

        internal static int Count(string text) => Log.Split('\n').Count(l => l.Contains(text));
    }
}
