using System;
using System.Globalization;

namespace WinFwView
{
    // conversions between UTC instants and local wall clock values, and the text forms they are stored in
    static class UtcTime
    {
        public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // a UTC value is kept as-is; an unspecified value is taken as local wall clock
        public static DateTime ToUtc(DateTime t)
        {
            if (t.Kind == DateTimeKind.Utc) return t;
            if (t.Ticks == 0 || t == DateTime.MaxValue) return DateTime.SpecifyKind(t, DateTimeKind.Utc);
            return (t.Kind == DateTimeKind.Local ? t : DateTime.SpecifyKind(t, DateTimeKind.Local)).ToUniversalTime();
        }

        public static DateTime ToLocal(DateTime t)
        {
            if (t.Kind != DateTimeKind.Utc) return t;
            return t.Ticks == 0 || t == DateTime.MaxValue ? DateTime.SpecifyKind(t, DateTimeKind.Local) : t.ToLocalTime();
        }

        // a stored wall clock value back to UTC; inside a repeated local hour firstPass picks the first pass through it
        // (the larger offset), otherwise the second
        public static DateTime WallToUtc(DateTime wall, bool firstPass)
        {
            // With Unspecified kind, the zone checks read the value as local wall clock instead of
            // converting it first.
            wall = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
            // Zero ticks and MaxValue are markers: they only get relabelled, never shifted by an
            // offset.
            if (wall.Ticks == 0 || wall == DateTime.MaxValue) return DateTime.SpecifyKind(wall, DateTimeKind.Utc);
            try
            {
                TimeZoneInfo tz = TimeZoneInfo.Local;
                if (tz.IsAmbiguousTime(wall))
                {
                    TimeSpan[] offs = tz.GetAmbiguousTimeOffsets(wall);
                    TimeSpan latest = offs[0], earliest = offs[0];
                    foreach (TimeSpan o in offs) { if (o > latest) latest = o; if (o < earliest) earliest = o; }
                    // UTC is wall minus offset, so the larger offset gives the earlier instant:
                    // 01:30 with offsets +01:00 and +00:00 gives 00:30Z on the first pass and
                    // 01:30Z on the second.
                    return DateTime.SpecifyKind(wall - (firstPass ? latest : earliest), DateTimeKind.Utc);
                }
            }
            catch { }
            return DateTime.SpecifyKind(wall, DateTimeKind.Local).ToUniversalTime();
        }

        // ISO 8601 in UTC with the Z
        public static string Iso(DateTime t) { return ToUtc(t).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", Inv); }

        // the database form, in UTC
        public static string Db(DateTime t) { return ToUtc(t).ToString("yyyy-MM-dd HH:mm:ss", Inv); }

        public static DateTime ParseUtc(string s)
        {
            DateTime dt;
            // Text without an offset is read as UTC; null, empty or unparsable text gives
            // MinValue.
            return !string.IsNullOrEmpty(s) && DateTime.TryParse(s.Trim(), Inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt)
                ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : DateTime.MinValue;
        }

        // a value carrying the "u" mark is UTC ticks, a bare number is local wall clock ticks
        public static DateTime FromStamp(string s)
        {
            s = (s ?? "").Trim(); bool u = s.StartsWith("u"); long ticks;
            if (!long.TryParse(u ? s.Substring(1) : s, NumberStyles.Integer, Inv, out ticks) || ticks <= 0 || ticks >= DateTime.MaxValue.Ticks) return DateTime.MinValue;
            // A bare number inside a repeated hour resolves to the second pass.
            return u ? new DateTime(ticks, DateTimeKind.Utc) : WallToUtc(new DateTime(ticks), false);
        }

        public static string Stamp(DateTime t) { return "u" + ToUtc(t).Ticks.ToString(Inv); }

        public static string DayLabel(DateTime t) { return ToLocal(t).ToString("yyyy-MM-dd", Inv); }
    }
}
