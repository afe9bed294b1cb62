using System.Text.Json;
using System.Text.Json.Serialization;
using SelreNia.Models;
using SelreNia.Views;

namespace SelreNia;

/// <summary>
/// Source-generated JSON serializer context for AOT-compatible serialization.
/// Generates metadata at compile time instead of using reflection at runtime.
/// </summary>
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
[JsonSourceGenerationOptions(
    WriteIndented = true, 
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
internal partial class AppJsonContext : JsonSerializerContext
{
}
