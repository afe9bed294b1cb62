using System.Text.Json.Serialization;
using SelreNia.Models;
using SelreNia.Views;

namespace SelreNia;

/// <summary>
/// Source-generated JSON context for AOT-safe serialization.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
// Phase 2 models
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(BasicScoreboardSettings))]
[JsonSerializable(typeof(BasicScoreboardGroupSettings))]
[JsonSerializable(typeof(SlideShowList))]
[JsonSerializable(typeof(SlideShowItem))]
// Phase 3 models
[JsonSerializable(typeof(TemplateListFile))]
[JsonSerializable(typeof(TemplateListEntry))]
// Phase 4: Editor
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
