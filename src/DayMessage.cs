/*
 * Holds the day the host agreed for a landing and its binary form for sending between players.
 * EncodeDay writes a protocol byte, fixed-width fields and a length-prefixed lore string.
 * TryDecodeDay reads the same fields back in the same order, then passes the result through Valid
 * so that kind, percentage and speed must agree. A separate hello message carries only the
 * protocol byte and a mod version string. DayKey pairs seed and level so days can be compared.
 */
using System;
using System.IO;

namespace TimeDilation
{
    // ---------------------------------------------------------------------
    // One day, as the host knows it
    // ---------------------------------------------------------------------

    /// <summary>Identifies one landing by its map seed and level.</summary>
    internal struct DayKey : IEquatable<DayKey>
    {
        public readonly int Seed;
        public readonly int LevelId;

        public DayKey(int seed, int levelId)
        {
            Seed = seed;
            LevelId = levelId;
        }

        public bool Equals(DayKey o) => Seed == o.Seed && LevelId == o.LevelId;

        public override bool Equals(object o) => o is DayKey k && Equals(k);

        public override int GetHashCode() => Seed * 397 ^ LevelId;

        public override string ToString() => "seed " + Seed + ", level " + LevelId;
    }

    /// <summary>The day the host agreed for the current run.</summary>
    internal sealed class DayMessage
    {
        /// <summary>Whether the host is running the mod at all.</summary>
        public bool Active;

        public int Seed;
        public int LevelId;

        /// <summary>True once the host has a landing to answer for.</summary>
        public bool HasPlanet;

        public int Kind;        // DayKind
        public int DayPercent;  // how much slower or faster the day is
        public float Speed = 1f; // the time scale the host chose
        public string Lore;

        /// <summary>
        /// Built fresh from the current Seed and LevelId on each read, so it follows later changes
        /// to either field.
        /// </summary>
        public DayKey Key => new DayKey(Seed, LevelId);

        /// <summary>
        /// Shallow copy of every field, with the Lore string shared.
        /// </summary>
        public DayMessage Clone() => (DayMessage)MemberwiseClone();
    }

    // ---------------------------------------------------------------------
    // Wire format
    // ---------------------------------------------------------------------

    /// <summary>
    /// How day information is laid out on the wire.
    /// <para>
    /// Every message starts with a protocol byte. A reader that does not recognise it
    /// refuses the message.
    /// </para>
    /// </summary>
    internal static class Wire
    {
        /// <summary>Bump whenever the layout changes in a way an older mod would misread.</summary>
        internal const byte Protocol = 1;

        /// <summary>
        /// Cap in characters, applied both when encoding and again after decoding.
        /// </summary>
        internal const int MaxLore = 300;

        /// <summary>Everything this mod sends is tiny. Decline anything bigger before allocating for it.</summary>
        internal const int MaxBlob = 1024;

        // ----- day -----

        internal static byte[] EncodeDay(DayMessage m)
        {
            using (MemoryStream ms = new MemoryStream(64))
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                // Field order and widths here are the wire layout; TryDecodeDay must read exactly
                // this sequence, or every later field shifts.
                w.Write(Protocol);
                w.Write(m.Active);
                w.Write(m.Seed);
                w.Write(m.LevelId);
                w.Write(m.HasPlanet);
                w.Write((byte)m.Kind);
                w.Write((short)m.DayPercent);
                w.Write(m.Speed);

                // Null lore is sent as an empty string, and longer lore is cut to MaxLore, which
                // keeps the message under MaxBlob because 300 UTF-8 characters take at most 900
                // bytes.
                string lore = m.Lore ?? "";
                if (lore.Length > MaxLore) lore = lore.Substring(0, MaxLore);
                w.Write(lore);

                w.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Returns false with a short reason instead of throwing. Size and protocol are checked
        /// before any stream is built, so oversized or foreign messages cost no parsing.
        /// </summary>
        internal static bool TryDecodeDay(byte[] data, out DayMessage m, out string error)
        {
            m = null;
            error = null;
            if (data == null || data.Length < 1) { error = "empty"; return false; }
            if (data.Length > MaxBlob) { error = "too long"; return false; }
            if (data[0] != Protocol) { error = "protocol " + data[0]; return false; }

            try
            {
                using (MemoryStream ms = new MemoryStream(data, false))
                using (BinaryReader r = new BinaryReader(ms))
                {
                    r.ReadByte();
                    DayMessage d = new DayMessage();
                    d.Active = r.ReadBoolean();
                    d.Seed = r.ReadInt32();
                    d.LevelId = r.ReadInt32();
                    d.HasPlanet = r.ReadBoolean();
                    d.Kind = r.ReadByte();
                    d.DayPercent = r.ReadInt16();
                    d.Speed = r.ReadSingle();
                    string lore = r.ReadString();
                    // Empty lore comes back as null, undoing the empty string EncodeDay writes for
                    // null; over-long lore from another sender is cut to MaxLore.
                    d.Lore = lore.Length == 0 ? null : (lore.Length > MaxLore ? lore.Substring(0, MaxLore) : lore);

                    // A message that parses but has inconsistent fields is still rejected, and m
                    // stays null.
                    if (!Valid(d, out error)) return false;
                    m = d;
                    return true;
                }
            }
            catch (EndOfStreamException) { error = "truncated"; return false; }
            catch (Exception ex) { error = ex.GetType().Name; return false; }
        }

        /// <summary>
        /// Checks that speed and percentage match the kind. For example a long day of 100 percent
        /// has speed 1/(1+1) = 0.5, inside (0.3, 1); 200 percent gives about 0.333, still above the
        /// 0.3 floor.
        /// </summary>
        internal static bool Valid(DayMessage d, out string error)
        {
            error = null;
            if (float.IsNaN(d.Speed) || float.IsInfinity(d.Speed)) { error = "speed not finite"; return false; }

            switch (d.Kind)
            {
                case DayKind.Normal:
                    if (d.Speed != 1f || d.DayPercent != 0) { error = "normal day with a speed"; return false; }
                    return true;
                case DayKind.Long:
                    if (d.DayPercent < 1 || d.DayPercent > 200 || d.Speed <= 0.3f || d.Speed >= 1f) { error = "long day out of range"; return false; }
                    return true;
                case DayKind.Short:
                    // Percentage 80 gives 1/(1-0.8) = 5, and float rounding can land slightly
                    // above 5, so the upper bound has a small margin.
                    if (d.DayPercent < 1 || d.DayPercent > 80 || d.Speed <= 1f || d.Speed > 5.001f) { error = "short day out of range"; return false; }
                    return true;
            }
            error = "kind " + d.Kind;
            return false;
        }

        // ----- hello -----

        internal static byte[] EncodeHello(string modVersion)
        {
            using (MemoryStream ms = new MemoryStream(32))
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                w.Write(Protocol);
                w.Write(modVersion ?? "");
                w.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Fails only for null, empty or oversized data; an unknown protocol still returns true
        /// with that protocol reported, so the caller decides what to do with a mismatch.
        /// </summary>
        internal static bool TryDecodeHello(byte[] data, out int protocol, out string modVersion)
        {
            protocol = 0;
            modVersion = "";
            if (data == null || data.Length < 1 || data.Length > MaxBlob) return false;
            protocol = data[0];
            try
            {
                using (MemoryStream ms = new MemoryStream(data, false))
                using (BinaryReader r = new BinaryReader(ms))
                {
                    r.ReadByte();
                    modVersion = r.ReadString();
                    // Version strings are limited to 32 characters; an unreadable string yields
                    // "?" rather than failing the hello.
                    if (modVersion.Length > 32) modVersion = modVersion.Substring(0, 32);
                }
            }
            catch { modVersion = "?"; }
            return true;
        }
    }
}
