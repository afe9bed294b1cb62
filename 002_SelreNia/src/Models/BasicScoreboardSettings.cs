/*
 * Stores the selected scoreboard template and its group list, which serializes through
 * BasicScoreboardGroupsListConverter.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SelreNia.Models;

public class BasicScoreboardSettings
{
    public string? SelectedTemplate { get; set; }

    [JsonConverter(typeof(BasicScoreboardGroupsListConverter))]
    public List<BasicScoreboardGroupSettings> Groups { get; set; } = [];
}
