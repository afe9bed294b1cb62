/*
 * A plain holder for one clock module's settings: the strings start empty rather than null and the
 * numbers and flags start at zero and false.
 */
namespace SelreNia.Views;

/// <summary>One clock module's settings as the clock/timer window edits them.</summary>
public class ClockModuleEntry
{
    public string Name { get; set; } = "";
    public string ClockType { get; set; } = "";
    public string Format { get; set; } = "";
    public int Hours { get; set; }
    public int Minutes { get; set; }
    public int Seconds { get; set; }
    /// <summary>
    /// The target moment is kept as six separate ints with no range check here, so a month of 0 or
    /// 13 is stored as given.
    /// </summary>
    public int TargetYear { get; set; }
    public int TargetMonth { get; set; }
    public int TargetDay { get; set; }
    public int TargetHour { get; set; }
    public int TargetMinute { get; set; }
    public int TargetSecond { get; set; }
    public bool ShowHours { get; set; }
    public bool ZeroPadHours { get; set; }
    public bool AutoStart { get; set; }
    public bool KeepRunning { get; set; }

    /// <summary>
    /// Anything that formats an entry as text shows only its Name, so two entries with the same
    /// name look alike.
    /// </summary>
    public override string ToString() => Name;
}
