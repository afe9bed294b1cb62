/*
 * Reads a JSON array of group objects by handing each object to one shared
 * BasicScoreboardGroupSettingsConverter. Writes the list as raw text built here, with field names
 * fixed in the format string and fixed indentation of six spaces per entry and four before the
 * closing bracket.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelreNia.Models;

/// <summary>
/// Custom converter for BasicScoreboardSettings.Groups that writes each group
/// on its own line (compact, diff-friendly) instead of a fully multi-line array.
/// Deserialization delegates each group object to the group converter.
/// </summary>
public sealed class BasicScoreboardGroupsListConverter
    : JsonConverter<List<BasicScoreboardGroupSettings>>
{
    private static string JsonStr(string? s)
        => SelreNia.Services.InspectRenderer.JsonString(s);

    private static string JsonStrOrNull(string? s)
        => s is null ? "null" : JsonStr(s);

    private static readonly BasicScoreboardGroupSettingsConverter GroupConverter = new();

    public override List<BasicScoreboardGroupSettings>? Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartArray) throw new JsonException();

        var list = new List<BasicScoreboardGroupSettings>();
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndArray) break;
            // Only object entries become groups; scalar entries such as null are passed over
            // without error.
            if (reader.TokenType == JsonTokenType.StartObject)
                list.Add(GroupConverter.Read(ref reader, typeof(BasicScoreboardGroupSettings), options)!);
        }
        return list;
    }

    public override void Write(
        Utf8JsonWriter writer, List<BasicScoreboardGroupSettings> value, JsonSerializerOptions options)
    {
        var sb = new StringBuilder();
        sb.Append('[');

        for (int i = 0; i < value.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append('\n');
            sb.Append("      ");
            var g = value[i];
            // Strings go through InspectRenderer.JsonString, and a null ModuleName is written as
            // the bare literal null.
            sb.Append($"{{ \"GroupName\": {JsonStr(g.GroupName)},  \"ModuleName\": {JsonStrOrNull(g.ModuleName)} }}");
        }

        // An empty list writes as [] with no line break. Otherwise each entry sits on its own line
        // after a comma and newline, and the closing bracket gets its own line with four spaces
        // before it.
        if (value.Count > 0) { sb.Append('\n'); sb.Append("    "); }
        sb.Append(']');

        writer.WriteRawValue(sb.ToString());
    }
}
