namespace SelreNia.Models;

/// <summary>One scoreboard group and the text module it drives.</summary>
public class BasicScoreboardGroupSettings
{
    public string GroupName { get; set; } = "";
    public string? ModuleName { get; set; }
}
