/*
 * Checks the pieces the jobs are built on. RollMath turns a seed and level into a day kind and
 * percent. Wire encodes, decodes and validates day and hello messages. ClientDay tracks one
 * client's open landing, its pending host message and its request timing. Dilation scales one
 * clock and undoes that scaling. The Runner limits its errors. Most checks call these directly
 * with chosen inputs, and the speed rule runs through all of them: a long day of p percent runs at
 * 1 / (1 + p/100) and a short day at 1 / (1 − p/100).
 */
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace TimeDilation.Tests
{
    /// <summary>The rules that the jobs rest on.</summary>
    public class RuleTests
    {
        public RuleTests() => Play.Reset();

        /// <summary>
        /// Maps the long and short names used in these tests onto the Slow and Fast fields of
        /// RollConfig.
        /// </summary>
        private static RollConfig Config(int longChance, int shortChance, int longMin = 10, int longMax = 35, int shortMin = 10, int shortMax = 30)
            => new RollConfig { SlowChance = longChance, FastChance = shortChance, SlowMin = longMin, SlowMax = longMax, FastMin = shortMin, FastMax = shortMax };

        /// <summary>
        /// Every roll here uses level 5 and the same trailing arguments, so only the seed and the
        /// config vary.
        /// </summary>
        private static RollResult Roll(int seed, RollConfig c) => RollMath.Roll(seed, 5, c, 3, 2);

        [Fact]
        public void RollMath_SameLandingSameRoll_OtherLevelOtherSeed_NoOverflowCheck()
        {
            var c = Config(50, 20);
            Assert.Equal(Roll(42, c), Roll(42, c));
            Assert.NotEqual(RollMath.Seed(42, 5), RollMath.Seed(42, 6));
            // The largest seed and level must not throw, so the seed mixing does not overflow.
            RollMath.Seed(int.MaxValue, int.MaxValue);
        }

        [Fact]
        public void RollMath_ClampsPercentsAndOrdersReversedRanges()
        {
            // A short range of 95–90 is put in order and clamped to 80%, giving a speed of 1 / (1
            // − 0.8) = 5.
            var tooShort = Roll(1, Config(0, 100, shortMin: 95, shortMax: 90));
            Assert.Equal((DayKind.Short, 80), (tooShort.Kind, tooShort.DayPercent));
            Assert.Equal(5f, tooShort.Speed, 0.001f);
            // The long percent is clamped to 200, the largest value Wire.Valid accepts.
            var tooLong = Roll(1, Config(100, 0, longMin: 250, longMax: 300));
            Assert.Equal((DayKind.Long, 200), (tooLong.Kind, tooLong.DayPercent));
            Assert.All(Enumerable.Range(0, 50), s => Assert.Equal(Roll(s, Config(0, 100, shortMin: 10, shortMax: 30)), Roll(s, Config(0, 100, shortMin: 30, shortMax: 10))));
        }

        [Fact]
        public void RollMath_ShortComesFirst_LongGetsWhatShortLeaves()
        {
            var seeds = Enumerable.Range(0, 300);
            Assert.All(seeds, s => Assert.Equal(DayKind.Short, Roll(s, Config(100, 100)).Kind));
            Assert.All(seeds, s => Assert.Equal(DayKind.Long, Roll(s, Config(100, 0)).Kind));
            Assert.All(seeds, s => Assert.Equal(DayKind.Normal, Roll(s, Config(0, 0)).Kind));
            // Short is taken first at 70%, and long gets the 30% that remains, not its own 50%.
            // Together they cover every roll, so no normal day appears, and about 90 of 300 rolls
            // are long; the range 60–120 allows for variation.
            var mixed = seeds.Select(s => Roll(s, Config(50, 70)).Kind).ToList();
            Assert.DoesNotContain(DayKind.Normal, mixed);
            Assert.InRange(mixed.Count(k => k == DayKind.Long), 60, 120);
        }

        /// <summary>
        /// Builds a day for seed −3 and level 12. The negative seed checks that the seed survives
        /// encoding with its sign.
        /// </summary>
        private static DayMessage Day(int kind, int percent, float speed, string lore = "Lore.")
            => Play.Message(-3, 12, kind, percent, speed, lore);

        /// <summary>
        /// Returns null for a valid message, or else the reason Wire.Valid gives.
        /// </summary>
        private static string Error(DayMessage d) => Wire.Valid(d, out string error) ? null : error;

        [Fact]
        public void Wire_RoundTripsADay_EmptyLoreAsNull_LongLoreCut()
        {
            // The non-ASCII character checks that the lore round-trips as text without losing
            // characters.
            Assert.True(Wire.TryDecodeDay(Wire.EncodeDay(Day(DayKind.Short, 20, 1.25f, "Fast ✓.")), out var d, out _));
            Assert.Equal((true, -3, 12, true, 2, 20, 1.25f, "Fast ✓."), (d.Active, d.Seed, d.LevelId, d.HasPlanet, d.Kind, d.DayPercent, d.Speed, d.Lore));
            // A default message decodes as inactive, kind 0, with null lore, so an empty lore
            // comes back as null.
            Wire.TryDecodeDay(Wire.EncodeDay(new DayMessage()), out d, out _);
            Assert.Equal((false, 0, null), (d.Active, d.Kind, d.Lore));
            Wire.TryDecodeDay(Wire.EncodeDay(Day(DayKind.Long, 25, 0.8f, new string('x', 400))), out d, out _);
            Assert.Equal(Wire.MaxLore, d.Lore.Length);
        }

        [Fact]
        public void Wire_ValidKeepsEachKindInItsRange_AndRefusesNaN()
        {
            Assert.Null(Error(Day(DayKind.Normal, 0, 1f)));
            Assert.Equal("normal day with a speed", Error(Day(DayKind.Normal, 0, 0.9f)));
            // 200% with a speed of 1/3 is the long limit. A long day of 20% with a speed of 1
            // fails because a long day must actually slow the clock.
            Assert.Null(Error(Day(DayKind.Long, 200, 1f / 3f)));
            Assert.Equal("long day out of range", Error(Day(DayKind.Long, 201, 0.5f)));
            Assert.Equal("long day out of range", Error(Day(DayKind.Long, 20, 1f)));
            // 80% at a speed of 5 is the short limit, and 5.1 is refused. A short day of 0% with a
            // speed of 1.2 fails the same range check.
            Assert.Null(Error(Day(DayKind.Short, 80, 5f)));
            Assert.Equal("short day out of range", Error(Day(DayKind.Short, 80, 5.1f)));
            Assert.Equal("short day out of range", Error(Day(DayKind.Short, 0, 1.2f)));
            Assert.Equal("speed not finite", Error(Day(DayKind.Long, 20, float.NaN)));
            Assert.Equal("kind 3", Error(Day(3, 20, 1.2f)));
        }

        [Fact]
        public void Wire_RefusesTruncatedTooLongEmptyAndOtherProtocolDays()
        {
            byte[] day = Wire.EncodeDay(Day(DayKind.Long, 25, 0.8f));
            Assert.False(Wire.TryDecodeDay(day.Take(10).ToArray(), out _, out string error));
            Assert.Equal("truncated", error);
            // Appending MaxBlob bytes pushes any day past the size limit.
            Wire.TryDecodeDay(day.Concat(new byte[Wire.MaxBlob]).ToArray(), out _, out error);
            Assert.Equal("too long", error);
            Wire.TryDecodeDay(new byte[0], out _, out error);
            Assert.Equal("empty", error);
            // The first byte holds the protocol, so writing 7 there makes the error name it.
            day[0] = 7;
            Wire.TryDecodeDay(day, out _, out error);
            Assert.Equal("protocol 7", error);
        }

        [Fact]
        public void Wire_HelloCarriesProtocolAndVersion_CutOrUnknownWhenOdd()
        {
            Assert.True(Wire.TryDecodeHello(Wire.EncodeHello("1.1.0"), out int protocol, out string version));
            Assert.Equal((Wire.Protocol, "1.1.0"), ((byte)protocol, version));
            // A 50-character version is cut to 32 characters.
            Wire.TryDecodeHello(Wire.EncodeHello(new string('9', 50)), out _, out version);
            Assert.Equal(32, version.Length);
            // A length byte of 200 with nothing after it still decodes, with the version set to
            // "?". Only an empty hello fails.
            Assert.True(Wire.TryDecodeHello(new byte[] { 1, 200 }, out _, out version));
            Assert.Equal("?", version);
            Assert.False(Wire.TryDecodeHello(new byte[0], out _, out _));
        }

        [Fact]
        public void ClientDay_SameLandingIsNotRedone_ClosedLandingIsNotReopenedLate()
        {
            var day = new ClientDay();
            var key = new DayKey(1, 2);
            Assert.True(day.ShouldOpenLate(key));
            Assert.True(day.OpenDay(key, 0f));
            day.Requests = 2;
            // Opening the same landing again returns false and keeps its request count and open
            // time.
            Assert.False(day.OpenDay(key, 5f));
            Assert.Equal((2, 0f), (day.Requests, day.OpenedAt));
            // While a day is open, a late join for another landing is refused. After closing, the
            // closed key stays refused and other keys are allowed again.
            Assert.False(day.ShouldOpenLate(new DayKey(1, 3)));
            day.CloseDay();
            Assert.False(day.ShouldOpenLate(key));
            Assert.True(day.ShouldOpenLate(new DayKey(1, 3)));
        }

        [Fact]
        public void ClientDay_ReceiveKeepsOtherLandings_ReadyOnlyForTheOpenOne_TakeOnce()
        {
            var day = new ClientDay();
            // An inactive message is not ready for use, but it still records that the host
            // answered.
            Assert.False(day.Receive(new DayMessage()));
            Assert.True(day.HostAnswered);
            var message = Day(DayKind.Long, 25, 0.8f);
            // A message for a landing that isn't open is kept, not refused. It becomes ready only
            // once OpenDay opens its key.
            Assert.False(day.Receive(message));
            Assert.Null(day.Take());
            day.OpenDay(message.Key, 0f);
            Assert.True(day.Ready());
            Assert.Same(message, day.Take());
            Assert.Null(day.Take());
            // A clone of a day that was already taken is not accepted, and Pending keeps the
            // original instance.
            Assert.False(day.Receive(message.Clone()));
            Assert.Same(message, day.Pending);
        }

        [Fact]
        public void ClientDay_AsksThreeTimesFourSecondsApart_HostSilentAfterTen()
        {
            var day = new ClientDay();
            // With the day opened at 100 s, requests are due at 104, 108 and 112. None is due
            // before each of these, and none after the third, even at 200 s.
            day.OpenDay(new DayKey(1, 2), 100f);
            Assert.False(day.ShouldRequest(103.9f));
            for (int ask = 1; ask <= 3; ask++)
            {
                Assert.False(day.ShouldRequest(100f + 4f * ask - 0.1f));
                Assert.True(day.ShouldRequest(100f + 4f * ask));
                day.Requests++;
            }
            Assert.False(day.ShouldRequest(200f));
            // The host counts as silent 10 s after opening, at 110 s, and never once it has
            // answered.
            Assert.False(day.HostSilent(109.9f));
            Assert.True(day.HostSilent(110f));
            day.HostAnswered = true;
            Assert.False(day.HostSilent(110f));
        }

        [Fact]
        public void Dilation_FactorsNeverStack_UndoOnlyOnTheClockItScaled()
        {
            Play.Odds(100, 0);
            Play.LongRange(25);
            Play.Land(7, 5);
            // Generating the floor a second time keeps 0.8 instead of scaling again to 0.64.
            new RoundManager().GenerateNewFloor();
            Assert.Equal(0.8f, TimeOfDay.Instance.globalTimeSpeedMultiplier);

            var scaled = TimeOfDay.Instance;
            // After the game's clock is replaced, the plug-in no longer counts as dilated.
            // EndOfGame leaves the old clock at 0.8 and the new one at 1, so undoing touches only
            // the clock that was scaled.
            TimeOfDay.Instance = new TimeOfDay();
            Assert.False(Dilation.Dilated);
            StartOfRound.Instance.EndOfGame();
            Assert.Equal((0.8f, 1f), (scaled.globalTimeSpeedMultiplier, TimeOfDay.Instance.globalTimeSpeedMultiplier));
        }

        [Fact]
        public void Runner_TicksFourTimesASecond_StopsAfterTenErrors_WhileTheRevealGoesOn()
        {
            Play.Odds(100, 0);
            Play.Host(1);
            Play.Land(7, 5);
            // With the ship not landed, the reveal is held back while the errors pile up.
            StartOfRound.Instance.shipHasLanded = false;
            var network = NetworkManager.Singleton;
            var clients = network.ConnectedClientsIds;
            // A Runner of the test's own, whose ticks alone meet a broken client list.
            var runner = new Runner();
            var update = typeof(Runner).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);
            void Frame(float seconds)
            {
                Engine.Frame(seconds);
                // The client list is null only during this runner's update, so only its ticks fail
                // and the plug-in's own runner is unaffected.
                network.ConnectedClientsIds = null;
                update.Invoke(runner, null);
                network.ConnectedClientsIds = clients;
            }
            // Frames that don't fall on the quarter seconds: 2 s hold 8 ticks.
            for (int i = 0; i < 66; i++) Frame(0.03f);
            // 66 frames of 0.03 s cover 1.98 s, and the test expects 8 ticks, each logging one
            // error.
            Assert.Equal(8, Play.Count("runner error"));
            // Three more seconds would hold 12 ticks, but logging stops at the tenth error, which
            // is marked 10/10.
            for (int i = 0; i < 30; i++) Frame(0.1f);
            Assert.Equal(1, Play.Count("runner error 10/10"));
            Assert.Equal(10, Play.Count("runner error"));

            StartOfRound.Instance.shipHasLanded = true;
            // Once the ship has landed, the 3.5 s frame shows the reveal still fires after the
            // runner has stopped on errors.
            update.Invoke(runner, null);
            Frame(3.5f);
            Assert.Single(HUDManager.Instance.Chat);
        }
    }
}
