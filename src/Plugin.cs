using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TimeDilation
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony id and as the prefix of both network message names.
        /// </summary>
        public const string Guid = "talvotor.timedilation";
        public const string Name = "TimeDilation";
        /// <summary>
        /// Sent in the hello. The host only logs it.
        /// </summary>
        public const string Version = "1.1.0";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> ShowInGame;
        internal static ConfigEntry<int> SlowChance, FastChance;
        internal static ConfigEntry<int> SlowMin, SlowMax, FastMin, FastMax;
        internal static ConfigEntry<string> Excluded;
        internal static ConfigEntry<bool> ResyncClock;

        // Short reminder that only the host's config counts, for the settings that do
        // nothing on a client.
        private const string HostOnly = " Only the host's setting matters: the host rolls the day and sends it to everyone.";

        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Roll a longer or shorter day on landings." + HostOnly + " Clients follow the host whatever this says.");
            Excluded = Config.Bind("General", "ExcludedMoons", "", "Comma-separated moon names that always have a normal day, e.g. \"Vow, March\". The Company is always excluded." + HostOnly);
            SlowChance = Config.Bind("Odds", "LongDayChance", 15, new ConfigDescription("Percent of landings with a longer day (time running slow)." + HostOnly, new AcceptableValueRange<int>(0, 100)));
            FastChance = Config.Bind("Odds", "ShortDayChance", 5, new ConfigDescription("Percent of landings with a shorter day (time running fast)." + HostOnly, new AcceptableValueRange<int>(0, 100)));
            SlowMin = Config.Bind("Range", "LongDayMinPercent", 10, new ConfigDescription("Smallest increase in day length on a long day." + HostOnly, new AcceptableValueRange<int>(1, 200)));
            SlowMax = Config.Bind("Range", "LongDayMaxPercent", 35, new ConfigDescription("Largest increase in day length on a long day." + HostOnly, new AcceptableValueRange<int>(1, 200)));
            FastMin = Config.Bind("Range", "ShortDayMinPercent", 10, new ConfigDescription("Smallest cut in day length on a short day." + HostOnly, new AcceptableValueRange<int>(1, 80)));
            FastMax = Config.Bind("Range", "ShortDayMaxPercent", 30, new ConfigDescription("Largest cut in day length on a short day." + HostOnly, new AcceptableValueRange<int>(1, 80)));
            ShowInGame = Config.Bind("Reveal", "ShowInGame", true, "After landing on a long or short day, show one line in your chat with the reason (only on your screen). Off: nothing in game says so, but PerfWatcher's Day Info panel (I) still shows it. Each player's own setting.");
            ResyncClock = Config.Bind("Network", "ResyncClockForPlayersWithoutMod", true,
                $"Host only. On a long or short day, if a connected player doesn't have TimeDilation 1.1 or newer, resend the game clock to everyone every {ClockAssist.Interval:0} seconds so their clock stays within about a minute of yours instead of drifting and snapping back. Does nothing when every player has the mod.");

            var harmony = new Harmony(Guid);
            // A prefix on level generation, which runs on every PC when a landing loads.
            Patch(harmony, AccessTools.Method(typeof(RoundManager), "GenerateNewFloor"), nameof(Hooks.BeforeGenerate));
            Patch(harmony, AccessTools.Method(typeof(StartOfRound), "EndOfGame"), nameof(Hooks.DayEnded));
            // EndOfGame and OnDestroy both end the day, so leaving a session also divides the
            // clock back. A second call finds nothing applied and changes nothing.
            Patch(harmony, AccessTools.Method(typeof(StartOfRound), "OnDestroy"), nameof(Hooks.DayEnded));

            var go = new GameObject("TimeDilationRunner");
            // Hidden, never saved, and kept across scene loads, so Runner's Update keeps running
            // for the whole game.
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            go.AddComponent<Runner>();
            Logger.LogInfo($"{Name} {Version} loaded (host-driven). Long day {SlowChance.Value}% ({SlowMin.Value}–{SlowMax.Value}% longer), short day {FastChance.Value}% ({FastMin.Value}–{FastMax.Value}% shorter), ShowInGame={ShowInGame.Value}, ResyncClockForPlayersWithoutMod={ResyncClock.Value}. Odds and ranges are used only when this PC hosts.");
        }

        private void Patch(Harmony h, System.Reflection.MethodInfo target, string prefix)
        {
            // A missing method skips only that hook, and the others still patch.
            if (target == null) { Logger.LogWarning($"Hook target missing ({prefix})"); return; }
            try { h.Patch(target, prefix: new HarmonyMethod(typeof(Hooks), prefix)); }
            catch (Exception e) { Logger.LogError($"Couldn't hook {target.DeclaringType}.{target.Name}: {e.Message}"); }
        }
    }

    internal static class Hooks
    {
        /// <summary>Prefix on RoundManager.GenerateNewFloor, the level load on
        /// every PC. The host rolls the day and sends the one shared decision
        /// to every client; clients open the day and adopt the host's, never
        /// rolling a day of their own.</summary>
        internal static void BeforeGenerate()
        {
            // Exceptions are logged and not rethrown, so the game's own GenerateNewFloor still
            // runs.
            try
            {
                // The client path runs only when connected to another host. A host, or a game
                // without a listening NetworkManager, rolls locally.
                if (Net.IsClientOnly) { ClientGenerate(); return; }
                // Roll runs before BroadcastDay, so clients get this landing's message rather than
                // the last one.
                Dilation.Roll();
                Plugin.Log.LogInfo($"TimeDilation: day x{Dilation.Mult(Dilation.HostDay.Speed)} (host)");
                ClockAssist.NewDay();
                Net.BroadcastDay();
            }
            catch (Exception e) { Plugin.Log.LogError($"Roll failed: {e}"); }
        }

        private static void ClientGenerate()
        {
            Net.EnsureRegistered();
            var sor = StartOfRound.Instance;
            // Without a round, the key is seed 0 and level -1.
            ClientOpen(
                new DayKey(sor != null ? sor.randomMapSeed : 0, sor != null && sor.currentLevel != null ? sor.currentLevel.levelID : -1),
                Time.realtimeSinceStartup);
        }

        /// <summary>A new landing reached this client. Same level with the same
        /// map seed is the same roll: nothing is redone. A different one starts
        /// a fresh day; then a pending host day for it is applied.</summary>
        internal static void ClientOpen(DayKey key, float now)
        {
            // ResetDay runs only for a new landing. A message that came before the level is then
            // applied below.
            if (Net.Client.OpenDay(key, now))
                Dilation.ResetDay();
            ApplyPendingFromHost();
        }

        /// <summary>Joined during a landing: open that landing as the day, unless
        /// it is the day just closed here, and ask the host for it.</summary>
        internal static bool ClientLateOpen(DayKey key, float now)
        {
            // ShouldOpenLate already requires no open day, so OpenDay below always opens one.
            if (!Net.Client.ShouldOpenLate(key))
                return false;
            Net.Client.OpenDay(key, now);
            Dilation.ResetDay();
            Plugin.Log.LogInfo("TimeDilation: joined during a landing; asking the host for the day");
            return true;
        }

        /// <summary>Apply the host's message for this landing, if it has arrived
        /// and this landing is still the open one. Called when the landing
        /// level loads and again when the message arrives (whichever is later).</summary>
        internal static void ApplyPendingFromHost()
        {
            if (!Net.Client.Ready())
                return;
            var m = Net.Client.Pending;
            // Take runs only after ApplyFromHost succeeds. Otherwise the message stays pending and
            // the next call retries.
            if (!Dilation.ApplyFromHost(m))
                return; // no round or clock yet
            Net.Client.Take();
            Plugin.Log.LogInfo($"TimeDilation: day x{Dilation.Mult(m.Speed)} (from host)");
        }

        /// <summary>End of the game day: restore scaling and clear state (runs on
        /// every PC), and close the client's day.</summary>
        internal static void DayEnded()
        {
            // The clock is restored before the client's day closes. Exceptions are swallowed so
            // the game's EndOfGame or OnDestroy still runs.
            try { Dilation.DayEnded(); Net.Client.CloseDay(); }
            catch { }
        }
    }
}
