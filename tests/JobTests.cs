/*
 * Exercises the plug-in end to end through the Play harness: each test loads it, sets odds or
 * settings, lands on a seed and level, advances frames, and delivers or inspects messages on fake
 * host and client connections. Assertions read the shared static state that the plug-in leaves
 * behind: DilationState, the game clock's speed multiplier, the chat lines, sent messages and log
 * counts. Because that state is static and outlives a test, each test starts from Play.Reset, and
 * some tests call it again midway to start a fresh session.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Unity.Netcode;
using Xunit;

namespace TimeDilation.Tests
{
    /// <summary>One test a job of ../shared/JOBS.md, each from the plug-in's load on.</summary>
    public class JobTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this constructor resets the static
        /// plug-in state before each one.
        /// </summary>
        public JobTests() => Play.Reset();

        [Fact]
        public void Load_BindsTheTenSettings_PatchesTheThreeHooks_AndRunsRunnerEachFrame()
        {
            // The load line shows the defaults this test relies on: a 15% long-day chance with a
            // 10–60% range, and a 5% short-day chance with a 10–30% range.
            Assert.Contains("TimeDilation 1.1.0 loaded (host-driven). Long day 15% (10–60% longer), short day 5% (10–30% shorter)", Play.LoadLog);
            string file = File.ReadAllText(Play.ConfigPath);
            // Counts the lines in the config file that look like "Name = value", one for each
            // bound setting.
            Assert.Equal(10, Regex.Matches(file, @"^\w+ = ", RegexOptions.Multiline).Count);
            Assert.Contains("LongDayMaxPercent = 60", file);
            // Each of the three game methods must carry exactly one prefix, owned by the plug-in's
            // Harmony id.
            foreach (var hook in new[] { AccessTools.Method(typeof(RoundManager), "GenerateNewFloor"),
                AccessTools.Method(typeof(StartOfRound), "EndOfGame"), AccessTools.Method(typeof(StartOfRound), "OnDestroy") })
                Assert.Equal(Plugin.Guid, Assert.Single(Harmony.GetPatchInfo(hook).Prefixes).owner);

            // Runner's frame registers the handlers and says hello once connected.
            var client = Play.Client();
            // A third of a second is enough for the first runner tick to register the handlers and
            // send the hello to the server, whose client id is 0.
            Play.Frames(0.3f);
            Assert.Single(client.Sent, m => m.Name == Net.HelloMsg && m.ClientId == 0);
        }

        [Fact]
        public void HostRollsTheDay_OnlineOrNot_SameLandingSameDay()
        {
            // Long chance 100 and short chance 0 force a long day. LongRange(25) pins the percent,
            // so the speed is fixed: 1 / 1.25 = 0.8.
            Play.Odds(100, 0);
            Play.LongRange(25);
            Play.Land(7, 5);
            Assert.Equal(0.8f, TimeOfDay.Instance.globalTimeSpeedMultiplier);
            Assert.Equal((1, 25, 0.8f, "56 Vow"), (DilationState.Kind, DilationState.DayPercent, DilationState.Speed, DilationState.Planet));
            Assert.NotNull(DilationState.Lore);
            Assert.Contains("Long day on 56 Vow: 25% longer", Play.Log);
            string lore = DilationState.Lore;

            // Going online with one client and landing on the same seed and level must roll the
            // same lore, so the roll depends only on the landing.
            Play.Host(1);
            Play.Land(7, 5);
            Assert.Equal(lore, DilationState.Lore);

            // Short chance 100 with the range pinned at 20 gives a speed of 1 / (1 − 0.20) = 1.25.
            Play.Odds(0, 100);
            Plugin.FastMin.Value = Plugin.FastMax.Value = 20;
            Play.Land(7, 5);
            Assert.Equal(1.25f, TimeOfDay.Instance.globalTimeSpeedMultiplier);
            Assert.Equal((2, 20), (DilationState.Kind, DilationState.DayPercent));
            Assert.Contains("Short day on 56 Vow: 20% shorter", Play.Log);
        }

        [Fact]
        public void CompanyExcludedClocklessAndDisabled_KeepANormalDay_ThatClientsStillHear()
        {
            Play.Odds(100, 0);
            // The blank entry between the commas must not match every planet. "56 Vow" is excluded
            // by "Vow" while "Vowel" is not, so an entry is not matched as a bare prefix of the
            // name.
            Plugin.Excluded.Value = "March, , Vow";
            var host = Play.Host(1);
            // Even a normal day is sent to client 1 as an active message of kind 0, so clients
            // learn the host ruled on it.
            void Normal()
            {
                Assert.Equal(1f, TimeOfDay.Instance.globalTimeSpeedMultiplier);
                Assert.Equal(0, DilationState.Kind);
                var sent = Play.DaysSent(host, 1).Last();
                Assert.True(sent.Active);
                Assert.Equal(0, sent.Kind);
            }
            Play.Land(1, 3, "Level Three"); Normal();
            Play.Land(1, 9, "Depot", scene: "CompanyBuilding"); Normal();
            Play.Land(1, 5, "56 Vow"); Normal();
            Play.Land(1, 6, "Clockless", planetHasTime: false); Normal();
            // "Vowel" is the one landing here that dilates. It proves the odds still work before
            // the plug-in is disabled.
            Play.Land(1, 7, "Vowel");
            Assert.Equal(1, DilationState.Kind);
            Plugin.Enabled.Value = false;
            Play.Land(1, 7, "Vowel"); Normal();
        }

        [Fact]
        public void HostSharesTheDay_OnLandingAndOnEveryValidHello()
        {
            Play.Odds(100, 0);
            var host = Play.Host(1, 2);
            Play.Land(7, 5);
            // Landing sends one day message to each connected client, in client order, and nothing
            // else.
            Assert.Equal(new ulong[] { 1, 2 }, host.Sent.Select(m => m.ClientId));
            Assert.All(host.Sent, m => Assert.Equal(Net.DayMsg, m.Name));
            Assert.Equal(DayKind.Long, Play.DaysSent(host, 2)[0].Kind);

            // Each valid hello gets the day resent, so two hellos bring client 1 to three
            // messages. The version is logged only once.
            host.Deliver(Net.HelloMsg, 1, Play.Hello("1.2.0"));
            host.Deliver(Net.HelloMsg, 1, Play.Hello("1.2.0"));
            Assert.Equal(3, Play.DaysSent(host, 1).Count);
            Assert.Equal(1, Play.Count("client 1 has TimeDilation 1.2.0"));

            int sent = host.Sent.Count;
            // None of these four hellos is answered: one comes from the host's own id, one has an
            // empty envelope, one is cut to six bytes, and the last arrives while this machine is
            // no longer the server.
            host.Deliver(Net.HelloMsg, 0, Play.Hello());
            host.Deliver(Net.HelloMsg, 2, Play.Envelope(new byte[0]));
            host.Deliver(Net.HelloMsg, 2, Play.Hello().Take(6).ToArray());
            NetworkManager.Singleton.IsServer = false;
            host.Deliver(Net.HelloMsg, 2, Play.Hello());
            Assert.Equal(sent, host.Sent.Count);
        }

        [Fact]
        public void ClientAdoptsTheHostsDay_EarlyLateRepeatedOrMalformed()
        {
            Play.Odds(100, 0);
            var client = Play.Client();
            Play.Frames(0.3f);
            // Before the level loads: kept, then applied when it does.
            client.Deliver(Net.DayMsg, 0, Play.Day(7, 5, DayKind.Long, 25, 0.8f, "Slow here."));
            Play.Land(7, 5);
            Assert.Equal((1, 25, 0.8f, "Slow here."), (DilationState.Kind, DilationState.DayPercent, DilationState.Speed, DilationState.Lore));
            Assert.Equal(0.8f, TimeOfDay.Instance.globalTimeSpeedMultiplier);

            // A repeat of the current day and a day for another landing must leave the running
            // clock at 0.8.
            client.Deliver(Net.DayMsg, 0, Play.Day(7, 5, DayKind.Long, 25, 0.8f, "Slow here."));
            client.Deliver(Net.DayMsg, 0, Play.Day(7, 6, DayKind.Short, 20, 1.25f));
            Assert.Equal(0.8f, TimeOfDay.Instance.globalTimeSpeedMultiplier);

            // The next landing takes the host's waiting day. A client never rolls its own, nor
            // takes one from another client.
            Play.Land(7, 6);
            Assert.Equal(1.25f, TimeOfDay.Instance.globalTimeSpeedMultiplier);
            Play.Land(7, 7);
            // The sender id 1 is not the host, so this message is ignored and the landing stays
            // normal.
            client.Deliver(Net.DayMsg, 1, Play.Day(7, 7, DayKind.Long, 25, 0.8f));
            Assert.Equal(0, DilationState.Kind);

            // These carry a zero percent, a NaN speed, a 2000-byte envelope and kind 5. The test
            // expects three of them to be logged as malformed.
            client.Deliver(Net.DayMsg, 0, Play.Day(7, 7, DayKind.Long, 0, 0.8f));
            client.Deliver(Net.DayMsg, 0, Play.Day(7, 7, DayKind.Short, 20, float.NaN));
            client.Deliver(Net.DayMsg, 0, Play.Envelope(new byte[2000]));
            client.Deliver(Net.DayMsg, 0, Play.Day(7, 7, 5, 20, 1.25f));
            Assert.Equal(3, Play.Count("dropped a malformed day message"));
            var otherProtocol = Play.Day(7, 7, DayKind.Long, 25, 0.8f);
            // Index 4 is where this test expects the protocol byte in Play.Day's output. Raising
            // it past Wire.Protocol must be refused with a single version warning, even though the
            // message is delivered twice.
            otherProtocol[4] = Wire.Protocol + 1;
            client.Deliver(Net.DayMsg, 0, otherProtocol);
            client.Deliver(Net.DayMsg, 0, otherProtocol);
            Assert.Equal(1, Play.Count("the host runs a different TimeDilation version"));
            Assert.Equal(1f, TimeOfDay.Instance.globalTimeSpeedMultiplier);
        }

        [Fact]
        public void ClientAsks_OnConnectingThenThreeTimes_NoneOnceApplied_AndOnALateJoin()
        {
            var client = Play.Client();
            Play.Land(3, 4);
            // Twenty seconds with no answer gives four hellos: one on connecting and three
            // repeats.
            Play.Frames(20f);
            Assert.Equal(4, client.Sent.Count(m => m.Name == Net.HelloMsg));

            Play.Reset();
            client = Play.Client();
            Play.Land(3, 4);
            // An answer, even a normal day, stops the repeats, so only the first hello is ever
            // sent.
            client.Deliver(Net.DayMsg, 0, Play.Day(3, 4, DayKind.Normal, 0, 1f));
            Play.Frames(20f);
            Assert.Single(client.Sent);

            // Joined while the landing's day runs: that day opens and the host is asked.
            Play.Reset();
            client = Play.Client();
            // Round places the client mid-landing without a landing event. The runner must notice
            // this, open that day and ask the host.
            Play.Round(3, 4, "56 Vow");
            Play.Frames(0.3f);
            Assert.Equal(1, Play.Count("joined during a landing"));
            client.Deliver(Net.DayMsg, 0, Play.Day(3, 4, DayKind.Long, 25, 0.8f));
            Assert.Equal(0.8f, TimeOfDay.Instance.globalTimeSpeedMultiplier);
            // The day this PC just closed doesn't open again.
            StartOfRound.Instance.OnDestroy();
            Play.Frames(1f);
            Assert.Equal(1, Play.Count("joined during a landing"));
        }

        [Fact]
        public void ClientExplainsANormalDay_SilentHostOnce_NoDayOncePerLanding()
        {
            Play.Client();
            Play.Land(1, 2);
            // Nothing is logged at 9.8 s. After 19.8 s the host counts as silent, and the message
            // is logged only once.
            Play.Frames(9.8f);
            Assert.Equal(0, Play.Count("no day info from the host"));
            Play.Frames(10f);
            Assert.Equal(1, Play.Count("no day info from the host"));

            Play.Reset();
            var client = Play.Client();
            Play.Land(1, 3);
            // The host did answer, but for level 4 while this landing is level 3. The result is
            // the "didn't send" message, logged between 15.8 s and 20.8 s, never the silent-host
            // one.
            client.Deliver(Net.DayMsg, 0, Play.Day(1, 4, DayKind.Long, 25, 0.8f));
            Play.Frames(15.8f);
            Assert.Equal(0, Play.Count("didn't send the day"));
            Play.Frames(5f);
            Assert.Equal(1, Play.Count("didn't send the day for this landing (seed 1, level 3)"));
            Play.Land(1, 5);
            Play.Frames(20f);
            Assert.Equal(1, Play.Count("didn't send the day for this landing (seed 1, level 5)"));
            Assert.Equal(0, Play.Count("no day info from the host"));
            Assert.Equal(1f, TimeOfDay.Instance.globalTimeSpeedMultiplier);
        }

        [Fact]
        public void ChatRevealsALongOrShortDay_ThreeSecondsAfterLanding_OnlyThen()
        {
            Play.Odds(100, 0);
            Play.LongRange(25);
            Play.Land(7, 5);
            // The reveal waits three seconds after landing, so at 2.8 s the chat is still empty.
            Play.Frames(2.8f);
            Assert.Empty(HUDManager.Instance.Chat);
            Play.Frames(5f);
            Assert.Equal($"<color=#8fd3ff>{DilationState.Lore} The day is about 25% longer.</color>", Assert.Single(HUDManager.Instance.Chat));

            Play.Odds(0, 100);
            Play.Land(7, 5);
            Play.Frames(4f);
            Assert.EndsWith("% shorter.</color>", Assert.Single(HUDManager.Instance.Chat));

            Play.Land(7, 5);
            Play.Frames(1f);
            // Returning to the ship phase before the three seconds are up cancels that landing's
            // reveal.
            StartOfRound.Instance.inShipPhase = true;
            Play.Frames(4f);
            Assert.Empty(HUDManager.Instance.Chat);

            Plugin.ShowInGame.Value = false;
            Play.Land(7, 5);
            Play.Frames(4f);
            Assert.Empty(HUDManager.Instance.Chat);

            Plugin.ShowInGame.Value = true;
            // With both chances at 0 the day is normal, and a normal day posts no chat line.
            Play.Odds(0, 0);
            Play.Land(7, 6);
            Play.Frames(4f);
            Assert.Empty(HUDManager.Instance.Chat);
        }

        [Fact]
        public void DayEnd_PutsTheClockBack_ClearsTheDay_AndClosesTheClientsDay()
        {
            Play.Odds(100, 0);
            Play.Host(1);
            Play.Land(7, 5);
            // EndOfGame restores speed 1 on the clock, empties every DilationState field and
            // deactivates the host's shared day.
            StartOfRound.Instance.EndOfGame();
            Assert.Equal(1f, TimeOfDay.Instance.globalTimeSpeedMultiplier);
            Assert.Equal((0, 0, 1f, null, null), (DilationState.Kind, DilationState.DayPercent, DilationState.Speed, DilationState.Lore, DilationState.Planet));
            Assert.False(Dilation.HostDay.Active);

            Play.Land(7, 5);
            // OnDestroy also restores the clock, in case a landing ends without EndOfGame.
            StartOfRound.Instance.OnDestroy();
            Assert.Equal(1f, TimeOfDay.Instance.globalTimeSpeedMultiplier);

            // The host's message for a client's day that has ended no longer applies.
            var client = Play.Client();
            Play.Land(7, 5);
            StartOfRound.Instance.EndOfGame();
            // The client's day was closed by EndOfGame, so a host message for that landing arrives
            // too late and is dropped.
            client.Deliver(Net.DayMsg, 0, Play.Day(7, 5, DayKind.Long, 25, 0.8f));
            Assert.Equal(1f, TimeOfDay.Instance.globalTimeSpeedMultiplier);
        }

        [Fact]
        public void ClockResync_EveryTwoSeconds_WhileAPlayerHasNoPlugIn()
        {
            Play.Odds(100, 0);
            var host = Play.Host(1, 2);
            Play.Land(7, 5);
            // Only client 2 has said hello, so client 1 counts as lacking the plug-in. The first
            // resync arrives within 0.3 s.
            host.Deliver(Net.HelloMsg, 2, Play.Hello());
            Play.Frames(0.3f);
            Assert.Equal(1, TimeOfDay.Instance.SyncCalls);
            Assert.Equal((50f, 1000.75f), (TimeOfDay.Instance.globalTime, TimeOfDay.Instance.timeUntilDeadline));
            // After 5 s the count is 3, one call about every two seconds. The warning is logged
            // only once.
            Play.Frames(4.7f);
            Assert.Equal(3, TimeOfDay.Instance.SyncCalls);
            Assert.Equal(1, Play.Count("a player without TimeDilation 1.1+ is connected"));
            // Once client 1's hello arrives, every player has the plug-in and the resyncs stop.
            host.Deliver(Net.HelloMsg, 1, Play.Hello());
            Play.Frames(4f);
            Assert.Equal(3, TimeOfDay.Instance.SyncCalls);

            // None on a normal day, nor with the setting off.
            Play.Host(1);
            Play.Odds(0, 0);
            Play.Land(7, 5);
            Play.Frames(3f);
            Assert.Equal(0, TimeOfDay.Instance.SyncCalls);
            Play.Odds(100, 0);
            Plugin.ResyncClock.Value = false;
            Play.Land(7, 6);
            Play.Frames(3f);
            Assert.Equal(0, TimeOfDay.Instance.SyncCalls);

            // A failing call turns the resync off until restart.
            Plugin.ResyncClock.Value = true;
            var harmony = new Harmony("tests.failing-rpc");
            var rpc = AccessTools.Method(typeof(TimeOfDay), "SyncTimeClientRpc");
            // The prefix throws on every SyncTimeClientRpc call, so the first resync fails.
            harmony.Patch(rpc, prefix: new HarmonyMethod(typeof(JobTests), nameof(Fail)));
            Play.Land(7, 7);
            Play.Frames(1f);
            harmony.Unpatch(rpc, HarmonyPatchType.Prefix, harmony.Id);
            // The failure sticks after the patch is removed: later dilated landings still make no
            // sync calls.
            Play.Land(7, 8);
            Play.Frames(3f);
            Play.Restart();
            Assert.Equal(1, Play.Count("couldn't resend the clock (turned off until restart)"));
            Assert.Equal(0, TimeOfDay.Instance.SyncCalls);
        }

        /// <summary>
        /// The prefix's bool return fits Harmony's prefix form, but it never returns: it throws to
        /// make the patched RPC fail.
        /// </summary>
        private static bool Fail() => throw new System.InvalidOperationException("RPC failed");
    }
}
