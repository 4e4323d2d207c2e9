using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace TimeDilation
{
    /// <summary>
    /// The client's view of one day: the open-day identity, whether it has been
    /// applied, and the pending host day. A pending message is applied only
    /// while it matches the open day, so a slow message can never touch the
    /// wrong day.
    /// </summary>
    internal sealed class ClientDay
    {
        /// <summary>
        /// Open holds meaning only while HasOpen is true. Closed likewise holds meaning only while
        /// HasClosed is true.
        /// </summary>
        public bool HasOpen;
        public DayKey Open;
        public bool Applied;
        /// <summary>The last landing the client closed: a day that ended a moment
        /// ago can leave one message still on its way, which must not touch
        /// the next day.</summary>
        public bool HasClosed;
        public DayKey Closed;
        public DayMessage Pending;
        /// <summary>Did the host answer at all today? If not (too old to know
        /// the message, or lost), the client asks again.</summary>
        public bool HostAnswered;
        public int Requests;
        public float OpenedAt;

        /// <summary>A new landing. Same level with the same map seed is the same
        /// roll: nothing is redone.</summary>
        public bool OpenDay(DayKey k, float now)
        {
            // For the same key, Applied, Requests and OpenedAt stay as they are, so a repeat of
            // the same landing neither restarts the asking nor clears an applied day.
            if (HasOpen && Open.Equals(k))
                return false;
            HasOpen = true;
            Open = k;
            // Pending is kept. A message that arrived before the level loaded is applied once its
            // key matches Open (see Ready).
            Applied = false;
            Requests = 0;
            OpenedAt = now;
            return true;
        }

        public void CloseDay()
        {
            // Only a day that was open is remembered as closed. A second CloseDay keeps the
            // earlier Closed.
            if (HasOpen)
            {
                HasClosed = true;
                Closed = Open;
            }
            HasOpen = false;
            Applied = false;
            Requests = 0;
        }

        /// <summary>Mod added or updated mid-day: the game state at this landing
        /// is the reference day, so a late message for it must not apply.</summary>
        public bool ShouldOpenLate(DayKey k)
            => !HasOpen && (!HasClosed || !Closed.Equals(k));

        /// <summary>True when the client now holds a day open and must run the
        /// apply step. A message for a different day than the open one is kept
        /// pending but not applied. A repeat of the day already applied here
        /// is ignored.</summary>
        public bool Receive(DayMessage m)
        {
            HostAnswered = true;
            if (m == null || !m.Active)
                return false; // a working host's day is always active
            // The exact day already applied here and still open changes nothing. Any other message
            // replaces Pending, even one for another day.
            if (Pending != null && Pending.Key.Equals(m.Key) && HasOpen && Applied && Open.Equals(m.Key))
                return false;
            Pending = m;
            return Ready();
        }

        /// <summary>
        /// All four must hold: an open day, not yet applied, a message, and a message key equal to
        /// the open day's key.
        /// </summary>
        public bool Ready() => HasOpen && !Applied && Pending != null && Pending.Key.Equals(Open);

        public DayMessage Take()
        {
            if (!Ready())
                return null;
            // Applied is set only here, so each open day is applied at most once.
            Applied = true;
            return Pending;
        }

        /// <summary>How often to ask while waiting for an open day: up to three
        /// times, 4 s apart. Once the host's day is applied, the asking stops
        /// for that day.</summary>
        public bool ShouldRequest(float now)
            => HasOpen && !Applied && Requests < 3 && (now - OpenedAt) >= 4f * (Requests + 1);

        /// <summary>The host has not answered 10 s after the day opened: it has
        /// no day to send (an older version).</summary>
        public bool HostSilent(float now) => HasOpen && !HostAnswered && (now - OpenedAt) >= 10f;

        /// <summary>
        /// A per-session reset that also forgets the closed day and any pending message.
        /// </summary>
        public void Reset()
        {
            HasOpen = false;
            Applied = false;
            HasClosed = false;
            Pending = null;
            HostAnswered = false;
            Requests = 0;
            OpenedAt = 0f;
        }
    }

    /// <summary>
    /// Everything that wants to know about today reads this one display state,
    /// whether the day was this PC's roll or received from the host.
    /// </summary>
    public static class DilationState
    {
        /// <summary>
        /// Kind 0 is a normal day and 1 a long day. Any other value is shown as a short day. Speed
        /// 1 means unscaled.
        /// </summary>
        public static int Kind;
        public static int DayPercent;
        public static string Planet;
        public static string Lore;
        public static float Speed = 1f;
    }

    internal static class Dilation
    {
        /// <summary>
        /// This is compared against TimeOfDay.Instance. Once the game holds a different clock
        /// object, the old one is neither counted as dilated nor divided back.
        /// </summary>
        private static TimeOfDay _appliedTo; // the clock this PC scaled today (whether rolled or from the host)
        /// <summary>
        /// A value of 1 means nothing is applied, and Undo leaves the clock alone.
        /// </summary>
        private static float _applied = 1f;

        internal static bool Dilated => _applied != 1f && _appliedTo != null && _appliedTo == TimeOfDay.Instance;

        private static readonly string[] SlowLore =
        {
            "Close orbital pass with the parent giant. Local time is running slow.",
            "Deep in the star's gravity well. Local clocks are dragging.",
            "Strong gravitational field on this pass. Local time is running slow.",
        };
        private static readonly string[] FastLore =
        {
            "Moon is at apoapsis, far from its parent. Local time is running fast.",
            "Weak gravity field out here. Local clocks are running ahead.",
        };

        /// <summary>Today's day, as rolled here (on the host) or as received.</summary>
        internal static DayMessage HostDay = new DayMessage();
        /// <summary>
        /// Set by Apply from this PC's own ShowInGame, and cleared by Undo and Reveal.
        /// </summary>
        internal static bool RevealPending;

        /// <summary>
        /// Either test alone is enough.
        /// </summary>
        internal static bool IsCompany(SelectableLevel l)
            => l != null && (l.levelID == 3 || string.Equals(l.sceneName, "CompanyBuilding", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// l must not be null, since PlanetName is read. An entry matches the whole planet name, or
        /// its end after a space, ignoring case: "Vow" matches "Vow" and "X Vow" but not "Vowel".
        /// Blank entries, as from a trailing comma, are skipped.
        /// </summary>
        private static bool IsExcluded(SelectableLevel l)
        {
            if (IsCompany(l)) return true;
            var list = Plugin.Excluded.Value;
            if (string.IsNullOrWhiteSpace(list)) return false;
            string n = l.PlanetName ?? "";
            foreach (var raw in list.Split(','))
            {
                string entry = raw.Trim();
                if (entry.Length == 0) continue;
                if (n.Equals(entry, StringComparison.OrdinalIgnoreCase)
                    || n.EndsWith(" " + entry, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        internal static void ResetDay()
        {
            // Undo runs first, so the clock is back at its unscaled value before any new factor
            // multiplies it. Otherwise two days' factors would stack.
            Undo();
            DilationState.Kind = DayKind.Normal; DilationState.DayPercent = 0; DilationState.Speed = 1f;
            DilationState.Lore = null; DilationState.Planet = null;
            RevealPending = false;
        }

        /// <summary>Host-side: roll today's scaling and remember it as the day the
        /// host ships to its clients. The roll itself is in RollMath.</summary>
        internal static void Roll()
        {
            // The last day's factor is cleared first. A second roll on the same clock then
            // multiplies from the unscaled value, not on top of the old factor.
            ResetDay();
            var sor = StartOfRound.Instance;
            var tod = TimeOfDay.Instance;
            SelectableLevel level = sor != null ? sor.currentLevel : null;
            var msg = new DayMessage
            {
                Active = true,
                Seed = sor != null ? sor.randomMapSeed : 0,
                LevelId = level != null ? level.levelID : -1,
            };
            // HostDay is set before any early return, so clients always get an active message.
            // When the mod is disabled, the moon is excluded or there is no clock, the message
            // carries Kind 0 and clients keep the normal speed. msg is the same object as HostDay,
            // so the fields filled in below reach the clients too.
            HostDay = msg;
            if (!Plugin.Enabled.Value || sor == null || tod == null || level == null)
                return;

            DilationState.Planet = level.PlanetName;
            // HasPlanet is set only once the roll gets this far. The client then reads the planet
            // name from its own level.
            msg.HasPlanet = true;
            if (IsExcluded(level) || !level.planetHasTime)
            {
                Plugin.Log.LogInfo($"Normal day on {level.PlanetName} (excluded or no day clock)");
                return;
            }

            var cfg = new RollConfig
            {
                SlowChance = Plugin.SlowChance.Value, FastChance = Plugin.FastChance.Value,
                SlowMin = Plugin.SlowMin.Value, SlowMax = Plugin.SlowMax.Value,
                FastMin = Plugin.FastMin.Value, FastMax = Plugin.FastMax.Value,
            };
            var roll = RollMath.Roll(sor.randomMapSeed, level.levelID, cfg, SlowLore.Length, FastLore.Length);

            if (roll.Kind == DayKind.Normal)
            {
                Plugin.Log.LogInfo($"Normal day on {level.PlanetName}");
                return;
            }
            // Kind 1 takes the slow lore. Any other non-zero kind takes the fast lore.
            string lore = roll.Kind == DayKind.Long ? SlowLore[roll.LoreIndex] : FastLore[roll.LoreIndex];
            msg.Kind = roll.Kind; msg.DayPercent = roll.DayPercent; msg.Speed = roll.Speed; msg.Lore = lore;
            Apply(tod, roll.Kind, roll.DayPercent, roll.Speed, lore);
            Plugin.Log.LogInfo($"{(DilationState.Kind == DayKind.Long ? "Long" : "Short")} day on {level.PlanetName}: {DilationState.DayPercent}% {(DilationState.Kind == DayKind.Long ? "longer" : "shorter")} (time speed x{DilationState.Speed:0.###}, now {tod.globalTimeSpeedMultiplier:0.###})");
        }

        private static void Apply(TimeOfDay tod, int kind, int dayPercent, float speed, string lore)
        {
            DilationState.Kind = kind; DilationState.DayPercent = dayPercent; DilationState.Speed = speed; DilationState.Lore = lore;
            // This multiplies rather than sets, so other changes to the multiplier stay, and Undo
            // divides by the same factor. For example, 1.0 × 0.8 = 0.8, and 0.8 / 0.8 = 1.0.
            tod.globalTimeSpeedMultiplier *= speed;
            _appliedTo = tod;
            _applied = speed;
            // Each player's own ShowInGame decides whether the chat line appears, even for the
            // host's day.
            RevealPending = Plugin.ShowInGame.Value;
        }

        /// <summary>Client-side: adopt the host's day. Same message, same state,
        /// same display, same chat line as on the host. `m` must already be
        /// checked active by the caller.</summary>
        internal static bool ApplyFromHost(DayMessage m)
        {
            var sor = StartOfRound.Instance;
            var tod = TimeOfDay.Instance;
            // This check runs before ResetDay, so on false nothing has changed and the caller
            // leaves the message pending to try again.
            if (sor == null || tod == null) return false;
            ResetDay();

            SelectableLevel level = sor.currentLevel;
            // The planet name comes from this PC's current level, not from the message.
            if (m.HasPlanet) DilationState.Planet = level != null ? level.PlanetName : null;
            // With Kind 0, the day stays reset at the normal speed.
            if (m.Kind != DayKind.Normal)
                Apply(tod, m.Kind, m.DayPercent, m.Speed, m.Lore);

            string where = level != null ? level.PlanetName : $"level {m.LevelId}";
            if (m.Kind == DayKind.Normal)
                Plugin.Log.LogInfo($"Normal day on {where} (host's roll)");
            else
                Plugin.Log.LogInfo($"{(m.Kind == DayKind.Long ? "Long" : "Short")} day on {where} (host's roll): {m.DayPercent}% {(m.Kind == DayKind.Long ? "longer" : "shorter")} (time speed x{m.Speed:0.###}, now {tod.globalTimeSpeedMultiplier:0.###})");
            return true;
        }

        /// <summary>
        /// Invariant culture, so the log always uses a dot as the decimal separator.
        /// </summary>
        internal static string Mult(float speed) => speed.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        internal static void Undo()
        {
            RevealPending = false;
            if (_applied == 1f) return;
            try
            {
                // Only the clock that was scaled is divided. A newer TimeOfDay never received the
                // factor.
                if (_appliedTo != null && _appliedTo == TimeOfDay.Instance)
                    _appliedTo.globalTimeSpeedMultiplier /= _applied;
            }
            catch { }
            // Cleared even if the division threw, so no later call divides a second time.
            _appliedTo = null;
            _applied = 1f;
        }

        internal static void DayEnded()
        {
            Undo();
            DilationState.Kind = DayKind.Normal; DilationState.DayPercent = 0; DilationState.Speed = 1f; DilationState.Lore = null; DilationState.Planet = null;
            // A fresh message with Active unset. Receive ignores it if a client is sent it before
            // the next roll.
            HostDay = new DayMessage();
        }

        internal static void Reveal()
        {
            // Cleared first, so a failing chat call is tried only once per day.
            RevealPending = false;
            if (DilationState.Kind == DayKind.Normal || DilationState.Lore == null) return;
            string percent = $"{DilationState.DayPercent}% {(DilationState.Kind == DayKind.Long ? "longer" : "shorter")}";
            string msg = $"<color=#8fd3ff>{DilationState.Lore} The day is about {percent}.</color>";
            try
            {
                var hud = HUDManager.Instance;
                if (hud == null) return;
                // Looked up by name once and cached. If the game's method differs, the call throws
                // and the catch logs it.
                if (_chat == null)
                    _chat = AccessTools.Method(typeof(HUDManager), "AddChatMessage");
                _chat.Invoke(hud, new object[] { msg, "", -1, false });
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Couldn't show the time dilation line in chat: {ex.Message}");
            }
        }
        private static MethodInfo _chat;
    }

    /// <summary>
    /// Host/client plumbing. The client says hello with its mod version (for
    /// the clock resync), the host answers with the day, and the client
    /// adopts it.
    /// </summary>
    internal static class Net
    {
        /// <summary>
        /// Both names derive from Plugin.Guid. Host and client must share it, or the messages never
        /// reach a handler.
        /// </summary>
        internal const string DayMsg = Plugin.Guid + ".day";
        internal const string HelloMsg = Plugin.Guid + ".hello";

        private static CustomMessagingManager _registeredOn;
        private static bool _helloSent;
        /// <summary>
        /// Counts for the whole run, and only the first three drops are logged.
        /// </summary>
        private static int _bad;
        private static bool _warnedProtocol;

        /// <summary>Clients that said hello with their TimeDilation version. The
        /// clock resync (ClockAssist) is sent only while someone connected is
        /// missing from here.</summary>
        internal static readonly HashSet<ulong> Modded = new HashSet<ulong>();

        internal static readonly ClientDay Client = new ClientDay();

        /// <summary>
        /// The layout is the one Send writes: an int32 length, then that many bytes. Lengths
        /// outside 1..1024 are refused before allocating. A short buffer makes the Safe reads
        /// throw, which the callers catch.
        /// </summary>
        private static bool ReadBlob(FastBufferReader reader, out byte[] data)
        {
            data = null;
            reader.ReadValueSafe(out int len);
            if (len < 1 || len > Wire.MaxBlob) return false;
            data = new byte[len];
            reader.ReadBytesSafe(ref data, len);
            return true;
        }

        internal static bool IsClientOnly
        {
            get { var nm = NetworkManager.Singleton; return nm != null && nm.IsListening && !nm.IsServer; }
        }

        internal static bool IsHost
        {
            get { var nm = NetworkManager.Singleton; return nm != null && nm.IsListening && nm.IsServer; }
        }

        internal static void EnsureRegistered()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null) return;
            // A new CustomMessagingManager means a new session. The handlers go onto it, and the
            // client list, hello flag and day state from the old session are dropped.
            if (!ReferenceEquals(_registeredOn, nm.CustomMessagingManager))
            {
                _registeredOn = nm.CustomMessagingManager;
                _registeredOn.RegisterNamedMessageHandler(DayMsg, OnDay);
                _registeredOn.RegisterNamedMessageHandler(HelloMsg, OnHello);
                _helloSent = false;
                Modded.Clear();
                Client.Reset();
            }
            // One hello per session, sent only by a connected client. Runner sends the later asks.
            if (!_helloSent && !nm.IsServer && nm.IsConnectedClient)
            {
                _helloSent = true;
                SendHello();
            }
        }

        // ---------------- client ----------------

        internal static void SendHello()
        {
            try
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsListening || nm.IsServer || !nm.IsConnectedClient || nm.CustomMessagingManager == null) return;
                // Client id 0 is the host.
                Send(nm, HelloMsg, NetworkManager.ServerClientId, Wire.EncodeHello(Plugin.Version));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"TimeDilation: couldn't ask the host for the day: {ex.Message}");
            }
        }

        /// <summary>Day messages only count when they came from the host (client
        /// id 0); anything else is dropped.</summary>
        private static void OnDay(ulong sender, FastBufferReader reader)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                // The host never takes a day from the network. On a client, only id 0 is accepted.
                if (nm == null || nm.IsServer || sender != NetworkManager.ServerClientId) return;
                if (!ReadBlob(reader, out var data)) { Bad("bad length"); return; }
                HandleDay(data);
            }
            catch (Exception ex)
            {
                Bad(ex.GetType().Name);
            }
        }

        /// <summary>Decode and hand a day to the client state. Returns whether
        /// the caller should now run the apply step.</summary>
        internal static bool HandleDay(byte[] data)
        {
            if (!Wire.TryDecodeDay(data, out var m, out var fail))
            {
                // A host whose day protocol differs: keep the normal speed,
                // say so once, and stop asking (answered).
                if (fail != null && fail.StartsWith("protocol"))
                {
                    // This counts as an answer, so HostSilent does not clear the day.
                    Client.HostAnswered = true;
                    if (!_warnedProtocol)
                    {
                        _warnedProtocol = true;
                        Plugin.Log.LogWarning("TimeDilation: the host runs a different TimeDilation version (" + fail + "); keeping the normal day speed here. Use the same version on both PCs.");
                    }
                    return false;
                }
                Bad(fail);
                return false;
            }
            if (!Client.Receive(m))
                return false;
            Hooks.ApplyPendingFromHost();
            // False when the day is pending but ApplyFromHost found no round or clock yet.
            return Client.Applied;
        }

        private static void Bad(string why)
        {
            _bad++;
            if (_bad <= 3) Plugin.Log.LogWarning($"TimeDilation: dropped a malformed day message from the host ({why})");
        }

        // ---------------- host ----------------

        private static void OnHello(ulong sender, FastBufferReader reader)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                // Only a server answers, and never to id 0, itself.
                if (nm == null || !nm.IsServer || sender == NetworkManager.ServerClientId) return;
                if (!ReadBlob(reader, out var data)) return;
                if (!HandleHello(sender, data))
                    return;
                // Every valid hello gets the current day, repeats included, so a client asking
                // again after a lost message is answered again.
                SendDay(nm, sender);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"TimeDilation: hello from client {sender} failed: {ex.Message}");
            }
        }

        /// <summary>Returns whether a valid hello was handled, i.e. whether the
        /// host should now send the day to that client.</summary>
        internal static bool HandleHello(ulong sender, byte[] data)
        {
            if (!Wire.TryDecodeHello(data, out _, out string ver)) return false;
            // HashSet.Add returns false on a repeat, so each client is logged once.
            if (Modded.Add(sender))
                Plugin.Log.LogInfo($"TimeDilation: client {sender} has TimeDilation {ver}; it gets the host's day");
            return true;
        }

        /// <summary>The host's day as wire bytes: identical for every client.</summary>
        internal static byte[] DayPayload() => Wire.EncodeDay(Dilation.HostDay);

        /// <summary>Send today's day to every connected non-host client. Called
        /// once per day, right after the host's roll.</summary>
        internal static void BroadcastDay()
        {
            try
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsListening || !nm.IsServer || nm.CustomMessagingManager == null) return;
                // Registers the host's handlers before any client's hello can need them.
                EnsureRegistered();
                var clients = nm.ConnectedClientsIds;
                for (int i = 0; i < clients.Count; i++)
                {
                    ulong c = clients[i];
                    // The host applied the day itself in Roll.
                    if (c != NetworkManager.ServerClientId)
                        SendDay(nm, c);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"TimeDilation: couldn't send the day to clients: {ex.Message}");
            }
        }

        private static void SendDay(NetworkManager nm, ulong clientId)
        {
            Send(nm, DayMsg, clientId, DayPayload());
        }

        /// <summary>Is someone connected who never said hello (no 1.1+ mod), so
        /// the host must keep the dilated clock synced to them? Also forgets
        /// modded clients who left.</summary>
        internal static bool AnyClientWithoutMod()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || !nm.IsServer) return false;
            var ids = nm.ConnectedClientsIds;
            bool missing = false;
            for (int i = 0; i < ids.Count; i++)
            {
                ulong c = ids[i];
                if (c != NetworkManager.ServerClientId && !Modded.Contains(c))
                    missing = true;
            }
            if (Modded.Count > 0)
                Modded.RemoveWhere(id => !Contains(ids, id));
            return missing;
        }

        private static bool Contains(IReadOnlyList<ulong> ids, ulong id)
        {
            for (int i = 0; i < ids.Count; i++)
                if (ids[i] == id) return true;
            return false;
        }

        /// <summary>Wire format: an int32 holding the payload length, then the
        /// payload bytes.</summary>
        private static void Send(NetworkManager nm, string name, ulong clientId, byte[] payload)
        {
            // The buffer has room for the int32 length plus the payload, and is disposed when the
            // using ends. ReliableSequenced delivers in order and resends on loss.
            using (var writer = new FastBufferWriter(payload.Length + sizeof(int), Allocator.Temp))
            {
                writer.WriteValueSafe(payload.Length);
                writer.WriteBytesSafe(payload);
                nm.CustomMessagingManager.SendNamedMessage(name, clientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }
    }

    /// <summary>
    /// Host only: while a long or short day runs here and a connected player
    /// doesn't have TimeDilation 1.1+, resend the dilated game clock through
    /// SyncTimeClientRpc every Interval seconds so theirs keeps up. The host's
    /// own timeUntilDeadline is kept as it was around each resend.
    /// </summary>
    internal static class ClockAssist
    {
        /// <summary>Seconds between keep-alive resends to players without the
        /// mod while this PC hosts a long or short day.</summary>
        internal const float Interval = 2f;

        private static float _next;
        private static bool _loggedToday;
        private static bool _failed;

        internal static void NewDay()
        {
            _loggedToday = false;
            // A value of 0 makes the first Tick of a day resend at once.
            _next = 0f;
        }

        internal static void Tick()
        {
            // Runs on every PC, but only a host with a dilated clock gets past the checks, since
            // AnyClientWithoutMod is false off the server.
            if (_failed || !Plugin.ResyncClock.Value || !Dilation.Dilated) return;
            var sor = StartOfRound.Instance;
            var tod = TimeOfDay.Instance;
            // Only while the day's clock is running on the moon.
            if (sor == null || tod == null || sor.inShipPhase || !tod.currentDayTimeStarted) return;
            if (!Net.AnyClientWithoutMod()) return;

            // Resend the clock periodically while a player without
            // TimeDilation 1.1+ is connected; a failure turns this off until
            // restart.
            float now = Time.realtimeSinceStartup;
            // Real time, so the 2 s gap holds whatever the game's time scale is.
            if (now < _next) return;
            _next = now + Interval;
            // The RPC gets timeUntilDeadline cut to whole seconds. Restoring keep in finally
            // leaves the host's value as it was, fraction included, whatever the call does
            // locally.
            float keep = tod.timeUntilDeadline;
            try
            {
                tod.SyncTimeClientRpc(tod.globalTime, (int)tod.timeUntilDeadline);
            }
            catch (Exception ex)
            {
                // Stays off for the rest of the run, since NewDay does not clear it.
                _failed = true;
                Plugin.Log.LogWarning($"TimeDilation: couldn't resend the clock (turned off until restart): {ex.Message}");
            }
            finally
            {
                tod.timeUntilDeadline = keep;
            }
            if (!_loggedToday)
            {
                _loggedToday = true;
                Plugin.Log.LogInfo($"TimeDilation: a player without TimeDilation 1.1+ is connected; resending the clock every {Interval:0} s today so theirs keeps up");
            }
        }
    }
}
