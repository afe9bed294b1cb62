using System.Text.Json.Serialization;
using SelreNia.Models;
using SelreNia.Views;

namespace SelreNia;

/// <summary>
/// JSON source-generation context for VU Titler. Every (de)serialized type must be
/// listed here so its metadata is pre-generated and trim/AOT-safe.
/// </summary>
// Indented settings file (human-diffable), ignoring null properties so a null
// optional subtree (e.g. a widget's stop colour) serializes to nothing rather than an
// empty string -- the reader then leaves the field null as before.
[JsonSourceGenerationOptions(WriteIndented = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(BasicScoreboardSettings))]
[JsonSerializable(typeof(BasicScoreboardGroupSettings))]
[JsonSerializable(typeof(SlideShowList))]
[JsonSerializable(typeof(SlideShowItem))]
[JsonSerializable(typeof(TemplateListFile))]
[JsonSerializable(typeof(TemplateListEntry))]
[JsonSerializable(typeof(DataSourceConfig))]
[JsonSerializable(typeof(ModuleAnimation))]
[JsonSerializable(typeof(BrushData))]
[JsonSerializable(typeof(GradientStopData))]
[JsonSerializable(typeof(UndoState))]
[JsonSerializable(typeof(UndoGroup))]
[JsonSerializable(typeof(UndoModule))]
internal partial class AppJsonContext : JsonSerializerContext
{
}
