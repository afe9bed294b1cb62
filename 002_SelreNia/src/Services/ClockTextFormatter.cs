/*
 * Turns clock settings into display strings for four clock types, chosen by a type string: time of
 * day, a countdown from a fixed duration, a countdown to a target date-time, and a stopwatch.
 * Three entry points dispatch on that type. One reads a ClockElement, one gives a static preview
 * of a ModuleItem, and one advances a ModuleItem's running count through caller-owned one-element
 * arrays. All three build their output through SecondsToHms or FormatTimeOfDay.
 */
using System;
using System.Globalization;
using SelreNia.Models;
using SelreNia.Views;

namespace SelreNia.Services;

public static class ClockTextFormatter
{
    public static string FormatClockElementLive(ClockElement c)
    {
        // The CountdownValue branch does not clamp a negative remaining time here; SecondsToHms
        // turns it into zero. An unknown type string shows zero time.
        return c.ClockType switch
        {
            "Clock" => FormatTimeOfDay(DateTime.Now, c.ClockFormat, c.ShowHours, c.ZeroPadHours),
            "CountdownTarget" => FormatTargetCountdown(c.TargetDateTime, c.ShowHours, c.ZeroPadHours),
            "CountdownValue" => SecondsToHms(
                c.ClockRunState == "Stopped"
                    ? c.CountdownHours * 3600 + c.CountdownMinutes * 60 + c.CountdownSeconds
                    : c.CountdownHours * 3600 + c.CountdownMinutes * 60 + c.CountdownSeconds - (int)c.ElapsedSeconds(),
                c.ShowHours, c.ZeroPadHours),
            "Stopwatch" => SecondsToHms(c.ClockRunState == "Stopped" ? 0 : (int)c.ElapsedSeconds(), c.ShowHours, c.ZeroPadHours),
            _ => SecondsToHms(0, c.ShowHours, c.ZeroPadHours)
        };
    }

    public static string FormatClockText(ModuleItem item)
    {
        // This is a static preview with no elapsed time applied, so a value countdown shows its
        // full duration and a stopwatch shows zero.
        return item.ClockType switch
        {
            "Clock" => FormatTimeOfDay(DateTime.Now, item.ClockFormat, item.ShowHours, item.ZeroPadHours),
            "CountdownValue" => FormatHmsLeft(item.CountdownHours, item.CountdownMinutes, item.CountdownSeconds, item.ShowHours, item.ZeroPadHours),
            "CountdownTarget" => FormatTargetCountdown(item.TargetDateTime, item.ShowHours, item.ZeroPadHours),
            "Stopwatch" => FormatHmsLeft(0, 0, 0, item.ShowHours, item.ZeroPadHours),
            _ => "00:00:00"
        };
    }

    /// <summary>
    /// The one-element arrays act as counters that persist between calls, so the caller must keep
    /// passing the same arrays on every tick.
    /// </summary>
    public static string FormatClockTextLive(ModuleItem item, DateTime[] runStart, int[] pauseElapsed, int[] liveRemain, int[] livePassed)
    {
        if (item.ClockType == "Clock")
            return FormatTimeOfDay(DateTime.Now, item.ClockFormat, item.ShowHours, item.ZeroPadHours);

        if (item.ClockRunState == "Stopped")
        {
            if (item.ClockType == "CountdownValue")
                return FormatHmsLeft(item.CountdownHours, item.CountdownMinutes, item.CountdownSeconds, item.ShowHours, item.ZeroPadHours);
            if (item.ClockType == "CountdownTarget")
                return FormatTargetCountdown(item.TargetDateTime, item.ShowHours, item.ZeroPadHours);
            if (item.ClockType == "Stopwatch")
                return FormatHmsLeft(0, 0, 0, item.ShowHours, item.ZeroPadHours);
        }

        if (item.ClockRunState == "Paused")
        {
            // A negative stored value means no running call has recorded one yet, so the code
            // falls back to the configured countdown duration.
            if (item.ClockType == "CountdownValue" && liveRemain[0] >= 0)
                return SecondsToHms(liveRemain[0], item.ShowHours, item.ZeroPadHours);
            if (item.ClockType == "Stopwatch" && livePassed[0] >= 0)
                return SecondsToHms(livePassed[0], item.ShowHours, item.ZeroPadHours);
            if (item.ClockType == "CountdownTarget")
                return FormatTargetCountdown(item.TargetDateTime, item.ShowHours, item.ZeroPadHours);
            return FormatHmsLeft(item.CountdownHours, item.CountdownMinutes, item.CountdownSeconds, item.ShowHours, item.ZeroPadHours);
        }

        // Each running call adds one to the counter, so it tracks seconds only if the method is
        // called once per second. For a 90-second countdown, the 95th call gives -5, which is
        // clamped to 0.
        int passed = ++pauseElapsed[0];
        if (item.ClockType == "CountdownValue")
        {
            int baseSeconds = item.CountdownHours * 3600 + item.CountdownMinutes * 60 + item.CountdownSeconds;
            int remain = baseSeconds - passed;
            if (remain < 0) remain = 0;
            liveRemain[0] = remain;
            return SecondsToHms(remain, item.ShowHours, item.ZeroPadHours);
        }

        if (item.ClockType == "CountdownTarget")
            return FormatTargetCountdown(item.TargetDateTime, item.ShowHours, item.ZeroPadHours);

        if (item.ClockType == "Stopwatch")
        {
            // The count is stored so that a paused stopwatch keeps showing the value it reached.
            livePassed[0] = pauseElapsed[0];
            return SecondsToHms(pauseElapsed[0], item.ShowHours, item.ZeroPadHours);
        }

        return "00:00:00";
    }

    public static string FormatTimeOfDay(DateTime now, string clockFormat, bool showHours, bool zeroPad)
    {
        if (clockFormat == "12h")
        {
            // Hour 0 becomes 12 AM and hour 13 becomes 1 PM. The AM/PM suffix stays even when
            // hours are hidden.
            int h12 = now.Hour % 12;
            if (h12 == 0) h12 = 12;
            string h = zeroPad ? h12.ToString("D2") : h12.ToString();
            string s = $"{h}:{now.Minute:D2}:{now.Second:D2}";
            if (!showHours)
                s = $"{now.Minute:D2}:{now.Second:D2}";
            return s + (now.Hour >= 12 ? " PM" : " AM");
        }
        string h24 = zeroPad ? now.Hour.ToString("D2") : now.Hour.ToString();
        string s24 = showHours ? $"{h24}:{now.Minute:D2}:{now.Second:D2}" : $"{now.Minute:D2}:{now.Second:D2}";
        return s24;
    }

    public static string FormatHmsLeft(int h, int m, int s, bool showHours, bool zeroPad)
    {
        int total = h * 3600 + m * 60 + s;
        return SecondsToHms(total, showHours, zeroPad);
    }

    public static string SecondsToHms(int totalS, bool showHours, bool zeroPad)
    {
        if (totalS < 0) totalS = 0;
        // Hours do not wrap at 24. For example, 3725 seconds gives hh 1, mm 2, ss 5, shown as
        // 01:02:05 when padded or 1:02:05 when not. With hours hidden it shows 02:05 and the hour
        // is dropped.
        int hh = totalS / 3600, mm = (totalS % 3600) / 60, ss = totalS % 60;
        string h = zeroPad ? hh.ToString("D2") : hh.ToString();
        return showHours ? $"{h}:{mm:D2}:{ss:D2}" : $"{mm:D2}:{ss:D2}";
    }

    public static string FormatTargetCountdown(string? target, bool showHours, bool zeroPad)
    {
        if (string.IsNullOrEmpty(target))
            return SecondsToHms(0, showHours, zeroPad);

        // The target is parsed with invariant culture rules. A missing or unreadable target shows
        // zero instead of throwing.
        if (!DateTime.TryParse(target, CultureInfo.InvariantCulture, DateTimeStyles.None, out var targetDt))
            return SecondsToHms(0, showHours, zeroPad);

        TimeSpan remain = targetDt - DateTime.Now;
        // A target in the past clamps to zero, and the int cast drops fractional seconds.
        return SecondsToHms((int)Math.Max(0, remain.TotalSeconds), showHours, zeroPad);
    }
}
