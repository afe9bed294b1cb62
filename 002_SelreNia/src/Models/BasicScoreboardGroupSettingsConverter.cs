/*
 * Reads one scoreboard group object from JSON by walking its tokens by hand. It keeps GroupName
 * and ModuleName and skips every other property along with any nested value under it. Writing
 * throws, so BasicScoreboardGroupsListConverter builds the output text itself.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelreNia.Models;

internal sealed class BasicScoreboardGroupSettingsConverter
    : JsonConverter<BasicScoreboardGroupSettings>
{
    public override BasicScoreboardGroupSettings? Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The reader must sit on the opening brace. The loop then consumes tokens up to the
        // matching EndObject and leaves the reader on it, where a JsonConverter must end.
        if (reader.TokenType != JsonTokenType.StartObject) throw new JsonException();

        var result = new BasicScoreboardGroupSettings();
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject) break;
            if (reader.TokenType != JsonTokenType.PropertyName) continue;

            string prop = reader.GetString()!;
            reader.Read();

            switch (prop)
            {
                case nameof(BasicScoreboardGroupSettings.GroupName):
                    // A JSON null group name becomes an empty string, while a null ModuleName
                    // stays null.
                    result.GroupName = reader.GetString() ?? "";
                    break;
                case nameof(BasicScoreboardGroupSettings.ModuleName):
                    result.ModuleName = reader.TokenType == JsonTokenType.Null
                        ? null : reader.GetString();
                    break;
                default:
                    reader.Skip();
                    break;
            }
        }
        return result;
    }

    public override void Write(Utf8JsonWriter writer, BasicScoreboardGroupSettings value, JsonSerializerOptions options)
        => throw new NotSupportedException();
}
