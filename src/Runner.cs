using System;
using Unity.Netcode;
using UnityEngine;

namespace TimeDilation
{
    /// <summary>
    /// One MonoBehaviour that drives the mod: it reveals a pending day a short while after
    /// landing, and four times a second ticks the server or client side of the day sync (the
    /// client's asks for the host's day and the host's clock resync).
    /// </summary>
    public sealed class Runner : MonoBehaviour
    {
        private float _nextTick;
        private int _errors;
        private bool _warnedSilent;
        private DayKey _warnedNoDay;
        private bool _hasWarnedNoDay;

        private void Update()
        {
            Reveal();
            // After 10 failures, ticking stops for the session, but Reveal still runs every frame.
            // Unscaled time keeps 4 ticks a second whatever Time.timeScale is.
            if (_errors >= 10 || Time.unscaledTime < _nextTick) return;
            _nextTick = Time.unscaledTime + 0.25f;

            try { Tick(); }
            catch (Exception e)
            {
                _errors++;
                Plugin.Log.LogWarning("TimeDilation runner error " + _errors + "/10: " + e.Message);
            }
        }

        private void Reveal()
        {
            // Clearing the landing time here makes every new reveal wait its full 3 seconds.
            if (!Dilation.RevealPending) { _landedAt = -1f; return; }
            StartOfRound s = StartOfRound.Instance;
            // Going back to the ship drops a pending reveal, so it never shows in orbit.
            if (s == null || s.inShipPhase) { Dilation.RevealPending = false; return; }
            if (!s.shipHasLanded) return;        // ship still inbound; keep watching
            if (_landedAt < 0f) _landedAt = Time.realtimeSinceStartup;
            // Real time is used, so the 3-second delay ignores any time scaling.
            if (Time.realtimeSinceStartup - _landedAt >= 3f)
            {
                Dilation.Reveal();
                _landedAt = -1f;
            }
        }

        private void Tick()
        {
            NetworkManager nm = NetworkManager.Singleton;
            // This is reset so a later session can warn about a silent host again.
            if (nm == null || !nm.IsListening) { _warnedSilent = false; return; }

            Net.EnsureRegistered();
            // The host only runs ClockAssist; the request and warning logic below is client-only.
            if (nm.IsServer) { ClockAssist.Tick(); return; }
            ClientTick();
        }

        private void ClientTick()
        {
            ClientDay client = Net.Client;
            StartOfRound s = StartOfRound.Instance;
            TimeOfDay td = TimeOfDay.Instance;
            float now = Time.realtimeSinceStartup;

            // --- a landing whose day is already running: ask the host again if we hold no day for it
            if (s != null && td != null && s.currentLevel != null && !s.inShipPhase && s.shipHasLanded
                && td.currentDayTimeStarted && Hooks.ClientLateOpen(new DayKey(s.randomMapSeed, s.currentLevel.levelID), now)
                && !client.Ready())
            {
                Net.SendHello();
            }

            // --- a decision from the host is ready: apply it
            if (client.Ready()) Hooks.ApplyPendingFromHost();

            // --- keep asking until somebody answers
            // The client's day comes from the host, so it asks while the day is
            // open without an answer yet, and again after a gap so a lost
            // message is repaired.
            if (client.ShouldRequest(now))
            {
                // Counted before sending, so ShouldRequest stops after the third ask.
                client.Requests++;
                Net.SendHello();
            }

            // --- say once, plainly, why this PC is on the normal day speed
            if (!_warnedSilent && client.HostSilent(now))
            {
                _warnedSilent = true;
                Dilation.DayEnded(); // the host won't say anything: no readout with nothing behind it
                Plugin.Log.LogWarning("TimeDilation: no day info from the host. The host doesn't run " +
                    "TimeDilation 1.1 or newer, so this PC keeps the normal day speed (the host's mod decides the day).");
                // Returning here keeps the no-day warning below from being logged in the same
                // tick.
                return;
            }

            // --- one line if the host did answer but sent no day for this landing
            if (client.HostAnswered && client.HasOpen && !client.Applied
                && client.Requests >= 3
                && now - client.OpenedAt >= 16f
                && (!_hasWarnedNoDay || !_warnedNoDay.Equals(client.Open)))
            {
                // This warns once per landing key, and only after 3 requests and 16 seconds since
                // that landing opened.
                _hasWarnedNoDay = true;
                _warnedNoDay = client.Open;
                Plugin.Log.LogWarning("TimeDilation: the host didn't send the day for this landing (" +
                    client.Open + "); keeping the normal day speed.");
            }
        }

        // When the ship was first seen landed while a reveal is pending; -1 when not yet.
        private float _landedAt = -1f;
    }
}
